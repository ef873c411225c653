/*
 * Reads an optional progress bar handle and archive count from the arguments, then applies
 * patch.zip, patch1.zip, patch2.zip and so on to the working directory.
 */
using System;

namespace TorreNia
{
	class Program
	{
		static int patchfileCounts = 1;

		static void Main(string[] args)
		{
			switch(args.Length)
			{
				case 2:
					int counts = 0;
					if(int.TryParse(args[1], out counts))
					{
						patchfileCounts = counts;
					}
					goto case 1;
				
				case 1:
					DiffPatcher.progressPtr = new IntPtr(Int32.Parse(args[0]));
					break;
			}

			for (int i = 0; i < patchfileCounts; i++)
			{
				DiffPatcher.ApplyPatch("./", "patch" + (i == 0 ? "" : i.ToString()) + ".zip", true); //apply to local directory
			}
		}
	}
}

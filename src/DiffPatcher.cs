/*
 * Updates a directory tree in place from a zip archive. ApplyPatch unpacks the archive beside
 * itself, then walks the unpacked tree against the target: entries marked .del are deleted,
 * .vcdiff files are rebuilt through the external xdelta3 tool, and anything new is copied in.
 * Progress is posted to a progress bar window whose handle is held in progressPtr, using the
 * shared counter progPos. Log writes to the console and to the log file that ApplyPatch opens and
 * closes, so it relies on that writer being open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace TorreNia
{
	public class DiffPatcher
	{
		[DllImport("user32.dll", EntryPoint = "PostMessage")]
		public static extern IntPtr PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Progress bar messages: SETRANGE takes the minimum in the low word of lParam and the
        /// maximum in the high word; SETPOS takes the position in wParam.
        /// </summary>
        public const uint PBM_SETRANGE = 1025;
        public const uint PBM_SETPOS = 1026;
        /// <summary>
        /// Zero means no progress bar, and both progress methods then return at once.
        /// </summary>
        public static IntPtr progressPtr;

		static string xdeltaLocation = "xdelta3.exe";
		/// <summary>
		/// Count of files handled so far; reset for each archive and advanced throughout the
		/// recursive walk.
		/// </summary>
		static int progPos = 0;
		static bool useLogFile = true;
		static StreamWriter logWriter;

		public static void ApplyPatch(string oldDir, string zipFile, bool debug)
		{
			DirectoryInfo oldDirInfo = new DirectoryInfo(oldDir);
			FileInfo zipFileInfo = new FileInfo(zipFile);
			// The unpack folder is the archive path with ".zip" removed, e.g. "patch1.zip" unpacks
			// into "patch1" beside it.
			DirectoryInfo newDirInfo = new DirectoryInfo(zipFile.Replace(".zip", ""));

			// Archives applied within the same second share one log file, so it is appended to.
			logWriter = new StreamWriter(File.Open( Path.Combine(Path.GetTempPath(), "ZalleliaDiffPatchLog_" + String.Format("{0:dd-MM-yyyy_HH-mm-ss}", DateTime.Now) + ".txt"), FileMode.Append));

			if (!oldDirInfo.Exists) { Log("Directory does not exist:"); Log(oldDirInfo.FullName); logWriter.Close();  return; }
			if (!zipFileInfo.Exists) { Log("Path-File doesn't exist:"); Log(zipFile);  logWriter.Close(); return; }

			// A leftover folder of that name is cleared first, so only this archive's contents are
			// applied.
			if(newDirInfo.Exists)
			{
				newDirInfo.Delete(true);
			}

			if (DecompressZipToDirectory(zipFileInfo.FullName, newDirInfo.FullName))
			{
				// The range counts every unpacked file, but only patched, deleted or copied files
				// advance the position.
				SetProgressRange(Directory.GetFiles(newDirInfo.FullName, "*.*", SearchOption.AllDirectories).Length);
				SetProgressPos(progPos = 0);

				ApplyPatchToDirectory(oldDirInfo, newDirInfo, debug);

				// A refused archive is never unpacked, so only an unpacked folder is removed.
				newDirInfo.Delete(true);
			}

			Log("Fertig");
			logWriter.Close();
		}

		static bool DecompressZipToDirectory(string sourceZip, string destDir)
		{
			FileInfo srcInfo = new FileInfo(sourceZip);
			if (!srcInfo.Exists) { Log("Zip-file doesn't exist"); return false; }

			DirectoryInfo dstInfo = new DirectoryInfo(destDir);
			if (dstInfo.Exists) { dstInfo.Delete(); }

			using Ionic.Zip.ZipFile packFile = Ionic.Zip.ZipFile.Read(sourceZip);

			// The trailing separator stops a sibling such as "patch1x" from passing the prefix
			// test for "patch1".
			string destRoot = Path.GetFullPath(destDir);
			if (!destRoot.EndsWith(Path.DirectorySeparatorChar.ToString())) { destRoot += Path.DirectorySeparatorChar; }

			// Every entry is checked before anything is written, so one entry resolving outside,
			// e.g. "..\x" into the parent folder, refuses the whole archive.
			foreach (Ionic.Zip.ZipEntry entry in packFile)
			{
				string entryPath = Path.GetFullPath(Path.Combine(destRoot, entry.FileName));
				if (!entryPath.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
				{
					Log("Zip-file entry lies outside the target directory:");
					Log(entry.FileName);
					return false;
				}
			}

			packFile.ExtractAll(destDir);

			return true;
		}

		/// <summary>
		/// Mirrors patchDir onto oldDir, subfolders first and then files; a subfolder missing from
		/// oldDir is copied whole, while an existing one is walked recursively.
		/// </summary>
		static void ApplyPatchToDirectory(DirectoryInfo oldDir, DirectoryInfo patchDir, bool debug)
		{
			foreach (DirectoryInfo d in patchDir.GetDirectories())
			{
				if (d.Name.EndsWith(".del"))
				{
					if (debug) { Log("Directory not within newest version and thus has to be deleted:"); Log(Path.Combine(patchDir.FullName, d.Name.Replace(".del", ""))); }

					DirectoryInfo oldDirInfo = new DirectoryInfo(Path.Combine(oldDir.FullName, d.Name.Replace(".del", "")));
					if (oldDirInfo.Exists) { oldDirInfo.Delete(true); }
				}
				else //continue recursively
				{
					DirectoryInfo newOldDirInfo = new DirectoryInfo(Path.Combine(oldDir.FullName, d.Name));
					if (!newOldDirInfo.Exists)
					{
						CopyDirectoryRecursively(d.FullName, newOldDirInfo.FullName);
					}
					else
					{
						ApplyPatchToDirectory(newOldDirInfo, d, debug);
					}
				}
			}

			foreach (FileInfo f in patchDir.GetFiles())
			{
				// For X.vcdiff, X is moved aside to X.tmp, xdelta3 writes a new X from it, and
				// X.tmp is removed only if X exists afterwards.
				if (f.Name.EndsWith(".vcdiff"))
				{
					if (debug) { Log("Patch file: " + f.Name); }

					FileInfo oldFileInfo = new FileInfo(Path.Combine(oldDir.FullName, f.Name.Replace(".vcdiff", "")));
					
					FileInfo tmpFileInfo = new FileInfo(oldFileInfo.FullName + ".tmp");
					
					File.Move(oldFileInfo.FullName, tmpFileInfo.FullName);

					ApplyPatchToFile(tmpFileInfo, f, oldFileInfo, debug);
					if (oldFileInfo.Exists) { tmpFileInfo.Delete(); }
					SetProgressPos(++progPos);
				}
				else if (f.Name.EndsWith(".del"))
				{
					FileInfo oldFileInfo = new FileInfo(Path.Combine(oldDir.FullName, f.Name.Replace(".del", "")));
					if (oldFileInfo.Exists) 
					{ 
						oldFileInfo.Delete(); 
						Log(oldFileInfo.FullName + " has been deleted."); 
						SetProgressPos(++progPos);
					}
				}
				else
				{
					// Plain files are added only when absent; an existing file of that name is
					// left as it is.
					if (!File.Exists( Path.Combine(oldDir.FullName, f.Name) ))
					{
						File.Copy(f.FullName, Path.Combine(oldDir.FullName, f.Name), true);
						Log(f.Name + " has been copied"); 
						SetProgressPos(++progPos);
					}
				}
			}
		}

		static void CopyDirectoryRecursively(string source, string dest)
		{
			DirectoryInfo dir = new DirectoryInfo(source);
			DirectoryInfo[] dirs = dir.GetDirectories();

			if (!dir.Exists) { throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + source); }
			if (!Directory.Exists(dest)) { Directory.CreateDirectory(dest); }

			// Get the files in the directory and copy them to the new location.
			FileInfo[] files = dir.GetFiles();

			foreach (FileInfo file in files)
			{
				string temppath = Path.Combine(dest, file.Name);
				file.CopyTo(temppath, true);
			}

			// Recursively copy the subdirectories.
			foreach (DirectoryInfo subdir in dirs)
			{
				string temppath = Path.Combine(dest, subdir.Name);
				CopyDirectoryRecursively(subdir.FullName, temppath);
			}
		}

		/// <summary>
		/// Runs xdelta3 to decode (-d) diffFile against the source (-s) sourceFile into destFile,
		/// overwriting it (-f).
		/// </summary>
		static void ApplyPatchToFile(FileInfo sourceFile, FileInfo diffFile, FileInfo destFile, bool debug)
		{
			using Process proc = new Process();
			proc.StartInfo.FileName = xdeltaLocation;
			proc.StartInfo.Arguments = "-d -f -v -s \"" + sourceFile.FullName + "\" \"" + diffFile.FullName + "\" \"" + destFile.FullName + "\"";
			proc.StartInfo.RedirectStandardError = true;
			proc.StartInfo.UseShellExecute = false;
			proc.StartInfo.CreateNoWindow = true;

			proc.Start();

			string err = "";
			if(debug)
			{
				// Standard error is read to its end before WaitForExit, so a full pipe cannot
				// stall the tool.
				StreamReader input = proc.StandardError;
                err = input.ReadToEnd();
				input.Close();
			}

			proc.WaitForExit();

			// On failure the captured output is logged; outside debug mode err stays empty.
			if(proc.ExitCode != 0)
			{
				Log(err);
			}

			// A blank line separates one file's output from the next.
			Log("");
		}

		public static void SetProgressRange( int max )
		{
			if(progressPtr == IntPtr.Zero)
			{
				return;
			}

            // E.g. max 40 gives lParam 40 << 16 = 2621440: low word 0 as the minimum, high word 40
            // as the maximum.
            PostMessage(progressPtr, PBM_SETRANGE, IntPtr.Zero, (IntPtr)(max << 16));
        }

        public static void SetProgressPos( int pos )
		{
            if (progressPtr == IntPtr.Zero)
			{ 
				return;
			}

            // PostMessage queues the message and returns without waiting for the bar to update.
            PostMessage(progressPtr, PBM_SETPOS, (IntPtr)pos, IntPtr.Zero);
		}

        public static void Log( string msg )
		{
			Console.WriteLine(msg);

            // Flushing after each line keeps the file complete up to the last message written.
            if (useLogFile)
			{ 
				logWriter.WriteLine(msg); 
				logWriter.Flush();
			}
		}
		
	}
}

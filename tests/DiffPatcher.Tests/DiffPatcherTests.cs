/*
 * Tests a patcher that applies zip archives of xdelta3 deltas, deletion markers and new files to
 * an install folder. Each test fills its own fresh install and temp folders through the Write,
 * Delta and Zip helpers. It then runs the built patcher as a child process or calls ApplyPatch
 * in-process. Results are checked against Tree's sorted listing, the exit code and the captured
 * output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace TorreNia.Tests
{
	public class DiffPatcherTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test starts with empty folders,
		/// which Dispose deletes with their contents.
		/// </summary>
		string install = Directory.CreateTempSubdirectory().FullName;
		string temp = Directory.CreateTempSubdirectory().FullName;

		public void Dispose()
		{
			Directory.Delete(install, true);
			Directory.Delete(temp, true);
		}

		// Runs the built patcher as its users do: inside the install folder, its temp folder at temp.
		(int code, string output) Run(string args = "")
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "DiffPatcher.dll") + "\" " + args);
			info.WorkingDirectory = install;
			info.Environment["TMPDIR"] = temp;
			info.RedirectStandardOutput = true;
			using Process proc = Process.Start(info);
			// Reading all output before waiting keeps the child from blocking on a full pipe.
			string output = proc.StandardOutput.ReadToEnd();
			proc.WaitForExit();
			return (proc.ExitCode, output);
		}

		void Write(string name, string text)
		{
			string path = Path.Combine(install, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		// A delta from the old to the new text, made with xdelta3 -e -s.
		byte[] Delta(string oldText, string newText)
		{
			string oldFile = Path.Combine(temp, "old"), newFile = Path.Combine(temp, "new"), delta = Path.Combine(temp, "delta");
			File.WriteAllText(oldFile, oldText);
			File.WriteAllText(newFile, newText);
			// -f lets every call overwrite the shared delta file.
			Process.Start("xdelta3", new[] { "-e", "-f", "-s", oldFile, newFile, delta }).WaitForExit();
			return File.ReadAllBytes(delta);
		}

		// Writes an archive into the install folder; an entry is text, bytes, or a folder when its name ends in "/".
		void Zip(string name, params (string entry, object content)[] entries)
		{
			using ZipArchive zip = ZipFile.Open(Path.Combine(install, name), ZipArchiveMode.Create);
			foreach ((string entry, object content) in entries)
			{
				using Stream stream = zip.CreateEntry(entry).Open();
				// The null content given for folder entries writes zero bytes.
				stream.Write(content as byte[] ?? Encoding.UTF8.GetBytes((string)content ?? ""));
			}
		}

		// Every folder and file of the install but the archives, files with their text.
		string[] Tree()
		{
			// Ordinal order and the "/" or "=text" suffixes let the listing match fixed expected
			// arrays.
			return Directory.GetFileSystemEntries(install, "*", SearchOption.AllDirectories).Where(p => !p.EndsWith(".zip")).Order(StringComparer.Ordinal)
				.Select(p => Path.GetRelativePath(install, p) + (File.Exists(p) ? "=" + File.ReadAllText(p) : "/")).ToArray();
		}

		[Fact]
		public void PatchesTheFolderFromPatchZip()
		{
			Write("a.txt", "a old");
			Write("sub/b.txt", "b old");
			Write("del.txt", "x");
			Write("gone/y.txt", "y");
			Write("keep.txt", "keep");
			// A .vcdiff entry patches the file named without the suffix, .del removes a file, and
			// "name.del/" removes a folder, while the missing folder absent is passed over.
			// keep.txt shows that a plain entry does not overwrite an existing file.
			Zip("patch.zip", ("a.txt.vcdiff", Delta("a old", "a new")), ("sub/b.txt.vcdiff", Delta("b old", "b new")), ("del.txt.del", ""),
				("gone.del/", null), ("absent.del/", null), ("keep.txt", "other"), ("added.txt", "added"), ("newdir/deep/n.txt", "n"));

			Assert.Equal(0, Run().code);

			Assert.Equal(new[] { "a.txt=a new", "added.txt=added", "keep.txt=keep", "newdir/", "newdir/deep/", "newdir/deep/n.txt=n", "sub/", "sub/b.txt=b new" }, Tree());
		}

		[Fact]
		public void AppliesSeveralPatchesInOrder()
		{
			Write("a.txt", "v1");
			Zip("patch.zip", ("a.txt.vcdiff", Delta("v1", "v2")));
			Zip("patch1.zip", ("a.txt.vcdiff", Delta("v2", "v3")));

			// A second argument that is not a number applies only patch.zip, so a.txt reaches v2.
			Run("0 x");
			Assert.Equal(new[] { "a.txt=v2" }, Tree());

			Write("a.txt", "v1");
			// A count of 2 applies patch.zip and then patch1.zip, and a first argument of 0 posts
			// no messages.
			string output = Run("0 2").output;

			Assert.Equal(new[] { "a.txt=v3" }, Tree());
			Assert.DoesNotContain("PostMessage", output);
		}

		[Fact]
		public void ReportsProgressForEachArchive()
		{
			Write("old.txt", "x");
			Zip("patch.zip", ("b.txt", "b"), ("c.txt", "c"));
			Zip("patch1.zip", ("old.txt.del", ""), ("d.txt", "d"));

			string[] posts = Run("77 2").output.Split('\n').Where(l => l.StartsWith("PostMessage")).ToArray();

			// For each archive, message 1025 carries the entry count in the high word: 2 << 16 =
			// 131072. Message 1026 then carries position 0 and one step per entry.
			string range = "PostMessage 77 1025 0 " + (2 << 16), pos = "PostMessage 77 1026 ";
			Assert.Equal(new[] { range, pos + "0 0", pos + "1 0", pos + "2 0", range, pos + "0 0", pos + "1 0", pos + "2 0" }, posts);
		}

		[Fact]
		public void LogsEveryStepToConsoleAndFile()
		{
			Zip("patch.zip", ("b.txt", "b"));
			Zip("patch1.zip", ("c.txt", "c"));

			string output = Run("0 2").output;

			// The temp log files, joined in ordinal name order, must hold exactly what the console
			// showed.
			string log = string.Concat(Directory.GetFiles(temp, "ZalleliaDiffPatchLog_*.txt").Order(StringComparer.Ordinal).Select(File.ReadAllText));
			Assert.Equal(output, log);
			Assert.EndsWith("Fertig\n", log);
		}

		[Fact]
		public void RefusesBadInputWithoutHarm()
		{
			Write("a.txt", "a");
			string[] before = Tree();

			Assert.Contains("Path-File doesn't exist:", Run().output);
			Assert.Equal(before, Tree());

			// An entry climbing out of the folder makes the whole archive be skipped, b.txt
			// included, yet the run exits with 0 and ends with Fertig.
			Zip("patch.zip", ("b.txt", "b"), ("../evil.txt", "evil"));
			(int code, string output) = Run();

			Assert.Equal(0, code);
			Assert.Contains("Zip-file entry lies outside the target directory:", output);
			Assert.EndsWith("Fertig\n", output);
			Assert.Equal(before, Tree());
		}

		[Fact]
		public void PublicCallWithoutDebugLeavesOutDebugLines()
		{
			Write("sub/b.txt", "b old");
			Zip("patch.zip", ("sub/b.txt.vcdiff", Delta("b old", "b new")));
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			string tmpdir = Environment.GetEnvironmentVariable("TMPDIR");
			// Logs go to the folder named by TMPDIR, so it points at temp for these calls and is
			// restored afterwards.
			Environment.SetEnvironmentVariable("TMPDIR", temp);
			try
			{
				// A missing folder only writes "Directory does not exist:". With debug false,
				// neither call writes a "Patch file:" line.
				DiffPatcher.ApplyPatch(Path.Combine(install, "missing"), Path.Combine(install, "patch.zip"), false);
				DiffPatcher.ApplyPatch(install, Path.Combine(install, "patch.zip"), false);
			}
			finally
			{
				Environment.SetEnvironmentVariable("TMPDIR", tmpdir);
			}

			Assert.Equal(new[] { "sub/", "sub/b.txt=b new" }, Tree());
			Assert.StartsWith("Directory does not exist:", output.ToString());
			Assert.DoesNotContain("Patch file:", output.ToString());
		}
	}
}

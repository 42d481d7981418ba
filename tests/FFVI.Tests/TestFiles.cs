using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ICSharpCode.SharpZipLib.GZip;

namespace FFVI.Tests
{
	/// <summary>
	/// Files the tests work on: folders, text and gzip files, archives, and the settings and
	/// filename list that the program reads beside its entry assembly (here the test host).
	/// </summary>
	static class TestFiles
	{
		/// <summary>
		/// Every test that calls NameList or ConfigFile shares this one folder.
		/// </summary>
		public static readonly string EntryAssemblyDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

		public static string NewFolder()
		{
			// A new GUID folder per call keeps tests apart. Nothing here deletes these folders.
			string dir = Path.Combine(Path.GetTempPath(), "FFVI.Tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		public static string WriteText(string dir, string name, string text)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		public static string WriteGzip(string dir, string name, string text)
		{
			string path = Path.Combine(dir, name);
			// Disposing writes the gzip trailer, so the file is complete only after this block.
			using (var gz = new GZipOutputStream(File.Create(path)))
			{
				byte[] bytes = Encoding.UTF8.GetBytes(text);
				gz.Write(bytes, 0, bytes.Length);
			}
			return path;
		}

		public static string ReadGzip(string path)
		{
			using (var gz = new GZipInputStream(File.OpenRead(path)))
			using (var reader = new StreamReader(gz))
				return reader.ReadToEnd();
		}

		/// <summary>
		/// Builds dir/main.obb the way the program does: an empty XBB archive, the files added, saved.
		/// </summary>
		public static string BuildObb(string dir, params string[] files)
		{
			string path = Path.Combine(dir, "main.obb");
			using (var writer = new BinaryWriter(File.Create(path)))
			{
				// Obb is opened on this hand-written header with no entries. Serialize then
				// rewrites the same path with the added files.
				writer.Write(new byte[] { (byte)'X', (byte)'B', (byte)'B', 1 });
				writer.Write(0);
				writer.Write(1);
				writer.Write(new byte[20]);
			}

			var obb = new Obb.Obb(path);
			foreach (string file in files)
				obb.AddFile(file);
			obb.Serialize(path);
			return path;
		}

		/// <summary>
		/// Opens the archive, extracts every entry into outDir and returns the entries' names in order.
		/// </summary>
		public static string[] ExtractAll(string obbPath, string outDir)
		{
			var obb = new Obb.Obb(obbPath);
			foreach (var entry in obb.Entries)
				entry.SaveTo(outDir);
			// The names are sorted so that asserts don't depend on the order in the archive.
			return obb.Entries.Select(e => e.Name).OrderBy(n => n).ToArray();
		}

		public static ArchiveEntryBase Entry(ArchiveBase archive, string name)
		{
			foreach (var entry in archive.Entries)
				if (entry.Name == name)
					return entry;
			// Null when no entry has exactly this name; the == comparison is ordinal and
			// case-sensitive.
			return null;
		}

		/// <summary>
		/// Puts data/main.list beside the entry assembly until disposed.
		/// </summary>
		public static IDisposable NameList(params string[] names)
		{
			string dir = Path.Combine(EntryAssemblyDirectory, "data");
			Directory.CreateDirectory(dir);
			// One name per line. Each call overwrites the file.
			File.WriteAllLines(Path.Combine(dir, "main.list"), names);
			return new Cleanup(dir);
		}

		class Cleanup : IDisposable
		{
			readonly string _dir;

			public Cleanup(string dir)
			{
				_dir = dir;
			}

			public void Dispose()
			{
				// This deletes the whole data folder, with anything else in it.
				Directory.Delete(_dir, true);
			}
		}
	}
}

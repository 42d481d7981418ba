/*
 * Tests of the Obb archive reader and writer on small archives that TestFiles.BuildObb makes in
 * temp folders: how entries get their names, what opening a non-archive gives, how entries are
 * extracted, how an edited archive is saved, and when the filename list is refused. Names come
 * from data/main.list beside the test host, so each test that needs names does its archive work
 * inside TestFiles.NameList, which deletes the list again on dispose.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FFVI.Tests
{
	public class ArchiveTests
	{
		/// <summary>
		/// Entries with no line in the filename list are named by their hash, so a hash name parses
		/// as hexadecimal and a name such as "plain.txt" does not.
		/// </summary>
		static bool IsHex(string name)
		{
			uint hash;
			return uint.TryParse(name, System.Globalization.NumberStyles.HexNumber, null, out hash);
		}

		[Fact]
		public void Open_NamesEntriesFromTheListAndTheOthersByHash()
		{
			string dir = TestFiles.NewFolder();
			string path = TestFiles.BuildObb(dir, TestFiles.WriteText(dir, "plain.txt", "a"), TestFiles.WriteText(dir, "other.txt", "b"));

			var unnamed = new Obb.Obb(path);
			Assert.True(unnamed.IsValid);
			Assert.Equal(2, unnamed.Entries.Count);
			// Opened before NameList runs, so there is no list and every entry must carry a hex
			// name.
			Assert.All(unnamed.Entries, e => Assert.True(IsHex(e.Name), e.Name));

			using (TestFiles.NameList("plain.txt"))
			{
				var named = new Obb.Obb(path);
				Assert.True(named.IsValid);
				var names = named.Entries.Select(e => e.Name).ToList();
				Assert.Contains("plain.txt", names);
				// The list names only plain.txt, so the one name both archives share is
				// other.txt's hash name.
				Assert.Single(names.Intersect(unnamed.Entries.Select(e => e.Name)));
			}
		}

		[Fact]
		public void Open_WrongSignature_IsInvalid()
		{
			string dir = TestFiles.NewFolder();
			// The file starts with "ZIP!" and not with the "XBB" signature that BuildObb writes.
			string path = TestFiles.WriteText(dir, "main.obb", "ZIP! this is no XBB archive at all");

			var obb = new Obb.Obb(path);

			Assert.False(obb.IsValid);
			// An invalid archive still gives an entry list, empty and not null, since Assert.Empty
			// throws on null.
			Assert.Empty(obb.Entries);
		}

		[Fact]
		public void Extract_DeobfuscatesAndDecompressesGzEntries_OrKeepsThemRaw()
		{
			string dir = TestFiles.NewFolder();
			string path = TestFiles.BuildObb(dir, TestFiles.WriteGzip(dir, "x.gz", "original content"), TestFiles.WriteText(dir, "plain.txt", "plain text!"));
			string outDir = Path.Combine(dir, "out");

			using (TestFiles.NameList("x.gz", "plain.txt"))
			{
				var obb = new Obb.Obb(path);
				// SaveTo writes a .gz entry decompressed, under its name without ".gz", while
				// SaveEntry with these flags writes raw/x.gz still gzipped, as ReadGzip below
				// shows.
				TestFiles.Entry(obb, "x.gz").SaveTo(outDir);
				obb.SaveEntry((Obb.ObbEntry)TestFiles.Entry(obb, "x.gz"), Path.Combine(outDir, "raw"), true, false);
				TestFiles.Entry(obb, "plain.txt").SaveTo(outDir);
			}

			Assert.Equal("original content", File.ReadAllText(Path.Combine(outDir, "x")));
			Assert.Equal("original content", TestFiles.ReadGzip(Path.Combine(outDir, "raw", "x.gz")));
			// A plain entry comes out unchanged under its own name.
			Assert.Equal("plain text!", File.ReadAllText(Path.Combine(outDir, "plain.txt")));
		}

		[Fact]
		public void Extract_EntryLeavingTheTargetFolder_IsRefused()
		{
			string dir = TestFiles.NewFolder();
			var obb = new Obb.Obb(TestFiles.BuildObb(dir, TestFiles.WriteText(dir, "plain.txt", "a")));
			var entry = obb.Entries[0];
			// Renaming the entry in memory is enough; SaveTo must throw IOException for a name
			// that resolves outside out/deeper, and must do so before writing.
			entry.Name = "../../evil.txt";

			Assert.Throws<IOException>(() => entry.SaveTo(Path.Combine(dir, "out", "deeper")));
			// Two levels up from out/deeper is dir itself, where the file would have landed.
			Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
		}

		[Fact]
		public void Save_KeepsUnchangedEntries_DropsRemovedOnes_AndAddsFiles()
		{
			string dir = TestFiles.NewFolder();
			string path = TestFiles.BuildObb(dir, TestFiles.WriteText(dir, "keep.txt", "kept"), TestFiles.WriteText(dir, "drop.txt", "dropped"));
			string added = TestFiles.WriteGzip(TestFiles.NewFolder(), "new.gz", "added");
			string outDir = Path.Combine(dir, "out");

			using (TestFiles.NameList("keep.txt", "drop.txt", "new.gz"))
			{
				var obb = new Obb.Obb(path);
				// Serialize writes what the entry list holds at that moment, so removing from the
				// list drops the entry from the saved file.
				obb.Entries.Remove(TestFiles.Entry(obb, "drop.txt"));
				obb.AddFile(added);
				obb.Serialize(path);

				// ExtractAll sorts the names, so this order is alphabetical and not the archive's.
				Assert.Equal(new[] { "keep.txt", "new.gz" }, TestFiles.ExtractAll(path, outDir));
			}

			Assert.Equal("kept", File.ReadAllText(Path.Combine(outDir, "keep.txt")));
			// new.gz was added gzipped, so it extracts decompressed as "new".
			Assert.Equal("added", File.ReadAllText(Path.Combine(outDir, "new")));
		}

		[Fact]
		public void FilenameList_TwoLinesWithTheSameHash_AreRefused()
		{
			// "aa" and "b_" hash alike; a line given twice is no conflict
			using (TestFiles.NameList("aa", "aa"))
				Assert.Equal("aa", FilenameList.ReadFilenamesList().Values.Single());

			// Assert.Throws needs the exact type, so ReadFilenamesList must throw Exception itself
			// and not a subclass.
			using (TestFiles.NameList("aa", "b_"))
				Assert.Throws<Exception>(() => FilenameList.ReadFilenamesList());
		}
	}
}

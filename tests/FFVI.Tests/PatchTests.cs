/*
 * Tests of Patch: replacing archive entries with outside files, both from a Patch held in memory
 * and after a round trip through a .fep file, and the case where a file the patch lists no longer
 * exists.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace FFVI.Tests
{
	public class PatchTests
	{
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ApplyPatch_ReplacesEntries_GzippingGzEntriesOnce(bool throughFepFile)
		{
			string dir = TestFiles.NewFolder();
			string path = TestFiles.BuildObb(dir, TestFiles.WriteGzip(dir, "x.gz", "original content"), TestFiles.WriteText(dir, "plain.txt", "plain text"), TestFiles.WriteText(dir, "plain file.txt", "old"));
			string patchDir = TestFiles.NewFolder();
			string longText = new string('a', 1000);
			string outDir = Path.Combine(dir, "out");

			var patch = new Patch();
			// Plain text put over a gzipped entry; it must be gzipped on applying, since x.gz
			// extracts decompressed to "x".
			patch.AddFile("x.gz", TestFiles.WriteText(patchDir, "x.txt", "patched content"));
			// A gzip file put over a plain entry; the entry must come back as the 1000-character
			// text and not as gzip bytes.
			patch.AddFile("plain file.txt", TestFiles.WriteGzip(patchDir, "gzipped.gz", longText));
			if (throughFepFile)
			{
				string fep = Path.Combine(patchDir, "saved", "test.fep");
				patch.Serialize(fep);
				// The second argument is the folder that Deserialize unpacks the patch's files
				// into.
				patch = Patch.Deserialize(fep, "FFVI.Tests OpenPatch");
			}

			using (TestFiles.NameList("x.gz", "plain.txt", "plain file.txt"))
			{
				var obb = new Obb.Obb(path);
				// An empty list means every file the patch names was found.
				Assert.Empty(patch.ApplyPatchToObb(obb));
				obb.Serialize(path);

				Assert.Equal(new[] { "plain file.txt", "plain.txt", "x.gz" }, TestFiles.ExtractAll(path, outDir));
			}

			Assert.Equal("patched content", File.ReadAllText(Path.Combine(outDir, "x")));
			Assert.Equal("plain text", File.ReadAllText(Path.Combine(outDir, "plain.txt")));
			Assert.Equal(longText, File.ReadAllText(Path.Combine(outDir, "plain file.txt")));
		}

		[Fact]
		public void ApplyPatch_WithMissingFiles_ListsThemAndChangesNothing()
		{
			string dir = TestFiles.NewFolder();
			var obb = new Obb.Obb(TestFiles.BuildObb(dir, TestFiles.WriteText(dir, "plain.txt", "plain text")));
			var before = obb.Entries.ToList();
			var patch = new Patch();
			patch.AddFile("plain.txt", Path.Combine(dir, "gone.txt"));

			var missing = patch.ApplyPatchToObb(obb);

			Assert.Contains("gone.txt", Assert.Single(missing));
			// Compared entry by entry with the copy taken before: nothing was added, removed or
			// replaced.
			Assert.Equal(before, obb.Entries);
		}
	}
}

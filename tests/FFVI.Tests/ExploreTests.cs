/*
 * Tests of FFVI_Explore helpers: ConfigFile writing FFVIConfigFormat settings and reading them
 * back, its refusal of another root element, the ReadOggPages extension on hand-built Ogg pages,
 * and CopyStreamTo over a stream that returns short reads. ConfigFile takes the path relative to
 * the entry assembly's folder, so the config tests clean up there and not in a temp folder.
 */
using System.IO;
using System.Linq;
using System.Text;
using FFVI_Explore.Config;
using FFVI_Explore.Extensions;
using Xunit;

namespace FFVI.Tests
{
	public class ExploreTests
	{
		const string ConfigPath = "ffvi.ncf";

		[Fact]
		public void ConfigFile_WritesTheSettingsAndReadsThemBack()
		{
			var config = new FFVIConfigFormat { OutputPath = "/games/out", OpenFile = "/games/ff6/main.obb", IncludeArchiveNameInPath = true };
			try
			{
				Assert.True(ConfigFile.WriteConfig<FFVIConfigFormat>(ConfigPath, config));
				var read = ConfigFile.ReadConfig<FFVIConfigFormat>(ConfigPath);

				Assert.Equal("/games/out", read.OutputPath);
				Assert.Equal("/games/ff6/main.obb", read.OpenFile);
				Assert.True(read.IncludeArchiveNameInPath);
			}
			finally
			{
				// Deleted in finally, so a failed assert leaves no settings file behind for the
				// next test.
				File.Delete(Path.Combine(TestFiles.EntryAssemblyDirectory, ConfigPath));
			}
		}

		[Fact]
		public void ConfigFile_WithAnotherRootElement_IsRefused()
		{
			// Well-formed Param markup under an Other root; ReadConfig must throw
			// InvalidDataException and not take OutputPath from it.
			string path = TestFiles.WriteText(TestFiles.EntryAssemblyDirectory, ConfigPath,
				"<?xml version=\"1.0\"?><Other Version=\"1\"><Param Type=\"System.String\" Name=\"OutputPath\" Value=\"x\" /></Other>");
			try
			{
				Assert.Throws<InvalidDataException>(() => ConfigFile.ReadConfig<FFVIConfigFormat>(ConfigPath));
			}
			finally
			{
				File.Delete(path);
			}
		}

		/// <summary>
		/// One Ogg page with one segment: "OggS", version 0, the header type, a 64-bit granule
		/// position, 12 zero bytes for serial number, sequence number and checksum, a segment count
		/// of 1 and a lacing value equal to the data length, which must stay below 256.
		/// </summary>
		static byte[] OggPage(byte type, long granulePosition, string data)
		{
			using (var stream = new MemoryStream())
			using (var writer = new BinaryWriter(stream))
			{
				writer.Write(Encoding.ASCII.GetBytes("OggS"));
				writer.Write((byte)0);
				writer.Write(type);
				writer.Write(granulePosition);
				writer.Write(new byte[12]);
				writer.Write((byte)1);
				writer.Write((byte)data.Length);
				writer.Write(Encoding.ASCII.GetBytes(data));
				return stream.ToArray();
			}
		}

		[Fact]
		public void ReadOggPages_ReadsGranulePositionsAndTheThreeHeaders()
		{
			// Type 2 flags the first page and type 4 the last, as in the Ogg format; the first
			// three pages stand for the identification, comment and setup headers.
			byte[] ogg = OggPage(2, 0, "ident").Concat(OggPage(0, 0, "comments")).Concat(OggPage(0, 0, "setup"))
				.Concat(OggPage(0, 4096, "audio")).Concat(OggPage(4, 44100, "end")).ToArray();

			var pages = new BinaryReader(new MemoryStream(ogg)).ReadOggPages();

			Assert.Equal(new long[] { 0, 0, 0, 4096, 44100 }, pages.Select(p => p.GranulePosition));
			Assert.Equal(new byte[] { 2, 0, 0, 0, 4 }, pages.Select(p => p.Type));
			Assert.Equal("comments", Encoding.ASCII.GetString(pages[1].HeaderData));
			// Only the three header pages keep their data; the audio page's HeaderData is null.
			Assert.Null(pages[3].HeaderData);
		}

		[Fact]
		public void ReadOggPages_WrongCapturePattern_IsRefused()
		{
			// A valid page followed by bytes that do not start with "OggS".
			byte[] ogg = OggPage(2, 0, "ident").Concat(Encoding.ASCII.GetBytes("RIFF....WAVE")).ToArray();

			Assert.Throws<InvalidDataException>(() => new BinaryReader(new MemoryStream(ogg)).ReadOggPages());
		}

		/// <summary>
		/// A stream that, like a network or compressed stream, may hand back fewer bytes than asked for.
		/// </summary>
		class ShortReadStream : MemoryStream
		{
			public ShortReadStream(byte[] data) : base(data) { }

			public override int Read(byte[] buffer, int offset, int count)
			{
				// Every read is capped at 3 bytes, so the 18 bytes below take six reads, and a
				// copy that trusts a single Read call would stop after 3.
				return base.Read(buffer, offset, System.Math.Min(count, 3));
			}
		}

		[Fact]
		public void CopyStreamTo_AfterShortReads_CopiesTheWholeLength()
		{
			byte[] data = Encoding.ASCII.GetBytes("some bytes to copy");
			var dest = new MemoryStream();

			new ShortReadStream(data).CopyStreamTo(dest, data.Length);

			Assert.Equal(data, dest.ToArray());
		}
	}
}

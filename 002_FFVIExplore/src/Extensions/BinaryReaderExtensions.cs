using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FFVI_Explore.Extensions
{
	/// <summary>
	/// Class containing Extension methods for BinaryReader.
	/// </summary>
	internal static class BinaryReaderExtensions
	{
		/// <summary>
		/// Reads a string at the reader's current stream position.<br />
		/// The string has a 4-byte integer prefix that indicates the length of the string as the number of bytes, not the number of string characters.
		/// </summary>
		/// <param name="reader">BinaryReader instance to extend.</param>
		/// <returns>The read string.</returns>
		public static string ReadIntPrefixedString(this BinaryReader reader)
		{
			// Each byte becomes one char, so the length counts bytes and values above 127 map to
			// code points 128–255 with no multi-byte decoding. A zero or negative length yields an
			// empty string.
			StringBuilder result = new StringBuilder();
			int length = reader.ReadInt32();
			for (int i = 0; i < length; i++)
			{
				byte value = reader.ReadByte();
				result.Append((char)value);
			}

			return result.ToString();
		}

		/// <summary>
		/// Reads all of the Ogg pages in the stream.
		/// </summary>
		/// <param name="reader">BinaryReader instance to extend.</param>
		/// <returns>The read OggPage objects.</returns>
		public static OggPage[] ReadOggPages(this BinaryReader reader)
		{
			List<OggPage> oggPages = new List<OggPage>();

			// This needs a seekable stream with a known length, and it ends only when the position
			// lands exactly on the end.
			while (reader.BaseStream.Position != reader.BaseStream.Length)
			{
				OggPage page = new OggPage();

				// read "OggS" capture pattern
				byte[] capturePattern = reader.ReadBytes(4);
				if (capturePattern[0] == 0x4f && capturePattern[1] == 0x67 && capturePattern[2] == 0x67 && capturePattern[3] == 0x53)
				{
					// skip version - will be zero
					reader.BaseStream.Seek(1, SeekOrigin.Current);
					// read the header type
					page.Type = reader.ReadByte();
					// read the granule position
					page.GranulePosition = reader.ReadInt64();
					// skip the rest of the values in the header
					reader.BaseStream.Seek(12, SeekOrigin.Current);
					// read in header values
					byte pageSegments = reader.ReadByte();
					int headerLength = 0;
					// The body length is the sum of the lacing values. For example, segments 255,
					// 255 and 10 give 520 bytes.
					for (int i = 0; i < pageSegments; i++) headerLength += reader.ReadByte();
					// we only need to read the Vorbis headers
					if (oggPages.Count < 3) page.HeaderData = reader.ReadBytes(headerLength);
					else reader.BaseStream.Seek(headerLength, SeekOrigin.Current);
				}
				else
				{
					// file must be corrupt since the capture pattern is incorrect
					throw new InvalidDataException("Unknown Ogg Page Capture Value");
				}

				// Every page is added, but only the first three carry HeaderData; later pages keep
				// it null.
				oggPages.Add(page);
			}

			return oggPages.ToArray();
		}
	}

	/// <summary>
	/// Class containing values from an Ogg bitstream page header.
	/// </summary>
	internal class OggPage
	{
		/// <summary>
		/// Type of serial header this page is. The possible types are detailed below.
		/// 
		/// <list type="number">
		/// <listheader>
		/// <description>Header Types</description>
		/// </listheader>
		/// <item>
		/// <description>0x01 - continuation</description>
		/// </item>
		/// <item>
		/// <description>0x02 - beginning of the bitstream</description>
		/// </item>
		/// <item>
		/// <description>0x04 - end of the bitstream</description>
		/// </item>
		/// </list>
		/// </summary>
		internal byte Type;

		/// <summary>
		/// Value unique to this page relative to the entire bitstream.
		/// The value's meaning varies per bitstream.
		/// For vorbis audio streams a granule position of -1 indicates
		/// it is the last header.
		/// </summary>
		internal long GranulePosition;

		/// <summary>
		/// Actual header data. This will contain the vorbis audio header
		/// values. It is only read for the first three pages of the stream.
		/// </summary>
		internal byte[] HeaderData;
	}
}

/*
 * Reads and writes XBB archive files. The constructor parses the signature, header and entry
 * headers into ObbEntry objects named by hash, then renames them from the filename list and sorts
 * them; any exception leaves IsValid false. SaveEntry extracts one entry from the archive bytes,
 * optionally undoing a per-entry XOR keystream and gunzipping names that end in .gz. Serialize
 * writes every entry into a temporary folder, encoding added files with the same keystream, and
 * then hands the paths to ObbBuilder to produce the output archive.
 */
using FFVI.Builders;
using FFVI.Extensions;
using ICSharpCode.SharpZipLib.GZip;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace FFVI.Obb
{
    public class Obb : ArchiveBase
    {
        #region Constants

        /// <summary>
        /// File extension associated with this archive type, without a period (e.g. "obb")
        /// </summary>
        public static string Extension_NoDot = "obb";

        /// <summary>
        /// These are the same four bytes that ObbBuilder writes at the start of an archive.
        /// </summary>
        static readonly byte[] Signature = { (byte)'X', (byte)'B', (byte)'B', 0x01 };

        #endregion

        private readonly string _path;

        public Obb(string path, ProgressReportHandler pr = null, 
            float startPercent = 0.0f, float endPercent = 1.0f) : base(path)
        {
            IsValid = false;
            _path = path;

            // Entries is replaced only at the end of ReadFileAfterSignature, so a failure before
            // then leaves the empty collection from the base constructor, while a failure in the
            // filename list leaves entries loaded but IsValid false.
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                    Deserialize(stream, pr, startPercent, endPercent);
                IsValid = true;
            }
            catch (Exception)
            {
                IsValid = false;
            }
        }


        public void Deserialize(Stream inStream, ProgressReportHandler pr = null, 
            float startPercent = 0.0f, float endPercent = 1.0f)
        {
            float pRange = endPercent - startPercent;
            ReportProgressIfPossible(pr, "Parsing Header", startPercent);
            ReadSignature(inStream);
            // Disposing this reader also closes inStream, so callers can't keep using the stream
            // after Deserialize.
            using (BinaryReader reader = new BinaryReader(inStream))
            {
                // Progress is split as 0 to 5% for the signature, 5 to 95% for entry headers, 95%
                // for the filename list, 97% for renaming and 100% once sorted.
                ReportProgressIfPossible(pr, "Parsing Entries", startPercent + (0.05f * pRange));
                ReadFileAfterSignature(reader, pr, startPercent + (0.05f * pRange), startPercent + (0.95f * pRange));
            }
            ReportProgressIfPossible(pr, "Parsing Filename List", startPercent + (0.95f * pRange));
            var filenames = FilenameList.ReadFilenamesList();
            ReportProgressIfPossible(pr, "Updating Hashes with Filenames", startPercent + (0.97f * pRange));
            uint hash;
            foreach (ObbEntry entry in Entries)
            {
                // Names are still the decimal hash here; a hash found in the list takes the real
                // filename and any other becomes uppercase hex, so 255 becomes "FF". Serialize
                // later parses that hex back into the hash.
                if (uint.TryParse(entry.Name, out hash))
                {
                    if (filenames.ContainsKey(hash))
                        entry.Name = filenames[hash];
                    else
                        entry.Name = hash.ToString("X");
                }
            }

            // Sorting runs after renaming so that entries are ordered by their final names.
            SortEntries();
            ReportProgressIfPossible(pr, "", startPercent + pRange);
        }


        void ReadSignature(Stream stream)
        {
            // read the 4 byte signature
            byte[] magicBuffer = new byte[4];
            // Compares the four bytes one by one against Signature; any difference throws, which
            // the constructor turns into IsValid false.
            stream.Read(magicBuffer, 0, magicBuffer.Length);

            // throw if it doesn't match the expected signature
            if (magicBuffer.Where((t, i) => t != Signature[i]).Any())
                throw new FileFormatException("Invalid Signature for OBB File");
        }

        void ReadFileAfterSignature(BinaryReader reader, ProgressReportHandler pr, 
            float startPercent, float endPercent)
        {
            float pRange = endPercent - startPercent;

            List<ArchiveEntryBase> entries = new List<ArchiveEntryBase>();

            // Reads the fields that ObbBuilder writes after the signature: the entry count, a
            // value that is always 1, and 20 bytes; the last two are skipped.
            int entryCount = (int)reader.ReadUInt32();  // kind of re-redundant, but ok.
            reader.ReadUInt32();   // Always 1; meaning unknown.
            reader.ReadBytes(20); // Just skipping 20 bytes of unknown data.

            ObbFileEntryHeader[] headers = new ObbFileEntryHeader[entryCount];
            for (int i = 0; i < entryCount; i++)
            {
                // Header reads fill the first 90% of this method's range; Math.Max avoids dividing
                // by zero when the count is 0.
                float startPercentForThisHeader = startPercent + (((float)i / (float)Math.Max(entryCount, 1)) * 0.9f) * pRange;
                ReportProgressIfPossible(pr, String.Format("Reading Entry Header {0}", i), startPercentForThisHeader);
                headers[i] = ObbFileEntryHeader.Deserialize(reader);
            }
            
            // everything else is going to be a waste of time so I'm going to pack the necessities into the
            // return data type.
            entries.Capacity = entryCount;
            for (int i = 0; i < entryCount; i++)
            {
                ObbFileEntryHeader header = headers[i];
                // Each entry refers back to this archive file through _path and starts out with
                // its hash as a decimal string for a name.
                entries.Add(new ObbEntry(this, _path, header.Hash.ToString(), header.Offset, header.Size));
            }

            Entries = new ObservableCollection<ArchiveEntryBase>(entries);
        }


        /// <summary>
        /// Extracts one archive entry to directoryPath and returns the path written, or null for an
        /// ObbEntryFile, whose data already sits in a file on disk; Serialize takes a different
        /// route when it gets that null.
        /// </summary>
        public string SaveEntry(ObbEntry entry, string directoryPath, bool decrypt = true, bool decompressIfNecessary = true)
        {
            if (entry is ObbEntryFile)
                return null;     // unnecessary.

            bool decompressed;
            // decompressed is true when the entry name ends in .gz; when decompression isn't
            // wanted, the suffix stripped by PrepareFileSystemForSaving is added back.
            string filename = PrepareFileSystemForSaving(entry, directoryPath, out decompressed);
            if (decompressed && !decompressIfNecessary)
                filename += ".gz";

            // read the file contents into an array
            byte[] buffer = new byte[entry.UncompressedSize];
            // The MemoryStream wraps a fixed buffer sized to the entry, and CopyStreamTo writes at
            // most UncompressedSize bytes into it, starting from the entry's offset.
            using (var compBuffer = new MemoryStream(buffer))
            {
                using (var file = new FileStream(entry.SourceFilePath, FileMode.Open, FileAccess.Read))
                {
                    file.Position = entry.Offset;
                    file.CopyStreamTo(compBuffer, entry.UncompressedSize);
                }
            }

            // Each block of 4-bytes in the file is XORed with a semi-unique value generated
            // from some logic that was used here.
            // Does attempt to XOR the trailing bytes as well.
            if (decrypt)
            {
                // The keystream restarts from this seed for every entry. Each step multiplies and
                // adds in int arithmetic, relying on wraparound, and XOR with the sequence is its
                // own inverse, so the same loop in Serialize encrypts.
                int lastDword = 6340043;
                long numTransfers = entry.UncompressedSize / 4;
                for (int i = 0; i < numTransfers; i++)
                {
                    lastDword = lastDword * 19910410 + 12211111;
                    int originalValue = BitConverter.ToInt32(buffer, i * 4);
                    int resultValue = originalValue ^ lastDword;
                    byte[] resultBytes = BitConverter.GetBytes(resultValue);
                    buffer[i * 4 + 0] = resultBytes[0];
                    buffer[i * 4 + 1] = resultBytes[1];
                    buffer[i * 4 + 2] = resultBytes[2];
                    buffer[i * 4 + 3] = resultBytes[3];
                }

                // handle the leftover bytes, which will amount to lengths that are not evenly divisible by 4.
                if (numTransfers * 4 != entry.UncompressedSize)
                {
                    // Leftover bytes each advance the state once more and use its top byte. A
                    // 10-byte entry uses two full dwords for bytes 0 to 7, then two more steps for
                    // bytes 8 and 9.
                    for (long i = numTransfers * 4; i < entry.UncompressedSize; i++)
                    {
                        lastDword = lastDword * 19910410 + 12211111;
                        int u = lastDword >> 24;
                        buffer[i] = (byte)(buffer[i] ^ u);
                    }
                }
            }


            using (var outBuffer = new MemoryStream(buffer))
            {
                using (FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                {
                    Stream streamToCopyFrom;
                    long bytesToCopy;
                    if (decompressed && decompressIfNecessary == true)
                    {
                        // decompression time
                        long currentPosition = outBuffer.Position;
                        // A gzip stream ends with the uncompressed length as a little-endian
                        // 32-bit value, so the last four bytes give how many bytes to copy out of
                        // the decompressor.
                        outBuffer.Seek(-4, SeekOrigin.End);
                        byte[] sizeBuff = new byte[4];
                        outBuffer.Read(sizeBuff, 0, 4);
                        uint uncompressedSize = BitConverter.ToUInt32(sizeBuff, 0);     // little endian
                        // Restores the position to the start so that GZipInputStream reads from
                        // the gzip header.
                        outBuffer.Position = currentPosition;
                        GZipInputStream gzipStream = new GZipInputStream(outBuffer);
                        streamToCopyFrom = gzipStream;
                        bytesToCopy = uncompressedSize;
                    }
                    else
                    {
                        streamToCopyFrom = outBuffer;
                        // Otherwise the buffer is written as is, which means still encrypted when
                        // decrypt was false.
                        bytesToCopy = entry.UncompressedSize;
                    }

                    using (fileStream)
                        streamToCopyFrom.CopyStreamTo(fileStream, bytesToCopy);
                }
            }

            return filename;
        }


        public override void AddFile(string filename)
        {
            // Added files keep the full path as both their source and their Filename, and the file
            // name part becomes the entry name.
            Entries.Add(new ObbEntryFile(this, filename, filename));
        }


        /// <summary>
        /// Works in two phases: every entry is first copied into a temporary folder, and only then
        /// is outFilename created, so all reads from the source archive finish before the output is
        /// opened.
        /// </summary>
        public override void Serialize(string outFilename, ProgressReportHandler pr = null, 
            float startPercent = 0.0f, float endPercent = 1.0f)
        {
            float pRange = endPercent - startPercent;
            ReportProgressIfPossible(pr, "Preparing", startPercent);
            ObbBuilder builder = new ObbBuilder();

            // Temporary copies go under FFVIExplore in the system temp folder, which is deleted
            // recursively after the archive is written.
            string tempDir = Path.Combine(Path.GetTempPath(), "FFVIExplore");
            for (int i = 0; i < Entries.Count; i++)
            {
                {
                    float startPercentForStep = startPercent + (((float)i / (float)Math.Max(Entries.Count, 1)) * 0.5f) * pRange;
                    ReportProgressIfPossible(pr, String.Format("Preparing Entry {0}", i), startPercentForStep);
                }

                /* last decompression step repackages any modified files and replaces them with a version in the temp
                 * folder so if we're just serializing just decompress the files to the same folder and call it
                 * a day. Otherwise they will get recompressed.
                 * of course this means any modified files have to be appended after all of the unmodified files...
                 */
                ObbEntry entry = Entries[i] as ObbEntry;
                string hashAsString = entry.Name;
                uint hash;
                // Recovers the hash from a hex name set in Deserialize; any other name, such as a
                // real filename, is hashed with GetHash.
                if (!uint.TryParse(hashAsString, System.Globalization.NumberStyles.HexNumber, 
                        System.Globalization.CultureInfo.CurrentCulture, out hash))
                    hash = entry.Name.GetHash();
                // track down the decompressed contents

                string savedFilename = SaveEntry(entry, tempDir, false, false);

                // Entries from the archive come back still encrypted and, for .gz names, still
                // compressed, so their bytes are copied unchanged.
                if (!String.IsNullOrEmpty(savedFilename))
                    builder.Add(hash, savedFilename);

                else
                {
                    // Here the entry is an added file: compressed says whether the source file is
                    // gzipped, and willRecompress whether the entry name ends in .gz.
                    bool compressed = entry.SourceFilePath.ToLower().EndsWith(".gz");
                    bool willRecompress;
                    string filename = PrepareFileSystemForSaving(entry, tempDir, out willRecompress);
                    byte[] buffer = new byte[entry.UncompressedSize];
                    using (var compBuffer = new MemoryStream(buffer))
                    {
                        using (var file = new FileStream(entry.SourceFilePath, FileMode.Open, FileAccess.Read))
                        {
                            file.Position = entry.Offset;
                            file.CopyStreamTo(compBuffer, entry.UncompressedSize);
                        }


                        // we may need to recompress, or decompress, depending on source/edit state.
                        if (!compressed && willRecompress)
                        {
                            // A plain source under a .gz name is gzipped, a gzipped source under a
                            // name without .gz is gunzipped, and any other case keeps the bytes as
                            // they are.
                            compBuffer.Position = 0;
                            using (MemoryStream outBuffer = new MemoryStream())
                            {
                                using (GZipOutputStream outStream = new GZipOutputStream(outBuffer))
                                {
                                    compBuffer.CopyStreamTo(outStream, buffer.Length);
                                    // Finish writes the remaining deflate data and the gzip
                                    // trailer, which has to happen before ToArray copies the
                                    // result.
                                    outStream.Finish();
                                    buffer = outBuffer.ToArray();
                                }
                            }
                        }
                        else if (compressed && !willRecompress)
                        {
                            compBuffer.Position = 0;
                            using (GZipInputStream inStream = new GZipInputStream(compBuffer))
                            {
                                using (MemoryStream outBuffer = new MemoryStream())
                                {
                                    inStream.CopyTo(outBuffer);
                                    buffer = outBuffer.ToArray();
                                }
                            }
                        }
                    }

                    {
                        // each group of 4 bytes get XORed with some logic.
                        int lastDword = 6340043;
                        // Uses the same keystream and seed as SaveEntry's decryption, with each
                        // dword assembled and split in little-endian order by hand; XOR with that
                        // sequence turns the plain bytes into the stored form.
                        int numDwords = buffer.Length / 4;
                        for (int j = 0; j < numDwords; j++)
                        {
                            lastDword = lastDword * 19910410 + 12211111;
                            int dword = (buffer[j * 4] | (buffer[j * 4 + 1] << 8) | (buffer[j * 4 + 2] << 16) | (buffer[j * 4 + 3] << 24));

                            int currentDwordEncrypted = (dword ^ lastDword);

                            buffer[j * 4 + 0] = (byte)(currentDwordEncrypted & 0x000000FF);
                            buffer[j * 4 + 1] = (byte)((currentDwordEncrypted & 0x0000FF00) >> 8);
                            buffer[j * 4 + 2] = (byte)((currentDwordEncrypted & 0x00FF0000) >> 16);
                            buffer[j * 4 + 3] = (byte)((currentDwordEncrypted & 0xFF000000) >> 24);
                        }

                        
                        // any leftover bytes need to be encoded separately
                        if (numDwords * 4 != buffer.Length)
                        {
                            // Trailing bytes past the last whole dword each take one more state
                            // step and its top byte, as on the read side.
                            for (int j = numDwords * 4; j < buffer.Length; j++)
                            {
                                lastDword = lastDword * 19910410 + 12211111;
                                int u = lastDword >> 24;
                                buffer[j] = (byte)(buffer[j] ^ u);
                            }                            
                        }


                        // write out the bytes
                        using (var inBuffer = new MemoryStream(buffer))
                        {
                            using (FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                            {
                                inBuffer.CopyStreamTo(fileStream, buffer.Length);
                            }
                        }

                        // The temp file now holds the encoded bytes, which ObbBuilder copies
                        // verbatim.
                        builder.Add(hash, filename);
                    }
                }
            }

            // save the bytes...
            using (FileStream fileStream = new FileStream(outFilename, FileMode.Create, FileAccess.Write))
            {
                using (BinaryWriter writer = new BinaryWriter(fileStream))
                {
                    // ObbBuilder gets 50 to 99% of the range; the last percent is reported after
                    // the temp folder is deleted.
                    builder.WriteBytes(writer, pr, startPercent + 0.5f * pRange, startPercent + 0.99f * pRange);
                }
            }

            // perform clean-up
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
            
            ReportProgressIfPossible(pr, "", startPercent + pRange);

        }

        private void ReportProgressIfPossible(ProgressReportHandler pr, string message, float percent01)
        {
            if (pr == null)
                return;
            pr(message, percent01);
        }
    }
}

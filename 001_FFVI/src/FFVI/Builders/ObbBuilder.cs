/*
 * Writes an XBB archive from the hash and file path pairs collected by Add. The layout is a
 * 32-byte header, one 16-byte stub per entry in insertion order, a hash index sorted by hash, and
 * then each file's bytes aligned to 128 bytes. Stub data offsets are first written as zero and
 * patched in once each file's position is known, so the writer's stream must be seekable. Progress
 * is spread over the four phases in proportion to the constants, which sum to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FFVI.Builders
{
    internal class ObbBuilder
    {
        // These constants are used to proportionally report progress.
        const float ProgressPercent_Header = 0.005f;
        const float ProgressPercent_Entries = 0.05f;   // this seems to be the slowest operation for some reason, so give it extra space.
        const float ProgressPercent_Indices = 0.045f;
        const float ProgressPercent_Data = 0.9f;

        class ObbBuilderData
        {
            internal uint EntryHash;
            internal string FullPath;
        }
        private List<ObbBuilderData> _entries = new List<ObbBuilderData>();


        readonly byte[] Signature = { (byte)'X', (byte)'B', (byte)'B', 0x01 };


        class EntryOffsets
        {
            internal FileInfo File;
            internal ObbBuilderData Entry;
            internal int HeaderOffset;
            internal int Index;
        }


        internal void Add(uint entryHash, string fullPath)
        {
            ObbBuilderData data = new ObbBuilderData() { EntryHash = entryHash, FullPath = fullPath };
            _entries.Add(data);
        }

        internal void WriteBytes(BinaryWriter writer, ArchiveBase.ProgressReportHandler pr = null,
            float startPercent = 0.0f, float endPercent = 1.0f)
        {
            float pRange = endPercent - startPercent;
            float pCurrent = 0.0f;
            ReportProgressIfPossible(pr, "Writing Header", startPercent);
            pCurrent += ProgressPercent_Header;

            // Write header
            writer.Write(Signature);
            // After the signature the header holds the entry count, the value 1 and 20 zero bytes,
            // matching what Obb.ReadFileAfterSignature skips when reading.
            writer.Write(_entries.Count);
            writer.Write(1);                        // always 1
            writer.Write(new byte[20]);



            List<EntryOffsets> entryOffsets = new List<EntryOffsets>(_entries.Count);

            // Write the stub entries (the "header for the header", if you will)
            for (int i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];

                FileInfo file = new FileInfo(entry.FullPath);

                // Example: with startPercent 0.5 and endPercent 0.99, the third of four stubs
                // reports 0.5 + (0.005 + 0.05 * 2 / 4) * 0.49 = 0.5147.
                float startPercentForThisStep = startPercent + (pCurrent + ProgressPercent_Entries * i / Math.Max(_entries.Count, 1)) * pRange;
                ReportProgressIfPossible(pr, String.Format("Writing Entry {0}", i), startPercentForThisStep);

                long entryOffset = writer.BaseStream.Position;
                // Stub layout is a data offset placeholder, the file size, a zero and the hash;
                // the size and the later offset are stored as 32-bit ints.
                writer.Write((int)0);
                writer.Write((int)file.Length);
                writer.Write((int)0);
                writer.Write(entry.EntryHash);

                EntryOffsets offset = new EntryOffsets()
                {
                    File = file,
                    Entry = entry,
                    HeaderOffset = (int)entryOffset,
                    Index = entryOffsets.Count
                };
                entryOffsets.Add(offset);

            }
            pCurrent += ProgressPercent_Entries;



            // Write the index
            entryOffsets.Sort((EntryOffsets a, EntryOffsets b) => { return a.Entry.EntryHash.CompareTo(b.Entry.EntryHash); });

            // After sorting by hash, the index and data sections follow hash order while the stubs
            // stay in insertion order; Index ties each hash back to its stub.
            for (int iEntry = 0; iEntry < entryOffsets.Count; iEntry++)
            {
                float startPercentForThisStep = startPercent + (pCurrent + ProgressPercent_Indices * iEntry / Math.Max(entryOffsets.Count, 1)) * pRange;
                ReportProgressIfPossible(pr, String.Format("Writing Index {0}", iEntry), startPercentForThisStep);

                var entry = entryOffsets[iEntry];
                writer.Write(entry.Entry.EntryHash);
                writer.Write(entry.Index);
            }
            pCurrent += ProgressPercent_Indices;


            // Write data
            for (int iEntry = 0; iEntry < entryOffsets.Count; iEntry++)
            {
                float startPercentForThisStep = startPercent + (pCurrent + ProgressPercent_Data * iEntry / Math.Max(entryOffsets.Count, 1)) * pRange;
                ReportProgressIfPossible(pr, String.Format("Writing Data {0}", iEntry), startPercentForThisStep);

                var entry = entryOffsets[iEntry];

                // number of padding bytes
                long paddingLength = (128 - (writer.BaseStream.Position % 128));
                // Padding is 128 minus the position mod 128, so a position of 300 gets 84 bytes to
                // reach 384, and an already aligned position gets a full 128.
                byte[] buffer = new byte[paddingLength];

                // pad until next position can be evenly divisable by 128
                writer.Write(buffer);

                // data offset is recorded into the header
                int streamPos = (int)writer.BaseStream.Position;
                // Jumps back to patch this entry's stub, then returns to streamPos so the copy
                // continues where the padding ended.
                writer.BaseStream.Position = entry.HeaderOffset;
                writer.Write(streamPos);

                // perform actual copy
                writer.BaseStream.Position = streamPos;
                using (FileStream fileStream = entry.File.OpenRead())
                {
                    using (BinaryReader reader = new BinaryReader(fileStream))
                    {
                        // Reads the whole file into memory and writes it in one call.
                        byte[] fileBytes = reader.ReadBytes((int)entry.File.Length);
                        writer.Write(fileBytes);
                    }
                }
            }
            pCurrent += ProgressPercent_Data;


            // The final report lands on endPercent because the phase constants add up to 1.
            ReportProgressIfPossible(pr, String.Empty, startPercent + (pCurrent * pRange));
        }

        private void ReportProgressIfPossible(ArchiveBase.ProgressReportHandler pr, string message, float percent01)
        {
            if (pr == null)
                return;
            pr(message, percent01);
        }
    }
}

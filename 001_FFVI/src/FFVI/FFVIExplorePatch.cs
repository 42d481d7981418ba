/*
 * Holds a list of replacement entries, each an archive name paired with a file on disk, and moves
 * that list in and out of a zip patch file and into an Obb archive. Deserialize unpacks the zip
 * into a temp folder and rebuilds the list from its "toc" entry, whose lines pair a name with the
 * index-named file holding its data. Serialize does the reverse: it writes each entry's data to a
 * file named by its index, writes the toc, zips them and deletes the temp files. ApplyPatchToObb
 * swaps matching archive entries for the listed files. Progress goes through an optional callback
 * as a fraction between the given start and end values.
 */
using ICSharpCode.SharpZipLib.Core;
using FFVI.Obb; 
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using FFVI.Extensions;
using ICSharpCode.SharpZipLib.GZip;

namespace FFVI
{
    public class Patch
    {
        public ObservableCollection<PatchEntry> Entries { get; protected set; }
        
        /// <summary>
        /// Set by AddFile; Deserialize clears it after its own AddFile calls.
        /// </summary>
        public bool IsDirty;

        /// <summary>
        /// Receives a status message and a progress fraction that callers have scaled into their
        /// own start-to-end range.
        /// </summary>
        public delegate void ProgressReportHandler(string msg, float percent01);

        public Patch()
        {
            Entries = new ObservableCollection<PatchEntry>();
        }

        public void SortEntries()
        {
            // Builds a new collection ordered by Name instead of sorting in place, so handlers
            // attached to the old collection's events stay on the old instance.
            Entries = new ObservableCollection<PatchEntry>(Entries.OrderBy(e => e.Name));

        }

        public void AddFile(string name, string filename)
        {
            var pe = new PatchEntry(name, filename);
            Entries.Add(pe);

            IsDirty = true;
        }

        public static Patch Deserialize(string inFilename, string tempDir, ProgressReportHandler pr = null, float startPercent = 0, float endPercent = 1.0f)
        {
            using (var fs = File.OpenRead(inFilename))
            {
                return Deserialize(fs, tempDir, pr, startPercent, endPercent);
            }
        }

        public static Patch Deserialize(Stream inStream, string tempDir, ProgressReportHandler pr = null, float startPercent = 0, float endPercent = 1.0f)
        {
            var percentRange = endPercent - startPercent;

            ReportProgressIfPossible(pr, "Reading Patch", startPercent);
            Patch pf = new Patch();

            // Unziptemp folder
            string tempPath = Path.Combine(Path.GetTempPath(), tempDir);
            // The folder sits under the system temp path and is not emptied first, so same-named
            // files from an earlier run are overwritten by File.Create.
            Directory.CreateDirectory(tempPath);

            // Unzip file to the temp folder
            using (ZipFile zf = new ZipFile(inStream))
            {
                var buffer = new byte[4096];

                for (int i = 0; i < zf.Count; ++i)
                {
                    // Maps entry i onto the caller's range: start 0.2, end 0.6, 10 entries and i 5
                    // give 0.2 + 0.5 * 0.4 = 0.4. Math.Max guards the division when the zip is
                    // empty.
                    float percentNow = startPercent + ((float)i / (float)Math.Max(zf.Count, 1)) * percentRange;
                    ReportProgressIfPossible(pr, string.Format("Unpacking Entry {0}", i), percentNow);

                    ZipEntry zipEntry = zf[i];
                    // Only the file name part is kept, so entries in zip subfolders land flat in
                    // the temp folder and same-named ones overwrite each other.
                    String entryFileName = Path.GetFileName(zipEntry.Name);

                    Stream zis = zf.GetInputStream(zipEntry);

                    // The toc may come before or after the data entries, since AddFile only
                    // records a path and nothing is opened until later.
                    if (entryFileName == "toc")
                    {
                        // Toc file - build the toc
                        List<string> lines = new List<string>();
                        using (var reader = new StreamReader(zis)) {
                            while (!reader.EndOfStream) {
                                lines.Add(reader.ReadLine());
                            }
                        }
                        // each line is in the form: "FILEPATH YYY"
                        // where YYY is which index in the toc we are
                        foreach (var line in lines) {
                            // LastIndexOf lets names contain spaces; the part after the last space
                            // is the index, used as the temp file name. A line with no space makes
                            // Substring(0, -1) throw.
                            int space = line.LastIndexOf(' ');
                            pf.AddFile(line.Substring(0, space), Path.Combine(tempPath, Path.GetFileName(line.Substring(space + 1))));
                        }
                    }
                    else
                    {
                        // Not the toc file, just write it into our temp folder
                        using (FileStream streamWriter = File.Create(Path.Combine(tempPath, entryFileName)))
                        {
                            StreamUtils.Copy(zis, streamWriter, buffer);
                        }
                    }
                }
                
            }

            // a ".gz" entry's data is stored gzipped: its file takes the extension that says so
            foreach (var entry in pf.Entries)
            {
                // ToLower makes the match case-insensitive; after the rename, Serialize sees both
                // names ending in .gz and copies the file as-is.
                if (entry.Name.ToLower().EndsWith(".gz") && !entry.Filename.ToLower().EndsWith(".gz"))
                {
                    // File.Move fails if the target exists, hence the delete of any earlier file
                    // first.
                    File.Delete(entry.Filename + ".gz");
                    File.Move(entry.Filename, entry.Filename + ".gz");
                    entry.Filename += ".gz";
                }
            }

            ReportProgressIfPossible(pr, "", startPercent + percentRange);
            // Cleared last because every AddFile call above set it.
            pf.IsDirty = false;
            return pf;
        }

        public void Serialize(string outFilename, ProgressReportHandler pr = null, float startPercent = 0, float endPercent = 1.0f)
        {
            var percentRange = endPercent - startPercent;

            ReportProgressIfPossible(pr, "Preparing Patch", startPercent);
            /*
            write the toc file, and write all files into the temp directory
            */
            var tempDir = Path.Combine(Path.GetTempPath(), "FFVI_Explore SavePatch");
            // Every Serialize call shares this fixed folder name, and all files in it are deleted
            // at the end.
            Directory.CreateDirectory(tempDir);

            var resultFiles = new List<string>();

            var tocLines = new string[Entries.Count];
            for (int i = 0; i < Entries.Count; ++i)
            {
                // Copying fills the first 40% of the range, zipping the next 59% and cleanup the
                // last 1%; with 10 entries, i 5 reports start + 0.2 * range.
                float percentNow = startPercent + ((float)i / (float)Math.Max(Entries.Count, 1)) * percentRange * 0.4f;
                ReportProgressIfPossible(pr, string.Format("Copying File Entry {0}", i), percentNow);

                var entry = Entries[i];
                // The toc line is the entry name followed by its index, the form Deserialize
                // splits at the last space; the index also names the data file.
                var line = string.Format("{0} {1}", entry.Name, i);
                tocLines[i] = line;

                // ".gz" entries need special handling, since the physical file may or may not be compressed
                var filePath = Path.Combine(tempDir, i.ToString());

                bool entryIsGz = entry.Name.ToLower().EndsWith(".gz");
                bool entryPhysicalIsGz = entry.Filename.ToLower().EndsWith(".gz");
                if (entryIsGz && !entryPhysicalIsGz)
                {
                    // The entry thinks it's .gz, but it's not actually - we can copy it in as a zipped filestream
                    using (var fs = File.OpenRead(entry.Filename))
                    using (var outFs = File.Create(filePath))
                    using (var gzOs = new GZipOutputStream(outFs))
                    {
                        fs.CopyStreamTo(gzOs, fs.Length, 40000);
                    }
                }
                else if (!entryIsGz && entryPhysicalIsGz)
                {
                    // The entry thinks it's NOT .gz, but it really is. We need to read the zipped data and write the unzipped info
                    using (Stream fs = File.OpenRead(entry.Filename))
                    using (var cfs = new GZipInputStream(fs))
                    using (var outfs = File.Create(filePath))
                    {
                        // the last 4 bytes of a gzip file hold the uncompressed length
                        fs.Seek(-4, SeekOrigin.End);
                        var sizeRawBytes = new byte[4];
                        fs.Read(sizeRawBytes, 0, 4);
                        // Rewinds so that the GZipInputStream, which wraps this same stream,
                        // starts decompressing at the gzip header.
                        fs.Seek(0, SeekOrigin.Begin);

                        var sizeUint = BitConverter.ToUInt32(sizeRawBytes, 0);

                        cfs.CopyStreamTo(outfs, sizeUint, 40000);
                    }
                }
                else
                {
                    // Both names or neither end in .gz, so the bytes are copied as-is, overwriting
                    // any earlier file of that index.
                    File.Copy(entry.Filename, filePath, true);
                }

                resultFiles.Add(filePath);
            }
            

            var tocFilePath = Path.Combine(tempDir, "toc");
            File.WriteAllLines(tocFilePath, tocLines);
            
            var dir = Path.GetDirectoryName(outFilename);
            // Creates the output folder if needed, since File.Create throws for a missing
            // directory.
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            byte[] tempBuffer = new byte[4096];
            using (var outStream = File.Create(outFilename))
            using (var zipStream = new ZipOutputStream(outStream))
            {
                ReportProgressIfPossible(pr, "Compressing TOC", startPercent + 0.4f * percentRange);
                // The toc is zipped first; Deserialize does not depend on this order.
                AddZipEntryForFile(tocFilePath, zipStream, tempBuffer);

                for (int i = 0; i < resultFiles.Count; ++i)
                {
                    // Zipping covers 0.4 to 0.99 of the range: with 10 files, i 5 gives start +
                    // (0.4 + 0.5 * 0.59) * range = start + 0.695 * range.
                    float percentNow = startPercent + (0.4f + ((float)i / (float)Math.Max(resultFiles.Count, 1)) * 0.59f) * percentRange;
                    ReportProgressIfPossible(pr, string.Format("Compressing File Entry {0}", i), percentNow);

                    var resultFile = resultFiles[i];
                    AddZipEntryForFile(resultFile, zipStream, tempBuffer);
                }
            }
            
            ReportProgressIfPossible(pr, "Cleaning up", startPercent + 0.99f * percentRange);

            // Cleanup
            if (File.Exists(tocFilePath))
                File.Delete(tocFilePath);

            // Deletes every file in the folder, not just this call's, because Directory.Delete
            // without recursion throws on a non-empty folder.
            var savePatchFiles = Directory.GetFiles(tempDir);
            foreach (var file in savePatchFiles)
            {
                if (File.Exists(file))
                    File.Delete(file);
            }

            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir);

            ReportProgressIfPossible(pr, "", startPercent + percentRange);
        }

        static void AddZipEntryForFile(string file, ZipOutputStream zStream, byte[] tempBuffer)
        {
            var fi = new FileInfo(file);

            // Only the file name is stored, so the zip is flat: "toc" plus files "0", "1" and so
            // on, which is what Deserialize expects.
            string relativeName = Path.GetFileName(@file);

            relativeName = ZipEntry.CleanName(relativeName);

            var entry = new ZipEntry(relativeName);

            // Date and size are taken from the file and set before PutNextEntry, so they go into
            // the entry header.
            entry.DateTime = fi.LastWriteTime;
            entry.Size = fi.Length;

            zStream.PutNextEntry(entry);

            using (var fileStream = File.OpenRead(@file))
            {
                StreamUtils.Copy(fileStream, zStream, tempBuffer);
            }

            zStream.CloseEntry();
        }


        /// <summary>
        /// Returns an empty list on success; if any entry's file is missing, it returns one message
        /// per missing file and leaves the archive untouched.
        /// </summary>
        public List<string> ApplyPatchToObb(Obb.Obb obb)
        {
            // Check all input files exist
            List<string> missingFiles = new List<string>();
            foreach (var patchEntry in Entries)
            {
                if (!System.IO.File.Exists(patchEntry.Filename))
                    missingFiles.Add(String.Format("Entry {0} is missing file {1}!", patchEntry.Name, patchEntry.Filename));
            }
            if (missingFiles.Count > 0) 
            {
                return missingFiles;
            }
            
            // Build a dictionary for faster searching
            Dictionary<string, ArchiveEntryBase> entriesByName = new Dictionary<string, ArchiveEntryBase>();
            foreach (var entryBase in obb.Entries)
            {
                // Dictionary.Add throws if two archive entries share a name.
                entriesByName.Add(entryBase.Name, entryBase);
            }

            // Remove all entries to replace from the obb
            // (an entry that the filename list doesn't name is known by its hash)
            foreach (var patchEntry in Entries)
            {
                ArchiveEntryBase entryBase;
                // Tries the literal name first, then the name's GetHash as uppercase hex without
                // leading zeros; for example, the hash 130 of "A" is looked up as "82".
                if (entriesByName.TryGetValue(patchEntry.Name, out entryBase) || entriesByName.TryGetValue(patchEntry.Name.GetHash().ToString("X"), out entryBase))
                {
                    // Removes at most one match per patch entry; entries with no match are simply
                    // added below.
                    obb.Entries.Remove(entryBase);
                }
            }

            // Apply the entries now
            foreach (var patchEntry in Entries)
            {
                // New entries are appended after all removals, so a replaced entry moves to the
                // end of obb.Entries.
                var efile = new ObbEntryFile(obb, patchEntry.Filename, patchEntry.Filename);
                efile.Name = patchEntry.Name;
                obb.Entries.Add(efile);
            }

            return missingFiles;
        }

        #region Helpers
        /// <summary>
        /// Lets every progress call pass a null handler without a check at each call site.
        /// </summary>
        static void ReportProgressIfPossible(ProgressReportHandler pr, string msg, float percent01)
        {
            if (pr == null)
                return;

            pr(msg, percent01);
        }
        #endregion
    }
}

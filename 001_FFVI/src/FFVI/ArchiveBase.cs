/*
 * Abstract base for an archive that holds its entries in an observable collection; subclasses fill
 * that collection when reading, add files through AddFile and write everything back out in
 * Serialize. Progress is reported through a delegate rather than through a UI type. Before an
 * entry is written to disk, PrepareFileSystemForSaving maps its name to a path under the target
 * folder, strips a .gz suffix and creates the folders.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using FFVI.Extensions;

namespace FFVI
{
    // Base class for classes that wrap archives containing Final Fantasy assets.
    public abstract class ArchiveBase
    {
        #region Properties

        public ObservableCollection<ArchiveEntryBase> Entries { get; protected set; }

        public string Name { get; private set; }

        public bool IsValid { get; protected set; }

        #endregion



        // Signatures for our delegate-based progress reporting (thus allowing us to update UI without an UI dependency)
        public delegate void ProgressReportHandler(string msg, float percent01);

        #region Constructors

        protected ArchiveBase(string name)
        {
            Entries = new ObservableCollection<ArchiveEntryBase>();
            this.Name = name;
        }

        #endregion


        /// <summary>
        /// Builds a new collection ordered by Name instead of reordering in place, so code holding
        /// the previous Entries reference keeps the unsorted one.
        /// </summary>
        public void SortEntries()
        {
            Entries = new ObservableCollection<ArchiveEntryBase>(Entries.OrderBy(e => e.Name));
        }


        public abstract void AddFile(string filename);

        public abstract void Serialize(string outFilename, ProgressReportHandler pr = null, 
            float startPercent = 0.0f, float endPercent = 1.0f);


        /// <summary>
        /// Creates the target folder and returns the path the entry is saved to
        /// </summary>
        protected string PrepareFileSystemForSaving(ArchiveEntryBase entry, string directoryPath, out bool compressed)
        {
            // create the folders
            compressed = Path.GetExtension(entry.Name).NullToEmpty().ToLower() == ".gz";
            // Strips the three characters of ".gz", so "Assets/a.txt.gz" saved to "out" becomes
            // "out/Assets/a.txt" with compressed set to true.
            string cleanFilename = (compressed ? entry.Name.Substring(0, entry.Name.Length - 3) : entry.Name);
            // Leading slashes are removed so that Path.Combine doesn't treat the entry name as a
            // rooted path and drop directoryPath.
            cleanFilename = cleanFilename.TrimStart(new char[] { '\\', '/' });
            string filename = Path.Combine(directoryPath, cleanFilename);
            // The base gets a trailing separator so that a sibling folder such as "out2" can't
            // pass the prefix test for "out"; a name such as "../x" resolves outside the folder
            // and throws.
            string baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(directoryPath) ? "." : directoryPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(filename).StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Entry \"" + entry.Name + "\" resolves outside of the target folder");
            string directory = Path.GetDirectoryName(filename);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            return filename;
        }
    }
}

/*
 * ObbEntry extracts itself through its parent Obb, decrypting the bytes and decompressing them if
 * asked; ObbEntryFile stands for a file added from disk, spanning the whole file from offset 0.
 */
using System.IO;

namespace FFVI.Obb
{
    public class ObbEntry : ArchiveEntryBase
    {
        public ObbEntry(ArchiveBase parentArchive, string sourceFilePath, string name, long offset, long sizeInArchive)
            : base(parentArchive, sourceFilePath, name, offset, sizeInArchive)
        {

        }


        /// <summary>
        /// The parent must be an Obb; an ObbEntryFile writes nothing here because SaveEntry returns
        /// null for it.
        /// </summary>
        public override void SaveTo(string directoryPath, bool decompress = true)
        {
            (ParentArchive as Obb).SaveEntry(this, directoryPath, true, decompress);
        }
    }


    public class ObbEntryFile : ObbEntry
    {
        public ObbEntryFile(ArchiveBase parentArchive, string sourceFilePath, string filename)
            : base(parentArchive, sourceFilePath, Path.GetFileName(filename), 0,
                  (new FileInfo(sourceFilePath)).Length)
        {
            Filename = filename;
        }
    }
}

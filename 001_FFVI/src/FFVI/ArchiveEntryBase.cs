/*
 * Abstract archive entry that records where its bytes sit in the source file and how many there
 * are, and raises PropertyChanged when Name or Filename change so bound views update; subclasses
 * implement SaveTo to extract the entry.
 */
using System.ComponentModel;

namespace FFVI
{
    // Base class for entries contained within a package.
    public abstract class ArchiveEntryBase : INotifyPropertyChanged
    {
        #region Properties

        public string SourceFilePath { get; private set; }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyPropertyChanged("Name");
            }
        }
        public long Offset { get; private set; }
        public long UncompressedSize { get; private set; }

        public ArchiveBase ParentArchive { get; private set; }

        public string Filename
        {
            get { return _filename; }
            set
            {
                _filename = value;
                NotifyPropertyChanged("Filename");
            }
        }


        private string _name = string.Empty;
        private string _filename = string.Empty;


        #endregion

        /// <summary>
        /// Offset and size are fixed here; ObbEntry passes the entry's size in the archive as
        /// uncompressedSize. Setting Name raises PropertyChanged, which has no subscribers yet
        /// during construction.
        /// </summary>
        protected ArchiveEntryBase(ArchiveBase parentArchive, string sourceFilePath, string name, long offset, long uncompressedSize)
        {
            ParentArchive = parentArchive;
            SourceFilePath = sourceFilePath;
            Name = name;
            Offset = offset;
            UncompressedSize = uncompressedSize;
        }


        public abstract void SaveTo(string directoryPath, bool decompress = true);



        #region INotifyPropertyChanged stuff
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied under a lock so that the null check and the call use the same
        /// delegate, even if a subscriber is removed in between.
        /// </summary>
        private void NotifyPropertyChanged(string propName)
        {
            PropertyChangedEventHandler handler;
            lock (this)
                handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propName));
        }
        #endregion
    }
}

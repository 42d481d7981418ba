/*
 * Holds a name and a filename and raises PropertyChanged when either is set, so a bound list can
 * show the change.
 */
using System.ComponentModel;

namespace FFVI
{
    public class PatchEntry : INotifyPropertyChanged
    {
        #region Properties

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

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
        /// Both setters run here, so each raises PropertyChanged, though nothing can be subscribed
        /// yet.
        /// </summary>
        public PatchEntry(string name, string filename)
        {
            this.Name = name;
            this.Filename = filename;
        }


        #region INotifyPropertyChanged stuff
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is read under a lock so that the null check and the call both use the same
        /// snapshot of subscribers.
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

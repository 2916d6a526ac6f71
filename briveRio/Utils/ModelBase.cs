/*
 * Base class for change notification: subclasses call OnPropertyChanged with a name, which is
 * raised only when a handler is attached.
 */
using System.ComponentModel;

namespace briveRio.Utils
{
    public class ModelBase : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

/*
 * Base for bindable objects: OnPropertyChanged raises PropertyChanged with the given name, reading
 * the delegate once so a concurrent unsubscribe cannot null it.
 */
using System.ComponentModel;

namespace FENRONIX
{
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

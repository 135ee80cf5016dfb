/*
 * Gives view models a PropertyChanged event, which subclasses raise by passing a property name to
 * NotifyPropertyChanged.
 */
using System.ComponentModel;

namespace InstallerUI
{
    public class Bindable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged(string property = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}

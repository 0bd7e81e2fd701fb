using System;
using System.ComponentModel;

namespace ALRATRA.Barcoding
{
    /// <summary>
    /// Base of the classes that controls bind to (scanners, labels and what is on them): a setter
    /// tells the bindings about every change.
    /// </summary>
    [Serializable]
    public abstract class BindableObject : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void Set<T>(ref T field, T value, string propertyName)
        {
            if (Equals(field, value))
                return;
            field = value;
            NotifyPropertyChanged(propertyName);
        }
    }
}

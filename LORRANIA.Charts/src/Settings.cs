/*
 * Base for settings objects, giving them the PropertyChanged event and two helpers that raise it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LORRANIA.Charts
{
    public abstract class Settings:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the event to a local keeps the null check and the call on the same delegate,
            // even if a handler unsubscribes in between.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged, only when it differs from the field.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Static Equals handles null on either side; for example, setting null over null
            // returns without notifying.
            if (Equals(value, field)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        protected Settings()
        {
        }
    }
}

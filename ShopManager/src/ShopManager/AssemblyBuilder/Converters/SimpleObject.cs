using System.ComponentModel;
using System.Runtime.CompilerServices;
using ShopManager.Annotations;

namespace ShopManager.AssemblyBuilder.Converters
{
    /// <summary>
    /// Base class for objects that need only change notification. It holds no state of its own.
    /// </summary>
    public abstract class SimpleObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Event Handler for PropertyChanged Event
        /// </summary>
        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify changes.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Copied to a local before the null check. If a derived class overrides this virtual
            // event with a field-like event, that override gets its own backing field, which this
            // method never raises.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

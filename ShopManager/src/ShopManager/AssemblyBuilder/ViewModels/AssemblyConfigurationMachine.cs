using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using ShopManager.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.AssemblyBuilder.ViewModels
{
    /// <summary>
    /// Machine with a selectable flag that raises change notifications. All constructor arguments
    /// go straight to the base class.
    /// </summary>
    public class AssemblyConfigurationMachine : Machine, INotifyPropertyChanged
    {
        public AssemblyConfigurationMachine(string shopCode, string shopName, short machineNumber, string machineName, string applicationType)
            : base(shopCode, shopName, machineNumber, machineName, applicationType)
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value><c>true</c> if this instance is selected; otherwise, <c>false</c>.</value>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Skips unchanged values so that setting the same selection twice raises no
                // notification.
                if (value.Equals(_isSelected))
                {
                    return;
                }
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        bool _isSelected;

        #region INotifyPropertyChanged

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot leave it null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}

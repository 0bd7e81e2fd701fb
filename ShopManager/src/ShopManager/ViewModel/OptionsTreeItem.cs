/*
 * A named node for an options tree. Name is a plain auto-property, so changing it raises no
 * PropertyChanged event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ShopManager.ViewModel
{
    public class OptionsTreeItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }

        /// <summary>
        /// Raises PropertyChanged for derived classes.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

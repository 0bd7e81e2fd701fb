using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LORRANIA.Charts
{
    public abstract class Settings:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The caller's member name fills propertyName, so each setter reports its own property
        /// name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copy the delegate first, so a handler removed after the null check cannot leave a
            // null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        protected Settings()
        {
        }
    }
}

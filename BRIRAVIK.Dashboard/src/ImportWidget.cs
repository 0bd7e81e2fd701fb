/*
 * Pairs an imported Widget with the name of its target dashboard, held as a string. The name
 * setter raises PropertyChanged only when the value actually changes.
 */
using System.ComponentModel;

namespace BRIRAVIK.Dashboard
{
    public class ImportWidget : INotifyPropertyChanged
    {
        public Widget Widget { get; set; }

        private string _dashboard;
        public string Dashboard
        {
            get { return _dashboard; }
            set
            {
                if (Equals(_dashboard, value))
                    return;
                _dashboard = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Dashboard)));
            }
        }

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}

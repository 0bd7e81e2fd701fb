using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// What the user searches by. Each kind carries its own values; the search services read
    /// them and narrow their query accordingly.
    /// </summary>
    public abstract class SearchContext : INotifyPropertyChanged
    {
        private string _name;

        /// <summary>
        /// The name the context is offered and remembered under, such as "CID".
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value) return;
                _name = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The search as text, for logs and titles.
        /// </summary>
        public virtual string AsString => Name;

        /// <summary>
        /// A copy whose values no longer follow the original's.
        /// </summary>
        public virtual SearchContext Clone()
        {
            var clone = (SearchContext)MemberwiseClone();
            clone.PropertyChanged = null;
            return clone;
        }

        public override string ToString()
        {
            return AsString;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

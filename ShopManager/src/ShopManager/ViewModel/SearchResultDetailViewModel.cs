using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ShopManager.Annotations;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// Base class for the detail views in search results
    /// </summary>
    public abstract class SearchResultDetailViewModel : INotifyPropertyChanged
    {
        private int _selectedTab;
        public abstract void Refresh();


        /// <summary>
        /// Gets or sets the id of the selected item
        /// </summary>
        public object Key { get; set; }

        /// <summary>
        /// Gets or sets the index of the selected details tab
        /// </summary>
        public int SelectedTab
        {
            get
            {
                return _selectedTab;
            }
            set
            {
                // Skips the notification when the tab is unchanged, so bindings are not updated
                // needlessly.
                if (value == _selectedTab)
                {
                    return;
                }
                _selectedTab = value;
                OnPropertyChanged("SelectedTab");
            }

        }


        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event EventHandler<Guid?> SearchResultsRefreshRequired;

        protected virtual void OnSearchResultsRefreshRequired(Guid? key = null)
        {
            SearchResultsRefreshRequired?.Invoke(this, key);
        }

        public void Revert(SearchViewModelState state)
        {
            // Key is typed object, so != compares references; boxed keys with equal values count
            // as different and still trigger Refresh. Nothing happens when details are hidden.
            if (state.ShowDetails &&
                Key != state.SelectedKey)
            {
                // Key must be set before Refresh so that Refresh loads the restored item.
                Key = state.SelectedKey;
                Refresh();
            }
        }
    }
}

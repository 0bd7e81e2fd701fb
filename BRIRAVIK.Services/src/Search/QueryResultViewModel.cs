using System;
using System.Collections.Generic;
using BRIRAVIK.Common;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// One row of search results: the key of the found item, its 1-based position in the whole
    /// result set and the values of the selected fields.
    /// </summary>
    public class QueryResultViewModel : ViewModelBase
    {
        private bool _isSelected;
        private DelegateCommand _selectedCommand;

        public QueryResultViewModel(Guid? key, List<Field> fields)
        {
            Key = key;
            Fields = fields;
        }

        public Guid? Key { get; }

        public List<Field> Fields { get; }

        public int Index { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Tells the listeners of Selected that this row was picked.
        /// </summary>
        public DelegateCommand SelectedCommand => _selectedCommand ?? (_selectedCommand = new DelegateCommand(o => Selected?.Invoke(this, new QueryResultSelectedEventArgs { Key = Key })));

        public event EventHandler<QueryResultSelectedEventArgs> Selected;
    }
}

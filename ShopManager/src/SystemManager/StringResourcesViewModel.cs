/*
 * Backs an editor for localized string resources. It keeps one StringResource per resource id,
 * holding the default-culture value and the value in the selected culture, and writes each edit to
 * the resource service as it happens. The constructor reads the ids and both cultures' values into
 * a master list. SearchAndFilter then copies the rows that pass the text search and the
 * untranslated filter into the bound Strings collection. Handlers on each row save edits, and
 * removing a row from Strings deletes that resource; the _loading flag, shared by the loader and
 * the save handler, keeps values set in code from being written back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ICSharpCode.AvalonEdit.Highlighting;
using BRIRAVIK.Common;
using ALRATRA.Logging;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;

namespace SystemManager
{
    public class StringResourcesViewModel : DocumentViewModel
    {
        /// <summary>
        /// Culture whose values fill each row's CurrentValue; it also becomes the tab title.
        /// </summary>
        private string _currentCulture;
        /// <summary>
        /// Bound view of the rows; SearchAndFilter replaces it with a new instance each time it
        /// runs.
        /// </summary>
        private ObservableCollection<StringResource> _strings;
        private List<Culture> _cultures;

        public string DefaultCulture { get; protected set; }
        public string CurrentCulture
        {
            get
            {
                return _currentCulture;
            }
            set
            {
                // An unchanged culture returns here, so values are not fetched again and no
                // notifications fire.
                if (value == _currentCulture)
                {
                    return;
                }

                // In the constructor this runs before _allStrings is filled, so the load finds no
                // rows and the constructor sets the values itself.
                _currentCulture = value;
                
                // Load up the resource values from the DB
                LoadResourcesForCulture(value);

                // Set the tab title
                Title = value;
                
                OnPropertyChanged("CurrentCulture");
                // CultureIsSelected is computed from CurrentCulture, so its change has to be
                // raised here too.
                OnPropertyChanged("CultureIsSelected");
            }
        }

        public bool CultureIsSelected
        {
            get
            {
                return !string.IsNullOrEmpty(CurrentCulture);
            }
        }

        public List<Culture> Cultures
        {
            get
            {
                return _cultures;
            }
            set
            {
                // List<T> does not override Equals, so this compares references, and a new list
                // with the same items still notifies.
                if (object.Equals(value, _cultures)) return;
                _cultures = value;
                OnPropertyChanged("Cultures");
            }
        }

        public ObservableCollection<StringResource> Strings
        {
            get
            {
                return _strings;
            }
            set
            {
                if (object.Equals(value, _strings)) return;
                // The handler moves from the old collection to the new one, so only the bound
                // collection reports changes. Swapping in a new collection is not a Remove, so
                // refiltering deletes nothing.
                if (_strings != null)
                {
                    _strings.CollectionChanged -= StringsCollectionChanged;
                }
                _strings = value;
                if (_strings != null)
                {
                    _strings.CollectionChanged += StringsCollectionChanged;
                }
                OnPropertyChanged("Strings");
            }
        }

        /// <summary>
        /// Keeps the master list and the service in step with rows added or removed through the
        /// bound collection. Replace, Move and Reset actions fall through and are ignored.
        /// </summary>
        void StringsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var resourceApi = ServiceLocator.Instance.GetService<IResourceService>();
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var stringResource in e.NewItems.OfType<StringResource>())
                    {
                        // Added rows get the save handler so their later edits reach the service.
                        stringResource.PropertyChanged += ResourcePropertyChanged;
                        _allStrings.Add(stringResource);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var stringResource in e.OldItems.OfType<StringResource>())
                    {
                        stringResource.PropertyChanged -= ResourcePropertyChanged;
                        // The resource is deleted from the service at once, by Id, when the row
                        // leaves the bound collection.
                        resourceApi.DeleteResource(stringResource.Id);
                        _allStrings.Remove(stringResource);
                    }
                    break;
            }
        }

        string _searchText;
        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                if (value == _searchText)
                {
                    return;
                }

                _searchText = value;

                OnPropertyChanged("SearchText");
                // Both commands can run only while SearchText has text, so their enabled state is
                // refreshed on each change.
                ClearSearchCommand.RaiseCanExecuteChanged();
                ExecuteSearchCommand.RaiseCanExecuteChanged();

                // Typing runs the search at once; clearing the text shows every row again.
                SearchAndFilter();
            }
        }
        bool _filterUntranslatedOnly;

        public bool FilterUntranslatedOnly
        {
            get
            {
                return _filterUntranslatedOnly;
            }
            set
            {
                if (value.Equals(_filterUntranslatedOnly))
                {
                    return;
                }
                _filterUntranslatedOnly = value;
                OnPropertyChanged("FilterUntranslatedOnly");

                ClearSearchCommand.RaiseCanExecuteChanged();
                ExecuteSearchCommand.RaiseCanExecuteChanged();
                // Rebuilds Strings at once, so switching the filter on or off updates the list
                // without a separate command.
                SearchAndFilter();
            }
        }

        /// <summary>
        /// Every row, whatever the current filter; Strings holds the subset shown.
        /// </summary>
        List<StringResource> _allStrings = new List<StringResource>();
        public StringResourcesViewModel(string culture, SystemManagerViewModel workspace)
            : base(workspace)
        {
            try
            {
                var resourceApi = ServiceLocator.Instance.GetService<IResourceService>();

                DefaultCulture = resourceApi.DefaultCulture;
                Cultures =
                    new List<Culture>(resourceApi.GetAvailableCultures());
                // This runs the CurrentCulture setter, which sets the title; the values for this
                // culture are filled by the loop below.
                CurrentCulture = culture;

                var resourceIds = resourceApi.GetResourceIds();
                var defaultStrings = resourceApi.GetResourcesForCulture(DefaultCulture);
                var currentStrings = resourceApi.GetResourcesForCulture(culture);

                // Values are looked up by the upper-cased id, so id "Save" reads key "SAVE". A
                // missing key leaves the value null, which counts as untranslated.
                foreach (var resourceId in resourceIds)
                {
                    var resource = new StringResource
                    {
                        Id = resourceId,
                        DefaultValue = defaultStrings.ContainsKey(resourceId.ToUpper()) ? defaultStrings[resourceId.ToUpper()] : null,
                        CurrentValue = currentStrings.ContainsKey(resourceId.ToUpper()) ? currentStrings[resourceId.ToUpper()] : null,
                        New = false
                    };
                    // Hooked here for the rows loaded at start; rows added later are hooked in
                    // StringsCollectionChanged.
                    resource.PropertyChanged += ResourcePropertyChanged;
                    _allStrings.Add(resource);
                }

                // Builds the first Strings collection, which also attaches the collection handler.
                SearchAndFilter();
            }
            catch (Exception ex)
            {
                // A failure while loading is logged and reported in a message box, and the view
                // keeps whatever rows were built before it.
                Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.ProblemLoadingView);
            }
        }

        /// <summary>
        /// Every edit is saved to the resource service as it is made, so nothing is left to save.
        /// </summary>
        public override bool Save()
        {
            return true;
        }

        /// <summary>
        /// True while values are set in code; ResourcePropertyChanged then returns without saving.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Saves one row according to which property changed. The id is trimmed and upper-cased
        /// first, so " btn_ok " is saved as "BTN_OK".
        /// </summary>
        void ResourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            var resource = sender as StringResource;
            if (resource == null)
            {
                return;
            }
            // A row without an Id, such as a freshly added one, is not saved until an Id is
            // entered. Setting the Id then saves the default value under it.
            if (string.IsNullOrEmpty(resource.Id))
            {
                return; // can't save without Id.
            }
            var resourceSvc = ServiceLocator.Instance.GetService<IResourceService>();
            switch (e.PropertyName)
            {
                case "Id":
                    // The default value is saved under the new key; the old key is left as it was
                    // here.
                    resourceSvc.SaveResource(DefaultCulture, resource.Id.Trim().ToUpperInvariant(), resource.DefaultValue);
                    break;
                case "DefaultValue":
                    resourceSvc.SaveResource(DefaultCulture, resource.Id.Trim().ToUpperInvariant(), resource.DefaultValue);
                    // When the selected culture is the default one, both columns show the same
                    // stored value, so the edit is copied to the other column. _loading stops that
                    // copy from triggering a second save.
                    if (DefaultCulture == CurrentCulture)
                    {
                        _loading = true;
                        resource.CurrentValue = resource.DefaultValue;
                        _loading = false;
                    }
                    break;
                case "CurrentValue":
                    resourceSvc.SaveResource(CurrentCulture, resource.Id.Trim().ToUpperInvariant(), resource.CurrentValue);
                    if (DefaultCulture == CurrentCulture)
                    {
                        _loading = true;
                        resource.DefaultValue = resource.CurrentValue;
                        _loading = false;
                    }
                    break;
            }
        }

        private void LoadResourcesForCulture(string culture)
        {
            // With no culture selected, the current values stay as they are.
            if (string.IsNullOrEmpty(culture))
            {
                return;
            }
            var resources = ServiceLocator.Instance.GetService<IResourceService>().GetResourcesForCulture(culture);

            // Set so that the assignments below refresh values without writing them back to the
            // service.
            _loading = true;
            try
            {
                foreach (var stringResource in _allStrings)
                {
                    // The keys are upper case, as in the constructor. A missing key gives null,
                    // which the untranslated filter counts as untranslated.
                    stringResource.CurrentValue = stringResource.Id != null && resources.ContainsKey(stringResource.Id.ToUpper()) ? resources[stringResource.Id.ToUpper()] : null;
                }
            }
            finally
            {
                // Reset in finally so that a throwing setter cannot leave later edits unsaved.
                _loading = false;
            }
        }

        // ClearSearchCommand
        DelegateCommand _clearSearchCommand;
        public DelegateCommand ClearSearchCommand
        {
            get
            {
                // Created on first use; the setter can replace it.
                return _clearSearchCommand ?? (_clearSearchCommand = new DelegateCommand(ClearSearchExecute, CanClearSearch));
            }
            set
            {
                _clearSearchCommand = value;
            }
        }
        bool CanClearSearch(object obj)
        {
            // Clearing is offered only when there is search text to clear.
            return !String.IsNullOrEmpty(SearchText);
        }
        void ClearSearchExecute(object obj)
        {
            // Setting SearchText to null refreshes the list only when it held text; the next line
            // refreshes it in every case.
            SearchText = null;
            SearchAndFilter();
        }
        // ExecuteSearchCommand
        DelegateCommand _executeSearchCommand;
        public DelegateCommand ExecuteSearchCommand
        {
            get
            {
                return _executeSearchCommand ?? (_executeSearchCommand = new DelegateCommand(ExecuteSearch, CanExecuteSearch));
            }
            set
            {
                _executeSearchCommand = value;
            }
        }
        bool CanExecuteSearch(object obj)
        {
            return !String.IsNullOrEmpty(SearchText);
        }
        void ExecuteSearch(object obj)
        {
            // Typing already filters through the SearchText setter; this reruns the same filter on
            // demand.
            SearchAndFilter();
        }

        /// <summary>
        /// Recomputes the visible rows from the full list and the current search and filter
        /// settings.
        /// </summary>
        public void SearchAndFilter()
        {
            IEnumerable<StringResource> strings = _allStrings.Select(r => r);

            if (!string.IsNullOrEmpty(SearchText))
            {
                // Matches a case-insensitive substring in the Id or either value; "ok" matches Id
                // "BTN_OK" or a value "Okay".
                strings = _allStrings.Where(r => (r.Id != null && r.Id.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0)
                            || (r.DefaultValue != null && r.DefaultValue.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0)
                            || (r.CurrentValue != null && r.CurrentValue.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // With the untranslated filter on, only rows whose CurrentValue is null or empty stay.
            // Assigning Strings moves the collection handler to the new instance.
            Strings = new ObservableCollection<StringResource>(strings.Where(r => !FilterUntranslatedOnly || string.IsNullOrEmpty(r.CurrentValue)));
        }
    }
}

/*
 * Turns a ListView into a grid whose columns sort when their header is clicked and filter through
 * a popup of distinct values. The Loaded handler hooks every Button click on the control, applies
 * the first default sort column and gives each column a header template from resources. A header
 * click chooses a direction, calls Sort to replace the default view's sort and moves the arrow
 * Label between headers. The ShowFilter command builds the popup's value list; a pick there stores
 * or removes an entry in currentFilters, and ApplyCurrentFilters rebuilds Items.Filter from those
 * entries. Sorting, the value list and filtering all key on the column's SortPropertyName.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace ALRATRA.WpfControls
{
    /// <summary>
    /// A GridView column with extra dependency properties that FilterableGridView reads when it
    /// sorts, builds the filter popup and picks header templates.
    /// </summary>
    public class FilterableGridViewColumn : GridViewColumn
    {
        /// <summary>
        /// Property path on the row item, dotted for nested objects (for example "Customer.City");
        /// it is used both as the sort key and as the filter key. With the default "" a header
        /// click on this column does nothing.
        /// </summary>
        public string SortPropertyName
        {
            get { return (string)GetValue(SortPropertyNameProperty); }
            set { SetValue(SortPropertyNameProperty, value); }
        }

        /// <summary>
        /// Consulted only when DisplayMemberBinding is not a Binding; only its Converter and
        /// StringFormat are read, so popup values and filter matches use the same text the cell
        /// shows. The filter code reads Converter from the result of casting to Binding, so a
        /// filterable column needs one of the two to be a Binding.
        /// </summary>
        public BindingBase FilterMemberBinding
        {
            get { return (BindingBase)GetValue(FilterMemberBindingProperty); }
            set { SetValue(FilterMemberBindingProperty, value); }
        }

        /// <summary>
        /// On Loaded the first column with this set to true is sorted ascending.
        /// </summary>
        public bool IsDefaultSortColumn
        {
            get { return (bool)GetValue(IsDefaultSortColumnProperty); }
            set { SetValue(IsDefaultSortColumnProperty, value); }
        }

        /// <summary>
        /// True (the default) gives the header FilterGridHeaderTemplate and 20 extra width; false
        /// gives SortableGridHeaderTemplate.
        /// </summary>
        public bool ColumnCanFilter
        {
            get { return (bool)GetValue(ColumnCanFilterPropery); }
            set { SetValue(ColumnCanFilterPropery, value); }
        }

        public static readonly DependencyProperty SortPropertyNameProperty =
         DependencyProperty.Register("SortPropertyName", typeof(string), typeof(FilterableGridViewColumn),
           new UIPropertyMetadata(""));

        public static readonly DependencyProperty FilterMemberBindingProperty =
         DependencyProperty.Register("FilterMemberBindingProperty", typeof(BindingBase), typeof(FilterableGridViewColumn),
           new UIPropertyMetadata(null));

        public static readonly DependencyProperty IsDefaultSortColumnProperty =
         DependencyProperty.Register("IsDefaultSortColumn", typeof(bool), typeof(FilterableGridViewColumn),
           new UIPropertyMetadata(false));

        public static readonly DependencyProperty ColumnCanFilterPropery =
         DependencyProperty.Register("ColumnCanFilter", typeof(bool), typeof(FilterableGridViewColumn), new UIPropertyMetadata(true));


        public FilterableGridViewColumn()
        {
        }
    }

    /// <summary>
    /// Interaction logic for FilterableGridView.xaml
    /// </summary>
    public partial class FilterableGridView : ListView
    {

        /// <summary>
        /// Applied to a column's filter button once a value is picked; when null the button keeps
        /// its style and only its ContentTemplate changes.
        /// </summary>
        public Style FilterButtonActiveStyle
        {
            get { return (Style)GetValue(FilterButtonActiveStyleProperty); }
            set { SetValue(FilterButtonActiveStyleProperty, value); }
        }

        /// <summary>
        /// Applied to every header's filter button in OnApplyTemplate and to a button whose filter
        /// is cleared; null skips both.
        /// </summary>
        public Style FilterButtonInactiveStyle
        {
            get { return (Style)GetValue(FilterButtonInactiveStyleProperty); }
            set { SetValue(FilterButtonInactiveStyleProperty, value); }
        }

        /// <summary>
        /// Shared by all columns: ShowFilterCommand clears and refills this one instance each time
        /// a popup opens, and it becomes that popup's DataContext.
        /// </summary>
        private ArrayList filterList;

        /// <summary>
        /// Keyed by property, so each column holds at most one filter and a new pick replaces the
        /// old one. The remove step is needed because Hashtable.Add throws on a key that already
        /// exists.
        /// </summary>
        private void AddFilter(string property, FilterItem value, Button button, GridViewColumn column)
        {
            if (currentFilters.ContainsKey(property))
            {
                currentFilters.Remove(property);
            }

            currentFilters.Add(property, new FilterStruct(property, button, value, column));
        }

        /// <summary>
        /// Scans the stored structs instead of calling ContainsKey; AddFilter always stores the
        /// property both as key and as the struct's field, so the result is the same.
        /// </summary>
        private bool IsPropertyFiltered(string property)
        {
            foreach (string key in currentFilters.Keys)
            {
                if (((FilterStruct)currentFilters[key]).property == property)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a property path to its FilterStruct. AddFilter writes it, the clear branch of
        /// SelectionChangedHandler removes from it, and ApplyCurrentFilters reads all its values.
        /// </summary>
        private Hashtable currentFilters = new Hashtable();

        /// <summary>
        /// Holds what clearing and filtering need later: the button to reset to its inactive look,
        /// the column whose binding supplies converter and StringFormat, and the picked FilterItem.
        /// </summary>
        private struct FilterStruct
        {
            public Button button;
            public FilterItem value;
            public string property;
            public GridViewColumn column;

            public FilterStruct(string property, Button button, FilterItem value, GridViewColumn column)
            {
                this.value = value;
                this.button = button;
                this.property = property;
                this.column = column;
            }
        }

        public static readonly DependencyProperty FilterButtonActiveStyleProperty =
         DependencyProperty.Register("FilterButtonActiveStyle", typeof(Style), typeof(FilterableGridView),
           new UIPropertyMetadata(null));

        public static readonly DependencyProperty FilterButtonInactiveStyleProperty =
         DependencyProperty.Register("FilterButtonInactiveStyle", typeof(Style), typeof(FilterableGridView),
           new UIPropertyMetadata(null));

        /// <summary>
        /// Raised by a button inside a column header template; the command binding added in the
        /// constructor routes it to ShowFilterCommand.
        /// </summary>
        public static readonly ICommand ShowFilter = new RoutedCommand();


        /// <summary>
        /// The column last sorted by click or on load; a click on a column with the same
        /// SortPropertyName flips the direction.
        /// </summary>
        private FilterableGridViewColumn lastSortedOnColumn = null;
        /// <summary>
        /// The header whose sortIndicator arrow must be hidden when another column is sorted or
        /// sorting is cleared.
        /// </summary>
        private GridViewColumnHeader lastSortedOnColumnHeader = null;
        /// <summary>
        /// Written by every Sort call, so the next click on the same column sorts the other way.
        /// </summary>
        private ListSortDirection lastDirection = ListSortDirection.Ascending;

        public FilterableGridView()
        {

            // The binding lets ShowFilter raised from buttons in the header templates route up to
            // this control and reach ShowFilterCommand.
            CommandBindings.Add(new CommandBinding(FilterableGridView.ShowFilter, ShowFilterCommand));
            InitializeComponent();

        }

        /// <summary>
        /// Resource key, not a template: on Loaded it is looked up with TryFindResource for the
        /// default sort column, and an empty value skips that lookup.
        /// </summary>
        public string ColumnHeaderSortedAscendingTemplate
        {
            get { return (string)GetValue(ColumnHeaderSortedAscendingTemplateProperty); }
            set { SetValue(ColumnHeaderSortedAscendingTemplateProperty, value); }
        }

        public string ColumnHeaderSortedDescendingTemplate
        {
            get { return (string)GetValue(ColumnHeaderSortedDescendingTemplateProperty); }
            set { SetValue(ColumnHeaderSortedDescendingTemplateProperty, value); }
        }

        public string ColumnHeaderNotSortedTemplate
        {
            get { return (string)GetValue(ColumnHeaderNotSortedTemplateProperty); }
            set { SetValue(ColumnHeaderNotSortedTemplateProperty, value); }
        }

        public static readonly DependencyProperty ColumnHeaderSortedAscendingTemplateProperty =
         DependencyProperty.Register("ColumnHeaderSortedAscendingTemplate", typeof(string), typeof(FilterableGridView),
           new UIPropertyMetadata(""));

        public static readonly DependencyProperty ColumnHeaderSortedDescendingTemplateProperty =
         DependencyProperty.Register("ColumnHeaderSortedDescendingTemplate", typeof(string), typeof(FilterableGridView),
           new UIPropertyMetadata(""));

        public static readonly DependencyProperty ColumnHeaderNotSortedTemplateProperty =
         DependencyProperty.Register("ColumnHeaderNotSortedTemplate", typeof(string), typeof(FilterableGridView), new UIPropertyMetadata(""));

        /// <summary>
        /// Registered for Button.ClickEvent on the whole control, so it sees every bubbling button
        /// click; the OriginalSource test keeps only header clicks. Padding is the filler header to
        /// the right of the last column and has no column. Example: last sort on "Name" ascending,
        /// click "Name" gives descending, again gives ascending; clicking "Date" then always starts
        /// ascending.
        /// </summary>
        private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
        {
            //Get clicked header button
            GridViewColumnHeader clickedHeader = e.OriginalSource as GridViewColumnHeader;

            if (clickedHeader != null && clickedHeader.Role != GridViewColumnHeaderRole.Padding)
            {
                //Get sortproperty of clicked column
                FilterableGridViewColumn column = clickedHeader.Column as FilterableGridViewColumn;
                if (column != null && !string.IsNullOrEmpty(column.SortPropertyName))
                {
                    ListSortDirection newDir;
                    // The match is case-insensitive on the property path, so two columns whose
                    // paths differ only in case count as the same column and toggle.
                    if (lastSortedOnColumn != null && !string.IsNullOrEmpty(lastSortedOnColumn.SortPropertyName) && string.Equals(column.SortPropertyName, lastSortedOnColumn.SortPropertyName, StringComparison.InvariantCultureIgnoreCase))
                    {

                        if (lastDirection == ListSortDirection.Ascending)
                        {
                            newDir = ListSortDirection.Descending;
                        }
                        else
                        {
                            newDir = ListSortDirection.Ascending;
                        }
                    }
                    else
                    {
                        newDir = ListSortDirection.Ascending;
                    }
                    {
                        Sort(column.SortPropertyName, newDir);
                        // The header template must contain a Label named sortIndicator; its style
                        // switches between the HeaderTemplateArrowUp, HeaderTemplateArrowDown and
                        // HeaderTemplateTransparent resources.
                        Label ctrl = (Label)(FilterableGridViewHelpers.SingleFindDownInTree(clickedHeader, new FilterableGridViewHelpers.FinderMatchName("sortIndicator")));
                        if (newDir == ListSortDirection.Ascending)
                        {
                            ctrl.Style = (System.Windows.Style)Resources["HeaderTemplateArrowUp"];
                        }
                        else
                        {
                            ctrl.Style = (System.Windows.Style)Resources["HeaderTemplateArrowDown"];
                        }

                        //Remove arrow from previously sorted column
                        if (lastSortedOnColumnHeader != null && lastSortedOnColumnHeader != clickedHeader)
                        {
                            ctrl = (Label)(FilterableGridViewHelpers.SingleFindDownInTree(lastSortedOnColumnHeader, new FilterableGridViewHelpers.FinderMatchName("sortIndicator")));
                            ctrl.Style = (System.Windows.Style)Resources["HeaderTemplateTransparent"];
                        }

                        // Recorded only after a sort, so clicks on columns without a
                        // SortPropertyName leave the toggle state alone.
                        lastSortedOnColumn = column;
                        lastSortedOnColumnHeader = clickedHeader;
                    }
                }
            }
        }

        /// <summary>
        /// Sorts by one key only: existing descriptions are cleared first. When ItemsSource is null
        /// there is no default view and nothing is sorted, but lastDirection is still updated.
        /// </summary>
        private void Sort(string sortBy, ListSortDirection direction)
        {
            lastDirection = direction;
            ICollectionView dataView = CollectionViewSource.GetDefaultView(this.ItemsSource);

            if (dataView != null)
            {
                dataView.SortDescriptions.Clear();

                SortDescription sd = new SortDescription(sortBy, direction);

                dataView.SortDescriptions.Add(sd);
                dataView.Refresh();
            }
        }

        /// <summary>
        /// Removes all sorting and hides the arrow on the last sorted header. lastSortedOnColumn
        /// and lastDirection are kept, so after an ascending sort on "Name" and a call here, the
        /// next click on "Name" sorts descending.
        /// </summary>
        public void ClearSorting()
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(this.ItemsSource);
            if (dataView != null)
            {
                dataView.SortDescriptions.Clear();
                dataView.Refresh();
            }

            //Remove arrow from previously sorted column
            if (lastSortedOnColumnHeader != null)
            {
                Label ctrl = (Label)(FilterableGridViewHelpers.SingleFindDownInTree(lastSortedOnColumnHeader, new FilterableGridViewHelpers.FinderMatchName("sortIndicator")));
                ctrl.Style = (System.Windows.Style)Resources["HeaderTemplateTransparent"];
            }
        }

        /// <summary>
        /// Applies the inactive style to all filter buttons when the template is applied
        /// </summary>
        public override void OnApplyTemplate()
        {
            // The base call first builds the template, so the header search below can find the
            // realised header elements.
            base.OnApplyTemplate();

            //Find all Filter buttons
            if (FilterButtonInactiveStyle != null)
            {
                // Finds the headers present in the visual tree at this point and gives each one's
                // first Button the inactive style.
                List<FrameworkElement> columnHeaders = FilterableGridViewHelpers.FindElementsOfType(this, typeof(GridViewColumnHeader));

                foreach (FrameworkElement columnHeader in columnHeaders)
                {
                    // The filter drop down button
                    Button filterButton = (Button)FilterableGridViewHelpers.FindElementOfType(columnHeader, typeof(Button));

                    if (filterButton != null)
                    {
                        filterButton.Style = FilterButtonInactiveStyle;
                    }
                }
            }
        }

        /// <summary>
        /// Builds and opens the filter popup of the header whose button raised ShowFilter. When
        /// that column already has a filter the list holds only the "[clear]" entry, so a filter
        /// must be cleared before another value can be picked. Otherwise each item's value is found
        /// by property path, passed through the column binding's converter and StringFormat, and
        /// collected once per distinct text, so the entries match the displayed cells.
        /// </summary>
        private void ShowFilterCommand(object sender, ExecutedRoutedEventArgs e)
        {
            //If the source is a button (should always be)
            Button tempButton = e.OriginalSource as Button;
            if (tempButton != null)
            {
                // The header for the column we are filtering on
                GridViewColumnHeader columnHeader = (GridViewColumnHeader)FilterableGridViewHelpers.FindElementOfTypeUp(tempButton, typeof(GridViewColumnHeader));

                // The popup must sit inside the same header template; without one the command does
                // nothing.
                Popup popup = (Popup)FilterableGridViewHelpers.FindElementOfType(columnHeader, typeof(Popup));

                if (popup != null)
                {
                    // The header's column is cast to FilterableGridViewColumn, so only such
                    // columns may carry a filter button.
                    FilterableGridViewColumn gdvc = (FilterableGridViewColumn)columnHeader.Column;

                    //Get Sort Property
                    string sortProperty = gdvc.SortPropertyName;

                    if (filterList == null)
                    {
                        filterList = new ArrayList();
                    }

                    filterList.Clear();

                    //if column is filtered, allow remove filter, else search the current items for properties
                    if (IsPropertyFiltered(sortProperty))
                    {
                        filterList.Add(new FilterItem("[clear]"));
                    }
                    else
                    {
                        bool emptyValuesExist = false;

                        // Items enumerates the control's view, which already applies Items.Filter,
                        // so the values offered are those left by the other active filters.
                        foreach (var item in Items)
                        {
                            object value = null;

                            //If this property is part of an object in the item, we use dot notation
                            if (sortProperty.Contains("."))
                            {
                                //Split the string on dots
                                string[] parts = sortProperty.Split(new char[] { '.' });

                                value = item;

                                //Cycle through the array of sub objects
                                foreach (string part in parts)
                                {
                                    if (value != null)
                                    {
                                        Type myType1 = value.GetType();
                                        PropertyDescriptor prop1 = TypeDescriptor.GetProperties(myType1)[part];
                                        value = prop1.GetValue(value);
                                    }
                                }
                            }
                            else
                            {
                                Type myType1 = item.GetType();
                                PropertyDescriptor prop1 = TypeDescriptor.GetProperties(myType1)[sortProperty];
                                value = prop1.GetValue(item);
                            }

                            // DisplayMemberBinding is tried first and FilterMemberBinding only
                            // when it is not a Binding; ApplyCurrentFilters makes the same choice,
                            // so list entries and filter comparisons agree.
                            Binding binding = columnHeader.Column.DisplayMemberBinding as Binding;
                            if (binding == null)
                            {
                                binding = ((FilterableGridViewColumn)columnHeader.Column).FilterMemberBinding as Binding;
                            }

                            // The converter gets null target type, parameter and culture; an
                            // exception or a null result keeps the raw value.
                            IValueConverter converter = binding.Converter;

                            object convertedValue = value;
                            if (converter != null)
                            {
                                try
                                {
                                    convertedValue = converter.Convert(value, null, null, null);
                                }
                                catch
                                {
                                }

                                if (convertedValue != null)
                                {
                                    value = convertedValue;
                                }
                            }

                            // Apply string format
                            string stringFormat = binding.StringFormat;
                            convertedValue = value;
                            if (!string.IsNullOrEmpty(stringFormat) && value != null)
                            {
                                try
                                {
                                    if (value is DateTimeOffset)
                                    {
                                        convertedValue = ((DateTimeOffset)value).ToString(stringFormat);
                                    }
                                    else if (value is DateTime)
                                    {
                                        convertedValue = ((DateTime)value).ToString(stringFormat);
                                    }
                                    else
                                    {
                                        convertedValue = string.Format(stringFormat, value);
                                    }
                                }
                                catch
                                {
                                }

                                if (convertedValue != null)
                                {
                                    value = convertedValue;
                                }
                            }

                            if (value != null)
                            {
                                FilterItem fi = new FilterItem(value as IComparable);
                                // FilterItem.Equals compares the wrapped objects by reference, so
                                // two boxed 5s are not equal; the loop below also compares their
                                // ToString text ("5" == "5") to keep a single entry.
                                if (!filterList.Contains(fi))
                                {
                                    bool contains = false;
                                    foreach (FilterItem fi2 in filterList)
                                    {
                                        if (fi2.Item.ToString() == fi.Item.ToString()) { contains = true; }
                                    }
                                    if (!contains)
                                    {
                                        filterList.Add(fi);
                                    }
                                }
                            }
                            else
                            {
                                emptyValuesExist = true;
                            }
                        }
                        // Sorted by FilterItem.CompareTo before the null entry is appended, so
                        // "[empty]" always ends the list.
                        filterList.Sort();

                        if (emptyValuesExist)
                        {
                            filterList.Add(new FilterItem(null));
                        }
                    }
                    // The same ArrayList instance is reused and raises no change events, so its
                    // default view is refreshed for the popup's bindings to see the new contents.
                    popup.DataContext = filterList;
                    CollectionViewSource.GetDefaultView(filterList).Refresh();
                    popup.IsOpen = true;

                    // The popup's child is cast to ListView; its selection reaches
                    // SelectionChangedHandler.
                    ListView popList = (ListView)popup.Child;
                    popList.SelectionChanged += SelectionChangedHandler;
                }
            }
        }

        /// <summary>
        /// With no filters the view's filter is removed. Otherwise the predicate rebuilds each
        /// filtered property's value exactly as ShowFilterCommand does (path, converter,
        /// StringFormat) and keeps an item only when every filter matches. Example: filters Status
        /// "Open" and City "Paris" reject an item whose values are Open and Lyon.
        /// </summary>
        private void ApplyCurrentFilters()
        {
            if (currentFilters.Count == 0)
            {
                Items.Filter = null;
            }
            else
                Items.Filter = delegate(object item)
                {
                    bool ok = true;
                    foreach (FilterStruct filterControl in currentFilters.Values)
                    {
                        object value = null;

                        //If this property is part of an object in the item, we use dot notation
                        if (filterControl.property.Contains("."))
                        {
                            // Same path walk as in ShowFilterCommand: a null part leaves the value
                            // null, which then matches only the "[empty]" entry.
                            string[] parts = filterControl.property.Split(new char[] { '.' });

                            value = item;
                            foreach (string part in parts)
                            {
                                if (value != null)
                                {
                                    Type myType1 = value.GetType();
                                    PropertyDescriptor prop1 = TypeDescriptor.GetProperties(myType1)[part];
                                    value = prop1.GetValue(value);
                                }
                            }
                        }
                        else
                        {
                            PropertyDescriptor prop1 = TypeDescriptor.GetProperties(item.GetType())[filterControl.property];
                            value = prop1.GetValue(item);
                        }

                        // Uses the column stored with the filter, not the clicked header, so every
                        // filter keeps its own converter and format.
                        Binding binding = filterControl.column.DisplayMemberBinding as Binding;
                        if (binding == null)
                        {
                            binding = ((FilterableGridViewColumn)filterControl.column).FilterMemberBinding as Binding;
                        }

                        IValueConverter converter = binding.Converter;

                        object convertedValue = value;

                        if (converter != null)
                        {

                            try
                            {
                                convertedValue = converter.Convert(value, null, null, null);
                            }
                            catch
                            {
                            }

                            if (convertedValue != null)
                            {
                                value = convertedValue;
                            }
                        }

                        // Apply string format
                        string stringFormat = binding.StringFormat;
                        convertedValue = value;
                        if (!string.IsNullOrEmpty(stringFormat) && value != null)
                        {
                            try
                            {
                                if (value is DateTimeOffset)
                                {
                                    convertedValue = ((DateTimeOffset)value).ToString(stringFormat);
                                }
                                else if (value is DateTime)
                                {
                                    convertedValue = ((DateTime)value).ToString(stringFormat);
                                }
                                else
                                {
                                    convertedValue = string.Format(stringFormat, value);
                                }
                            }
                            catch
                            {
                            }

                            if (convertedValue != null)
                            {
                                value = convertedValue;
                            }
                        }

                        if (value != null)
                        {
                            // Compared with the value's own Equals, so a formatted value matches
                            // by string content. A null Item is the "[empty]" choice and matches
                            // only items whose value is null.
                            if (!value.Equals(filterControl.value.Item)) ok = false;
                        }
                        else
                        {
                            if (filterControl.value.Item != null) ok = false;
                        }
                    }
                    return ok;
                };
        }

        /// <summary>
        /// One entry of the filter popup. Item is the value after conversion and formatting and is
        /// what filters compare against; ItemView is what the list shows, "[empty]" for a null
        /// value. The clear entry is built from the string "[clear]", so both its Item and ItemView
        /// hold that text.
        /// </summary>
        private class FilterItem : IComparable
        {

            private object item;
            private object itemView;

            private Type _itemType;

            public object Item
            {
                get
                {
                    return item;
                }
                set
                {
                    item = value;
                }
            }
            public object ItemView
            {
                get { return itemView; }
                set { itemView = value; }
            }

            public Type ItemType
            {
                get { return _itemType; }
                set { _itemType = value; }
            }

            public FilterItem(IComparable item)
            {
                this.item = this.itemView = item;

                if (item == null)
                {
                    itemView = "[empty]";
                }
            }

            /// <summary>
            /// Uses the wrapped object's hash, which fits Equals: equal references always give
            /// equal hashes, and null gives 0.
            /// </summary>
            public override int GetHashCode()
            {
                return (item != null ? item.GetHashCode() : 0);
            }

            /// <summary>
            /// Compares the wrapped objects with the object == operator, which for object-typed
            /// values means reference equality, so equal boxed numbers or equal strings in
            /// different instances do not count as equal.
            /// </summary>
            public override bool Equals(object obj)
            {

                FilterItem fi = obj as FilterItem;
                if (fi != null)
                {
                    if (fi.Item == this.Item)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Both null gives 0; both non-null defers to the wrapped value's IComparable; when
            /// only one side is null the result is -1 whichever side it is. The argument is cast to
            /// FilterItem.
            /// </summary>
            public int CompareTo(object obj)
            {
                FilterItem compareObject = (FilterItem)obj;

                if (this.Item == null && compareObject.Item == null)
                {
                    return 0;
                }
                else if (compareObject.item != null && this.Item != null)
                {
                    return ((IComparable)item).CompareTo(compareObject.item);
                }
                else
                {
                    return -1;
                }
            }
        }


        /// <summary>
        /// Handles a pick in a popup list. A null selection returns without changes. "[clear]"
        /// restores the stored button's inactive template and style and removes the column's
        /// filter; any other value marks the header's "filterButton" as active and stores the
        /// filter. Both paths rebuild the view filter and close the popup.
        /// </summary>
        private void SelectionChangedHandler(object sender, SelectionChangedEventArgs e)
        {
            ListView selector = (ListView)sender;

            FilterItem fi = (FilterItem)selector.SelectedItem;

            // The header for the column we are filtering on
            GridViewColumnHeader columnHeader = (GridViewColumnHeader)FilterableGridViewHelpers.FindElementOfTypeUp(selector, typeof(GridViewColumnHeader));

            // The column is found by walking up from the popup list to its header, so the list
            // must sit inside that header's visual tree.
            FilterableGridViewColumn col = (FilterableGridViewColumn)columnHeader.Column;

            //Get property
            string property = col.SortPropertyName;

            if (fi == null)
            {
                return;
            }

            // The clear entry is told apart by its display text, not by a flag.
            if (fi.ItemView.Equals("[clear]"))
            {
                if (currentFilters.ContainsKey(property))
                {
                    // The stored struct supplies the button, since the header found here may not
                    // be where the button was recorded.
                    FilterStruct fs = (FilterStruct)currentFilters[property];
                    fs.button.ContentTemplate = (DataTemplate)Resources["filterButtonInactiveTemplate"];
                    if (FilterButtonInactiveStyle != null)
                    {
                        fs.button.Style = FilterButtonInactiveStyle;
                    }
                    currentFilters.Remove(property);
                }
                ApplyCurrentFilters();
            }
            else
            {
                Button filterButton = (Button)FilterableGridViewHelpers.FindVisualElement(columnHeader, "filterButton");
                filterButton.ContentTemplate = (DataTemplate)Resources["filterButtonActiveTemplate"];

                if (FilterButtonActiveStyle != null)
                {
                    filterButton.Style = FilterButtonActiveStyle;
                }

                AddFilter(property, fi, filterButton, col);
                ApplyCurrentFilters();
            }

            Popup popup = (Popup)FilterableGridViewHelpers.FindElementOfTypeUp(selector, typeof(Popup));
            popup.IsOpen = false;
        }

        /// <summary>
        /// Loaded can fire more than once; removing the handler before adding it keeps one
        /// registration, so each header click sorts only once.
        /// </summary>
        private void ListView_Loaded_1(object sender, RoutedEventArgs e)
        {
            RemoveHandler(Button.ClickEvent, new RoutedEventHandler(GridViewColumnHeaderClickedHandler));
            AddHandler(Button.ClickEvent, new RoutedEventHandler(GridViewColumnHeaderClickedHandler));


            GridView gridView = View as GridView;
            if (gridView != null)
            {
                //Initial Sorting
                FilterableGridViewColumn columnToSortOn = null;
                // The loop stops at the first column marked IsDefaultSortColumn; the reset to null
                // keeps a later unmarked column from being chosen.
                foreach (GridViewColumn column in gridView.Columns)
                {
                    columnToSortOn = column as FilterableGridViewColumn;
                    if (columnToSortOn != null)
                    {
                        if (columnToSortOn.IsDefaultSortColumn)
                        {
                            break;
                        }
                        columnToSortOn = null;
                    }
                }
                if (columnToSortOn != null)
                {
                    // Recording the column makes the first click on it toggle to descending.
                    lastSortedOnColumn = columnToSortOn;
                    this.Sort(columnToSortOn.SortPropertyName, ListSortDirection.Ascending);

                    if (!string.IsNullOrEmpty(ColumnHeaderSortedAscendingTemplate))
                    {
                        columnToSortOn.HeaderTemplate = TryFindResource(ColumnHeaderSortedAscendingTemplate) as DataTemplate;
                    }
                    // Selects the first row of the newly sorted view.
                    this.SelectedIndex = 0;
                }
            }

            //Set HeaderTemplate to all columns
            gridView = View as GridView;
            if (gridView != null)
            {
                // Every column gets a header template from resources here, so the header layout
                // comes from this control's XAML resources.
                foreach (GridViewColumn gridViewColumn in gridView.Columns)
                {
                    FilterableGridViewColumn column = gridViewColumn as FilterableGridViewColumn;
                    if (column != null && column.ColumnCanFilter)
                    {
                        gridViewColumn.HeaderTemplate = (DataTemplate)Resources["FilterGridHeaderTemplate"];
                        // Adds room for the filter button; an Auto width is NaN, and NaN plus 20
                        // stays NaN, so such columns keep sizing to content.
                        gridViewColumn.Width = gridViewColumn.Width + 20; //account for filter button
                    }
                    else
                    {
                        gridViewColumn.HeaderTemplate = (DataTemplate)Resources["SortableGridHeaderTemplate"];
                    }
                }
            }
        }
    }
}

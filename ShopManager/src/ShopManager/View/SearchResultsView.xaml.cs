/*
 * Code-behind for a search result list that styles each result row, keeps selection in step with
 * the view models, and keeps a header aligned with the grid's horizontal scrolling. When a row
 * button loads, it climbs the element tree with TryFindParent to reach the enclosing search view's
 * model, tests that model's style rules against the row's fields and applies the first rule that
 * matches. The select-all handlers hold _selectAllInProgress for the length of their loops, so
 * Results_SelectionChanged ignores selection changes raised meanwhile.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ShopManager.ViewModel;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using static Telerik.Windows.Controls.ParentOfTypeExtensions;
using Style = System.Windows.Style;

namespace ShopManager.View
{
    public partial class SearchResultsView
    {
        /// <summary>
        /// True only while a select-all loop runs; Results_SelectionChanged returns early while it
        /// is set.
        /// </summary>
        private bool _selectAllInProgress = false;


        private void SearchResultRow_OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var searchView = TryFindParent<SearchView>(this);
                // The style rules sit on the enclosing SearchView's model, not on this view's
                // DataContext, which is why the row climbs the tree.
                if (!(searchView?.DataContext is SearchViewModel vm))
                    return;

                var button = sender as Button;
                var search = button?.DataContext as QueryResultViewModel;

                if (search == null)
                    return;

                if (vm.Styles == null || !vm.Styles.Any())
                    return;

                // Enabled rules are tried in ascending Order, and the loop breaks at the first
                // match, so the lowest Order wins when several rules match.
                foreach (var s in vm.Styles.OrderBy(s => s.Order).Where(s => s.Enabled))
                {
                    var first = s.Conditions.FirstOrDefault();
                    // An And first condition seeds true and anything else seeds false, so the
                    // first condition's own result becomes the seed. Conditions then fold left to
                    // right with no precedence: for [And A, Or B] with A false and B true, the
                    // seed true becomes false, then false || true gives true. Once the result is
                    // false, && skips evaluating later And conditions.
                    var match = first != null && first.JoinType == JoinType.And;
                    foreach (var c in s.Conditions)
                    {
                        switch (c.JoinType)
                        {
                            case JoinType.And:
                                match = match && c.Evaluate(search.Fields.AsQueryable());
                                break;
                            case JoinType.Or:
                                match = match || c.Evaluate(search.Fields.AsQueryable());
                                break;
                        }
                    }

                    if (!match)
                        continue;

                    // The new style is based on the button's current style, so its other setters
                    // are kept. Font size, family, weight and style are added only when the rule
                    // supplies them.
                    var s2 = new Style(typeof(Button), button.Style);
                    s2.Setters.Add(new Setter(ForegroundProperty, new SolidColorBrush(s.Foreground)));
                    s2.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(s.Background) { Opacity = s.Opacity }));
                    if (s.FontSize > 0)
                        s2.Setters.Add(new Setter(FontSizeProperty, s.FontSize));

                    if (!string.IsNullOrEmpty(s.FontFamilyType))
                        s2.Setters.Add(new Setter(FontFamilyProperty, new FontFamily(s.FontFamilyType)));

                    if (!string.IsNullOrEmpty(s.FontWeightType))
                        s2.Setters.Add(new Setter(FontWeightProperty, new FontWeightConverter().ConvertFrom(s.FontWeightType)));

                    if (!string.IsNullOrEmpty(s.FontStyleType))
                        s2.Setters.Add(new Setter(FontStyleProperty, new FontStyleConverter().ConvertFrom(s.FontStyleType)));

                    button.Style = s2;
                    break;
                }

                // After the rows load, the list is scrolled to the first selected result so it is
                // visible.
                if (vm.ItemSelected && vm.SearchResultsViewModel.SelectedResults.Any())
                {
                    var listBox = TryFindParent<ListBox>(sender as DependencyObject);

                    listBox?.ScrollIntoView(vm.SearchResultsViewModel.SelectedResults.First());
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Recurses upward through GetParentObject until a parent of type T is found, and returns
        /// null at the root.
        /// </summary>
        public static T TryFindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parentObject = GetParentObject(child);

            if (parentObject == null)
                return null;

            //check if the parent matches the type we're looking for
            if (parentObject is T parent)
                return parent;

            return TryFindParent<T>(parentObject);
        }

        /// <summary>
        /// Content elements use their content parent, then a FrameworkContentElement's logical
        /// parent, and never reach VisualTreeHelper, which accepts only visuals. Framework elements
        /// use their logical Parent. Otherwise, or when that is null, the visual parent is used,
        /// which lets the walk cross template boundaries.
        /// </summary>
        public static DependencyObject GetParentObject(DependencyObject child)
        {
            if (child == null)
                return null;

            if (child is ContentElement contentElement)
            {
                var parent = ContentOperations.GetParent(contentElement);

                if (parent != null)
                    return parent;

                return !(contentElement is FrameworkContentElement fce) ? null : fce.Parent;
            }

            if (child is FrameworkElement element)
            {
                var parent = element.Parent;
                if (parent != null)
                    return parent;
            }

            return VisualTreeHelper.GetParent(child);

        }



        public SearchResultsView()
        {
            InitializeComponent();
        }

        private void SelectAllUnchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The flag is set before the type check, so the finally clears it even on the
                // early return.
                _selectAllInProgress = true;
                if (!(DataContext is SearchResultsViewModel searchResults))
                    return;
                foreach (var result in searchResults.Results)
                {
                    result.IsSelected = false;
                }
            }
            finally
            {
                _selectAllInProgress = false;
            }
        }

        private void SelectAllChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                _selectAllInProgress = true;
                if (!(DataContext is SearchResultsViewModel searchResults))
                    return;
                foreach (var result in searchResults.Results)
                {
                    result.IsSelected = true;
                }
            }
            finally
            {
                _selectAllInProgress = false;
            }
        }

        private void Results_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (_selectAllInProgress)
                return;


            // Only the first added item is considered; its SelectedCommand runs only if the item
            // is not already selected and the command can execute.
            if (!(e.AddedItems.Cast<QueryResultViewModel>().FirstOrDefault() is QueryResultViewModel result))
                return;

            if (!result.IsSelected)
            {
                if (result.SelectedCommand.CanExecute(null))
                    result.SelectedCommand.Execute(null);
            }

            if (sender is ListBox listBox)
            {
                if (listBox.SelectedItem != null)
                {
                    // The scroll is queued on the dispatcher so it runs after layout, and the
                    // selection is checked again because it may have been cleared by then.
                    listBox.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        listBox.UpdateLayout();
                        if (listBox.SelectedItem != null)
                        {
                            listBox.ScrollIntoView(listBox.Items[listBox.SelectedIndex]);
                        }
                    }));
                }
            }
        }

        private void DataGrid_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Changes that are only vertical leave the header alone.
            if (e.HorizontalChange == 0)
                return;

            // The grid's first ScrollViewer, found by a depth-first search of its template,
            // supplies the offset copied to the header.
            var sv = GetDescendantByType(DataGrid, typeof(ScrollViewer));


            HeaderScrollViewer.ScrollToHorizontalOffset(((ScrollViewer)sv).HorizontalOffset);
        }

        /// <summary>
        /// Depth-first search matching the exact runtime type, not subclasses. ApplyTemplate runs
        /// first so that template-generated children exist before they are counted.
        /// </summary>
        public Visual GetDescendantByType(Visual element, Type type)
        {
            if (element == null) return null;
            if (element.GetType() == type) return element;
            Visual foundElement = null;
            if (element is FrameworkElement)
                (element as FrameworkElement).ApplyTemplate();

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType(visual, type);
                if (foundElement != null)
                    break;
            }

            return foundElement;
        }

        private void DataGrid_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The popup is closed first and reopened only on a right-button release.
            StyleColorsPopUp.IsOpen = false;
            if (e.ChangedButton == System.Windows.Input.MouseButton.Right)
            {
                StyleColorsPopUp.IsOpen = true;
            }
        }
        private void GridSplitter_DoubleClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var gridSplitter = sender as GridSplitter;
            if (gridSplitter == null)
                return;

            try
            {
                // Double-clicking the splitter sets the parent grid's first column to Auto, sizing
                // it to its content; the catch ignores a missing grid or column.
                var parentGrid = gridSplitter.ParentOfType<Grid>();
                parentGrid.ColumnDefinitions[0].Width = GridLength.Auto;
            }
            catch
            {
            }
        }
    }
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RowDefinition = System.Windows.Controls.RowDefinition;

namespace ShopManager.View
{
    /// <summary>
    /// GridHelper provides some functionalities for grid layout.
    /// </summary>
    public class GridHelper
    {
        /// <summary>
        /// Default -1 means "not set"; any negative count is ignored by RowCountChanged, so
        /// existing row definitions stay untouched.
        /// </summary>
        public static readonly DependencyProperty RowCountProperty =
            DependencyProperty.RegisterAttached(
                "RowCount",
                typeof(int),
                typeof(GridHelper),
                new PropertyMetadata(-1, RowCountChanged));

        public static readonly DependencyProperty ColumnCountProperty =
            DependencyProperty.RegisterAttached(
                "ColumnCount",
                typeof(int),
                typeof(GridHelper),
                new PropertyMetadata(-1, ColumnCountChanged));

        /// <summary>
        /// Default 0.0 gives rows no minimum height until RowMinHeight is set.
        /// </summary>
        public static readonly DependencyProperty RowMinHeightProperty =
            DependencyProperty.RegisterAttached(
                "RowMinHeight",
                typeof(double),
                typeof(GridHelper),
                new PropertyMetadata(0.0, RowMinHeightChanged));

        public static readonly DependencyProperty ColumnMinWidthProperty =
            DependencyProperty.RegisterAttached(
                "ColumnMinWidth",
                typeof(double),
                typeof(GridHelper),
                new PropertyMetadata(0.0, ColumnMinWidthChanged));

        /// <summary>
        /// row count for grid
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static int GetRowCount(DependencyObject obj)
        {
            return (int)obj.GetValue(RowCountProperty);
        }

        /// <summary>
        /// row count for grid
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetRowCount(DependencyObject obj, int value)
        {
            obj.SetValue(RowCountProperty, value);
        }

        /// <summary>
        /// Response when RowCountProperty changed.
        /// It will generate RowDefinitions for Grid automatically.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="e"></param>
        public static void RowCountChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Attaching to anything other than a Grid does nothing. A count of 0 is accepted and
            // clears every row.
            if (!(obj is System.Windows.Controls.Grid) || (int)e.NewValue < 0) return;
            System.Windows.Controls.Grid grid = (System.Windows.Controls.Grid)obj;
            // Clearing first makes the count absolute: going from 5 to 3 leaves exactly 3 rows,
            // not 8.
            grid.RowDefinitions.Clear();
            for (int index = 0; index < (int)e.NewValue; index++)
            {
                // All rows are equal star rows, so 4 rows in a 200-high grid get 50 each unless
                // MinHeight forces more.
                grid.RowDefinitions.Add(new RowDefinition
                                            {
                                                Height = new GridLength(1, GridUnitType.Star),
                                                MinHeight = (double)obj.GetValue(RowMinHeightProperty)
                                            });
            }
        }

        /// <summary>
        /// column count
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static int GetColumnCount(DependencyObject obj)
        {
            return (int)obj.GetValue(ColumnCountProperty);
        }

        /// <summary>
        /// column count
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="value"></param>
        public static void SetColumnCount(DependencyObject obj, int value)
        {
            obj.SetValue(ColumnCountProperty, value);
        }

        /// <summary>
        /// Response when ColumnCountProperty changed.
        /// It will generate ColumnDefinitions for grid automatically
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="e"></param>
        public static void ColumnCountChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Same guard as rows: non-Grid targets and negative counts are ignored, while 0
            // removes all columns.
            if (!(obj is System.Windows.Controls.Grid) || (int)e.NewValue < 0) return;

            System.Windows.Controls.Grid grid = (System.Windows.Controls.Grid)obj;
            // Rebuilding from scratch drops any ColumnDefinitions declared by hand on the same
            // Grid.
            grid.ColumnDefinitions.Clear();
            for (int index = 0; index < (int)e.NewValue; index++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition
                                               {
                                                   Width = new GridLength(1, GridUnitType.Star),
                                                   MinWidth = (double)grid.GetValue(ColumnMinWidthProperty)
                                               });
            }
        }

        /// <summary>
        /// Set row min height
        /// </summary>
        /// <param name="element"></param>
        /// <param name="value"></param>
        public static void SetRowMinHeight(DependencyObject element, double value)
        {
            element.SetValue(RowMinHeightProperty, value);
        }

        /// <summary>
        /// Get row min height
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static double GetRowMinHeight(DependencyObject element)
        {
            return (double)element.GetValue(RowMinHeightProperty);
        }

        /// <summary>
        /// Response when RowMinHeightProperty changed
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="e"></param>
        public static void RowMinHeightChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Updates only the rows that already exist; later rows pick up the value when RowCount
            // rebuilds them.
            if (!(obj is System.Windows.Controls.Grid)) return;

            // Also overwrites MinHeight on any hand-declared rows, not just those generated by
            // RowCount.
            foreach (RowDefinition item in ((System.Windows.Controls.Grid)obj).RowDefinitions)
            {
                item.MinHeight = (double)e.NewValue;
            }
        }

        /// <summary>
        /// Set column min width
        /// </summary>
        /// <param name="element"></param>
        /// <param name="value"></param>
        public static void SetColumnMinWidth(DependencyObject element, double value)
        {
            element.SetValue(ColumnMinWidthProperty, value);
        }

        /// <summary>
        /// Get column min width
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static double GetColumnMinWidth(DependencyObject element)
        {
            return (double)element.GetValue(ColumnMinWidthProperty);
        }

        /// <summary>
        /// Response when ColumnMinWidthProperty changed
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="e"></param>
        public static void ColumnMinWidthChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Like rows, this applies to every current column, including ones not created by
            // ColumnCount.
            if (!(obj is System.Windows.Controls.Grid)) return;

            foreach (ColumnDefinition item in ((System.Windows.Controls.Grid)obj).ColumnDefinitions)
            {
                item.MinWidth = (double)e.NewValue;
            }
        }
    }
}

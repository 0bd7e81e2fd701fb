/*
 * Simple grid data holders: a widget's cell by column and row, a placeholder that marks whether
 * one cell is taken, and a label with a count for grouped data.
 */
namespace BRIRAVIK.Dashboard
{
    public class WidgetPosition
    {
        public int Row { get; set; }
        public int Column { get; set; }

        protected WidgetPosition()
        {
        }

        /// <summary>
        /// The column comes first, then the row.
        /// </summary>
        public WidgetPosition(int col, int row)
        {
            Row = row;
            Column = col;
        }
    }

    public class WidgetPlaceholder
    {
        public bool Occupied { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
    }

    public class GroupingDataPoint
    {
        public string Label { get; set; }
        public int Count { get; set; }
    }
}

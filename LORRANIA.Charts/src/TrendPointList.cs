using System.Collections.ObjectModel;

namespace LORRANIA.Charts
{
    /// <summary>
    /// The points that a <see cref="Wpf.TrendChart"/> shows.
    /// </summary>
    public class TrendPointList : ObservableCollection<ChartPoint>
    {
    }
}

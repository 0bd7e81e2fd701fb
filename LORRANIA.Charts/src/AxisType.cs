namespace LORRANIA.Charts
{
    /// <summary>
    /// Index of <see cref="Telerik.Windows.Controls.ChartView.PlotArea"/> axises.
    /// </summary>
    public enum AxisType : int
    {
        /// <summary>
        /// Force axis type
        /// </summary>
        Force = 0,

        /// <summary>
        /// Distance axis type
        /// </summary>
        Distance = 1,

        /// <summary>
        /// Time axis type
        /// </summary>
        Time = 2
    }
}

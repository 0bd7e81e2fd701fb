using System.Windows;

namespace LORRANIA.Charts
{
    /// <summary>
    /// Graph dash ration
    /// </summary>
    public enum DashStyle
    {
        /// <summary>
        /// Line equally spaced dots
        /// </summary>
        [DashStyleString("2,1")]
        Dash,

        /// <summary>
        /// Line with dashed dot
        /// </summary>
        [DashStyleString("2,1,1,1")]
        DashDot,

        /// <summary>
        /// Line with dash dot dot
        /// </summary>
        [DashStyleString("2,1,1,1,2,1")]
        DashDotDash,

        /// <summary>
        /// Line tightly spaced dotted
        /// </summary>
        [DashStyleString("1,1")]
        Dot,

        /// <summary>
        /// Line without gaps
        /// </summary>
        [DashStyleString("1,0")]
        Solid
    }
}

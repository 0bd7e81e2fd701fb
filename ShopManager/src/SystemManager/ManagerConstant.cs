/*
 * Declares two enums with explicit integer values, one for side-by-side layouts and one for output
 * statuses from Ready to Busy.
 */
namespace SystemManager
{
    public enum LayoutEnum
    {
        SideBySideInspection = 0,
        SideBySideBearingPress = 1
    }

    /// <summary>
    /// Output status
    /// </summary>
    public enum OutputType
    {
        Ready = 0,

        Success = 1,

        Warning = 2,

        Error = 3,

        /// <summary>
        /// Busy.
        /// </summary>
        Busy = 4
    }
}

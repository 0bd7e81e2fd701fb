namespace BRIRAVIK.PressRecording
{
    /// <summary>
    /// The time stamp a template's outline points carry in a <see cref="LORRANIA.Charts.DataPointList"/>:
    /// an outline is drawn against distance and force only.
    /// </summary>
    public static class SegmentType
    {
        public const int Normal = 0;
    }
}

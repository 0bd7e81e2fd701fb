namespace LORRANIA.Charts
{
    /// <summary>
    /// One recorded point of a mount: distance, force and time. The chart series read the
    /// properties by name (the <see cref="AxisType"/> member names), so the names must stay.
    /// </summary>
    public class ChartPoint
    {
        /// <param name="distance">The distance</param>
        /// <param name="force">The force</param>
        /// <param name="time">The time in ms</param>
        public ChartPoint(float distance, float force, int time)
        {
            Distance = distance;
            Force = force;
            Time = time;
        }

        public float Distance { get; }

        public float Force { get; }

        public int Time { get; }
    }
}

namespace ALRATRA.Windows.Forms
{
    /// <summary>
    /// Way the characters of an OrientedTextGradientLabel run along an arc or a circle.
    /// </summary>
    public enum Direction
    {
        Clockwise,
        AntiClockwise
    }
}

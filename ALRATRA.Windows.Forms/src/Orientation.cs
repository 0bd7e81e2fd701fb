namespace ALRATRA.Windows.Forms
{
    /// <summary>
    /// How an OrientedTextGradientLabel lays out its text: along an arc, around a circle, or
    /// rotated by RotationAngle.
    /// </summary>
    public enum Orientation
    {
        Arc,
        Circle,
        Rotate
    }
}

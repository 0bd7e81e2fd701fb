namespace ALRATRA.Windows.Forms
{
    /// <summary>
    /// Meaning of the values of a RadioPanel's buttons, which picks the colour of the checked one.
    /// </summary>
    public enum RadioPanelValueType
    {
        PassFail,
        TrueFalse
    }
}

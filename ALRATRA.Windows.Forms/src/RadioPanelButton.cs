using System.Windows.Forms;

namespace ALRATRA.Windows.Forms
{
    /// <summary>
    /// Radio button of a RadioPanel; its Tag holds the integer value it stands for.
    /// </summary>
    public class RadioPanelButton : RadioButton
    {
        /// <summary>
        /// Set by the RadioPanel when this button has just been checked, so the click that checked
        /// it is not taken for a click that clears the selection.
        /// </summary>
        public bool InitialClick { get; set; }
    }
}

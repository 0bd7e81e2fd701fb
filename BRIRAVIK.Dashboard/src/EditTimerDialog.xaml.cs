using System.Windows;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Picks a timer widget's target date; its view model is an EditTimerViewModel.
    /// </summary>
    public partial class EditTimerDialog : Window
    {
        public EditTimerDialog()
        {
            InitializeComponent();
        }
    }
}

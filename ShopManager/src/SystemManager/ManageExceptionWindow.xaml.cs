using System.Windows;

namespace SystemManager
{
    /// <summary>
    /// The dialog of a ManageExceptionViewModel: it closes with the result the view model's
    /// CloseWindow gives (Save true, Cancel false).
    /// </summary>
    public partial class ManageExceptionWindow
    {
        public ManageExceptionWindow()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is ManageExceptionViewModel viewModel)
                viewModel.CloseWindow += (s, result) => DialogResult = result;
        }
    }
}

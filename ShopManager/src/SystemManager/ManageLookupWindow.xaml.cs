/*
 * Code-behind for a WPF window that closes when its ManageLookupViewModel raises CloseWindow,
 * using the event's boolean as the dialog result.
 */
using System.Windows;

namespace SystemManager
{
    public partial class ManageLookupWindow
    {
        public ManageLookupWindow()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Subscribes only when the new data context is that view model.
            if (!(DataContext is ManageLookupViewModel))
                return;

            (DataContext as ManageLookupViewModel).CloseWindow += Vm_closeWindow;
        }

        private void Vm_closeWindow(object sender, bool result)
        {
            try
            {
                if (!(DataContext is ManageLookupViewModel)) return;

                // This throws unless the window was shown with ShowDialog; the exception is
                // swallowed and finally still closes the window.
                DialogResult = result;
            }
            catch
            {
                // ignored
            }
            finally
            {
                Close();
            }
        }
    }
}

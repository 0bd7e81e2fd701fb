/*
 * Code-behind for a WPF dialog bound to TemplateGeneratorViewModel: when the view model raises
 * CloseWindow, the event's boolean becomes DialogResult and the dialog closes. Mouse-wheel events
 * from three named item controls are also turned into scrolling of their matching scroll viewers,
 * by one offset unit per event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Control = System.Windows.Controls.Control;

namespace SystemManager
{
    /// <summary>
    /// Interaction logic for TemplateGeneratorDialog.xaml
    /// </summary>
    public partial class TemplateGeneratorDialog
    {
        public TemplateGeneratorDialog()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(DataContext is TemplateGeneratorViewModel))
                return;

            (DataContext as TemplateGeneratorViewModel).CloseWindow += Vm_closeWindow;
        }

        private void Vm_closeWindow(object sender, bool result)
        {
            try
            {
                // An early return still runs the finally block, so the dialog closes without a
                // result.
                if (!(DataContext is TemplateGeneratorViewModel)) return;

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

        private void ItemsControl_OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is Control control)) return;

            ScrollViewer scrollView;
            // Maps the sender's name to its scroll viewer; any other name returns without
            // scrolling.
            switch (control.Name)
            {
                case "ComponentDetailsTreeView":
                    scrollView = ComponentDetailsScrollViewer;
                    break;
                case "InspectionElementsTreeView":
                    scrollView = InspectionElementsScrollViewer;
                    break;
                case "ComponentsItemsControl":
                    scrollView = ComponentsScrollViewer;
                    break;
                default:
                    return;
            }

            if(scrollView == null)
                return;

            // Only the sign of Delta matters: a Delta of 120 or 360 both subtract 1 from the
            // offset, and 0 moves nothing.
            if (e.Delta > 0)
                scrollView.ScrollToVerticalOffset(scrollView.VerticalOffset - 1);
            if (e.Delta < 0)
                scrollView.ScrollToVerticalOffset(scrollView.VerticalOffset + 1);
        }
    }
}

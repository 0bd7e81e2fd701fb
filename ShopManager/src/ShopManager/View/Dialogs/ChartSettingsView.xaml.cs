/*
 * Code-behind for a WPF user control that loads its XAML layout when constructed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for ChartSettingsView.xaml
    /// </summary>
    public partial class ChartSettingsView : UserControl
    {
        public ChartSettingsView()
        {
            // Any exception thrown while loading the markup is caught and ignored, so the
            // constructor does not throw from this call.
            try
            {
                InitializeComponent();
            }
            catch (Exception)
            {
            }
        }
    }
}

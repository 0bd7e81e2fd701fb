/*
 * Code-behind for a WPF window whose content comes from its XAML markup.
 */
using System.Windows;

namespace BRIRAVIK.Services
{
    /// <summary>
    ///   代表 ProgressPopup.xaml
    /// </summary>
    public partial class ProgressPopup : Window
    {
        #region Constructors

        public ProgressPopup()
        {
            // Builds the XAML-defined content; without this call the window opens empty.
            this.InitializeComponent();
        }
        #endregion //Constructors
    }
}

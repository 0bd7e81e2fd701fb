using System.Windows;

namespace ShopManager.View.Dialogs
{
    /// <summary>
    /// Interaction logic for ShopSettingsConfigurationView.xaml
    /// </summary>
    public partial class ShopSettingsConfigurationView : Window
    {
        /// <summary>
        /// Loads the window's XAML; this file adds no other code-behind.
        /// </summary>
        public ShopSettingsConfigurationView()
        {
            InitializeComponent();
        }
    }
}

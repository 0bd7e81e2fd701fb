using System.Windows;

namespace BRIRAVIK.Common.Oee
{
    /// <summary>
    /// Interaction logic for OeeDowntimePopup.xaml
    /// </summary>
    public partial class OeeDowntimePopup : Window
    {
        public OeeDowntimePopup()
        {
            InitializeComponent();
        }
    }
}

using System.Windows;
using System.Windows.Controls;

namespace SystemManager
{
	/// <summary>
	/// Interaction logic for ManageDashboardContainersView.xaml
	/// </summary>
	public partial class ManageDashboardContainersView : UserControl
	{
		/// <summary>
		/// Only loads the XAML tree; this class adds no behaviour of its own.
		/// </summary>
		public ManageDashboardContainersView()
		{
			this.InitializeComponent();
		}
	}
}

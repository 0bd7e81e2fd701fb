using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using ALRATRA;
using ALRATRA.WpfControls;
using ShopManager.ViewModel;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Common.External;
using BRIRAVIK.Common.HardwareManagement;
using System.Drawing.Printing;
using BRIRAVIK.Common.Services.Localization;

namespace ShopManager.View {
	public partial class ShipmentView : UserControl {
		/// <summary>
		/// This screen has no behaviour of its own; the view is only its empty grid.
		/// </summary>
		public ShipmentView() {
			this.InitializeComponent();
		}
	}
}

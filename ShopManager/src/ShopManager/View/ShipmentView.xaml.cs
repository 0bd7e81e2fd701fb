using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using ALRATRA;
using ALRATRA.WpfControls;
using ShopManager.ViewModel;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using System.Drawing.Printing;

namespace ShopManager.View {
	public partial class ShipmentView : UserControl {
		/// <summary>
		/// This screen has no behaviour of its own; the view binds the shipment and its commands.
		/// </summary>
		public ShipmentView() {
			this.InitializeComponent();
		}
	}
}

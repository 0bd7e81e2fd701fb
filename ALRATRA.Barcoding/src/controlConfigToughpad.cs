/*
 * Configuration panel with no fields or handlers; its constructor only runs the designer layout.
 */
using System.Windows.Forms;

namespace ALRATRA.Barcoding
{
	[System.ComponentModel.ToolboxItem(false)]
	public partial class controlConfigToughpad : UserControl
	{
		#region Constructors...
			public controlConfigToughpad()
			{
				InitializeComponent();
			}
		#endregion
	}
}

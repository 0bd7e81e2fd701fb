using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using BRIRAVIK.Common.ViewModels.Search;

namespace BRIRAVIK.Common.Views.Search
{
	/// <summary>
	/// Interaction logic for ResultDetailsView.xaml
	/// </summary>
	public partial class ResultDetailsView : UserControl
	{
		/// <summary>
		/// This code-behind only loads the XAML and adds no handlers of its own.
		/// </summary>
		public ResultDetailsView()
		{
			InitializeComponent();
		}

	} // End of class
} // End of namespace

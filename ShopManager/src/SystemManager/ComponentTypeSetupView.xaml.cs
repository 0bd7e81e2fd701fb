using System.Windows;
using System.Windows.Controls;

namespace SystemManager
{
  /// <summary>
  /// Interaction logic for ComponentTypeSetupView.xaml
  /// </summary>
  public partial class EditComponentTypeView : UserControl
  {
    public EditComponentTypeView()
    {
      // Must run first; it loads the XAML and assigns MainListBox and the other named fields.
      InitializeComponent();
    }
  }
}

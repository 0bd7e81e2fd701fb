using System.Windows;

namespace BRIRAVIK.Common.ExpressionEditor
{
    /// <summary>
    /// Interaction logic for ExpressionEditorDialog.xaml: the window of ExpressionEditorViewModel,
    /// whose Save and Cancel close it.
    /// </summary>
    public partial class ExpressionEditorDialog : Window
    {
        public ExpressionEditorDialog()
        {
            InitializeComponent();
        }
    }
}

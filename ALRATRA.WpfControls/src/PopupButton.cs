using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace ALRATRA.WpfControls
{
    /// <summary>
    /// A toggle button that shows PopupContent in a popup below it while IsOpen is true. A click
    /// outside the popup closes it; code inside the popup closes it by setting IsOpen to false.
    /// The popup is a logical child of the button, so its content inherits the button's
    /// DataContext and finds the button by walking up the tree.
    /// </summary>
    public class PopupButton : ToggleButton
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof(bool), typeof(PopupButton),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty PopupContentProperty =
            DependencyProperty.Register("PopupContent", typeof(object), typeof(PopupButton), new PropertyMetadata(null));

        private readonly Popup popup;

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public object PopupContent
        {
            get { return GetValue(PopupContentProperty); }
            set { SetValue(PopupContentProperty, value); }
        }

        public PopupButton()
        {
            var content = new ContentPresenter();
            content.SetBinding(ContentPresenter.ContentProperty, new Binding("PopupContent") { Source = this });

            popup = new Popup
            {
                Child = content,
                PlacementTarget = this,
                Placement = PlacementMode.Bottom,
                StaysOpen = false
            };
            popup.SetBinding(Popup.IsOpenProperty, new Binding("IsOpen") { Source = this, Mode = BindingMode.TwoWay });
            SetBinding(IsCheckedProperty, new Binding("IsOpen") { Source = this, Mode = BindingMode.TwoWay });
            AddLogicalChild(popup);
        }

        protected override IEnumerator LogicalChildren
        {
            get
            {
                var children = new List<object> { popup };
                IEnumerator baseChildren = base.LogicalChildren;
                while (baseChildren != null && baseChildren.MoveNext())
                {
                    children.Add(baseChildren.Current);
                }
                return children.GetEnumerator();
            }
        }
    }
}

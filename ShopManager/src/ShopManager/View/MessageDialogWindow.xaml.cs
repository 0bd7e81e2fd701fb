using System;
using System.Windows;
using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Windows.Input;

using System.Windows.Input;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ALRATRA;
using BRIRAVIK.Services;

namespace ShopManager.View
{
    /// <summary>
    /// Interaction logic for MessageDialogWindow.xaml
    /// </summary>
    public partial class MessageDialogWindow : Window
    {
        /// <summary>
        /// Builds its own view model when none is passed, which keeps the parameterless constructor
        /// usable from XAML.
        /// </summary>
        public MessageDialogWindow()
        {
            this.DataContext = new MessageDialogViewModel();
            InitializeComponent();
        }

        public MessageDialogWindow(MessageDialogViewModel vm)
        {
            // DataContext is set before InitializeComponent so bindings resolve against the given
            // model on first load.
            this.DataContext = vm;
            InitializeComponent();
        }

        void VM_Close(object sender, EventArgs e)
        {
            // A clicked button ends the modal window with true, so the dialog service returns its
            // text (closing the window otherwise gives null).
            DialogResult = true;
        }
 
        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left mouse button is down; this handler is wired to
            // any MouseDown on the border, so only a left press starts the drag.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// The window closes itself once the view model raises Close. Subscription waits until
        /// Loaded, so a Close raised earlier is not seen.
        /// </summary>
        private void NotificationWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            (DataContext as MessageDialogViewModel).Close+=VM_Close;
        }
    }
}

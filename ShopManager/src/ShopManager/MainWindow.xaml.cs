/*
 * Main window that takes its language from the current culture and responds to Messenger messages
 * that enable or disable it or switch the wait cursor. Once loaded it sends LoadedMessage, which
 * App handles by showing the logon dialog. On closing it sends ShutdownMessage.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using BRIRAVIK.Services;
using BRIRAVIK.Common.Messages;
using System.ComponentModel;

namespace ShopManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Set before InitializeComponent so elements created from XAML inherit this language.
            Language = XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
            InitializeComponent();

            Messenger.Register<ChangeMainWindowEnabledMessage>(ChangeEnabled);
        }

        public void ChangeEnabled(ChangeMainWindowEnabledMessage message)
        {
            if (!message.Enabled)
            {
                IsEnabled = false;
            }
            else
            {
                IsEnabled = true;
            }
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Registered before LoadedMessage is sent, so the logon flow it starts can already
            // request the wait cursor.
            Messenger.Register<ShowWaitCursorMessage>(ShowWaitCursor);
            Messenger.Send(new LoadedMessage());
        }

        private void ShowWaitCursor(ShowWaitCursorMessage obj)
        {
            // Invoke marshals to the UI thread, so the message may come from any thread; a null
            // override restores each element's own cursor.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Cursor cursor;

                if (obj.Value)
                {
                    cursor = Cursors.Wait;
                }
                else
                {
                    cursor = null;
                }

                Mouse.OverrideCursor = cursor;
                return cursor;
            });
        }

        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            Messenger.Send(new ShutdownMessage());
        }
        private void Chrome_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }

    public class ChangeMainWindowEnabledMessage
    {
        public bool Enabled { get; set; }
    }
}

using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace ALRATRA.WpfControls
{
    /// <summary>
    /// Interaction logic for DropDownButton.xaml
    /// </summary>
    public partial class DropDownButton : UserControl
    {
        DispatcherTimer timer;

        /// <summary>
        /// Depedency property to set the open state of the expander
        /// </summary>
        public static readonly DependencyProperty PopupIsOpenProperty = DependencyProperty.Register("PopupIsOpen", typeof(bool), typeof(DropDownButton), new PropertyMetadata(false));

        /// <summary>
        /// Dependency property to set the button collection. Set as observable collection to make it dynamics. Otherwise, generic collection need to have been set before bindings
        /// </summary>
        public static readonly DependencyProperty DropDownButtonsProperty = DependencyProperty.Register("DropDownButtons", typeof(ObservableCollection<Button>), typeof(DropDownButton), new PropertyMetadata(null));

        /// <summary>
        /// Dependency property to set the primary button displayed
        /// </summary>
        public static readonly DependencyProperty MainButtonProperty = DependencyProperty.Register("MainButton", typeof(Button), typeof(DropDownButton), new PropertyMetadata(null));

        /// <summary>
        /// Gets or sets if the popup is displayed
        /// </summary>
        public bool PopupIsOpen
        {
            get { return (bool)GetValue(PopupIsOpenProperty); }
            set { SetValue(PopupIsOpenProperty, value); }
        }

        /// <summary>
        /// Gets or sets the collection of buttons
        /// </summary>
        public ObservableCollection<Button> DropDownButtons
        {
            get { return (ObservableCollection<Button>)GetValue(DropDownButtonsProperty); }
            set { SetValue(DropDownButtonsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the main button which is selected by default
        /// </summary>
        public Button MainButton
        {
            get { return (Button)GetValue(MainButtonProperty); }
            set { SetValue(MainButtonProperty, value); }
        }

        /// <summary>
        /// Gets or sets if the popup is hovered
        /// </summary>
        public bool IsMouseOverPopup
        { get; set; }

        /// <summary>
        /// Gets or sets if the mouse is over the button / popup
        /// </summary>
        public bool IsMouseOverButton
        { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        public DropDownButton()
        {

            // Set before InitializeComponent so the popup ItemsControl binds to a live collection.
            // Buttons added later then show without rebinding.
            DropDownButtons = new ObservableCollection<Button>();

            InitializeComponent();
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += new EventHandler(TimerElapsed);
        }

        /// <summary>
        /// Fires 500 ms after the mouse leaves the control or the popup without coming back,
        /// closing the list. Stopping here makes each leave give a single close, not a repeat.
        /// </summary>
        private void TimerElapsed(object sender, EventArgs e)
        {
            IsMouseOverButton = false;
            PopupIsOpen = false;
            timer.Stop();
        }

        /// <summary>
        /// EventHandler for the expander button click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExpanderButton_Click(object sender, RoutedEventArgs e)
        {
            // The popup's IsOpen is bound two-way, so a close by the popup itself updates this
            // value as well.
            PopupIsOpen = !PopupIsOpen;
        }

        private void MyPopup_MouseEnter(object sender, MouseEventArgs e)
        {
            IsMouseOverButton = true;
            timer.Stop();
        }

        /// <summary>
        /// The popup is a separate window, so leaving the control for the popup fires the control's
        /// MouseLeave first. The popup's MouseEnter then stops the timer.
        /// </summary>
        private void MyPopup_MouseLeave(object sender, MouseEventArgs e)
        {
           
            timer.Start();
        }

        /// <summary>
        /// EventHandler on the main expander button losing the focus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_LostFocus_1(object sender, RoutedEventArgs e)
        {
            // The arrow loses focus when a popup button is clicked. Keeping the list open while
            // the mouse is over the control or popup lets that click reach its button. The flag is
            // only cleared by the timer, so a focus loss within 500 ms of leaving does not close
            // the list.
            if (!IsMouseOverButton)
                PopupIsOpen = false;
        }

        /// <summary>
        /// Set the event handlers on the buttons when the user control is loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DropDownButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached only once, at load, so buttons added to DropDownButtons later
            // do not close the list when clicked. A control that is loaded more than once attaches
            // them again.
            foreach (Button button in DropDownButtons)
            {
                button.Click += new RoutedEventHandler(Button_Click);
            }
            if (MainButton != null)
                MainButton.Click += new RoutedEventHandler(Button_Click);
        }

        /// <summary>
        /// On button click in the drop down, close the popup
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            PopupIsOpen = false;
        }

        /// <summary>
        /// Stopping the timer cancels a pending close when the mouse comes back within 500 ms.
        /// </summary>
        private void UserControl_MouseEnter_1(object sender, MouseEventArgs e)
        {
            IsMouseOverButton = true;
            timer.Stop();
        }

        private void UserControl_MouseLeave_1(object sender, MouseEventArgs e)
        {
            timer.Start();
        }
    }
}

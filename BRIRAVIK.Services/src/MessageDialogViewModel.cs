/*
 * Backs a message dialog with a caption, text, icon and button list, defaulting to an error
 * message with Ok and Cancel buttons. Assigning Buttons hooks each button's Click, so a click
 * stores that button's Text in Result and then raises Close for the view to shut the dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BRIRAVIK.Services
{
    public class MessageDialogViewModel : INotifyPropertyChanged
    {
        public EventHandler<EventArgs> Close;

        private string _result;
        private List<MessageDialogButton> _buttons;

        public string Caption { get; set; }
        public string Text { get; set; }
        public List<MessageDialogButton> Buttons
        {
            get { return _buttons; }
            set
            {
                // Lists compare by reference here, so assigning the same list instance again skips
                // re-hooking its buttons.
                if (Equals(value, _buttons)) return;
                _buttons = value;
                foreach (var button in Buttons)
                {
                    button.Click += button_ButtonClick;
                }
                // A null property name tells bindings that every property may have changed.
                OnPropertyChanged(null);
            }
        }

        public string Result
        {
            get { return _result; }
            set
            {
                if (value == _result) return;
                _result = value;
                OnPropertyChanged(null);
            }
        }

        public MessageDialogIcon Icon { get; set; }

        public MessageDialogViewModel()
        {
            Caption = "Error";
            Text = "An Error Has Occured.";

            Buttons = new List<MessageDialogButton>
            {
                 new MessageDialogButton("Ok"),
                 new MessageDialogButton("Cancel")
            };  

            Icon = MessageDialogIcon.Error;
        }

        void button_ButtonClick(object sender, EventArgs e)
        {
            MessageDialogButton button = sender as MessageDialogButton;
            // The clicked button's label, such as "Ok", becomes the dialog's result before Close
            // fires.
            Result = button.Text;
            OnClose();
        }
        
        void OnClose()
        {
            // Copying the delegate first keeps the null check and the call on the same subscriber
            // list.
            var handler = Close;
            if (handler != null) handler(this, new EventArgs());
        }



        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

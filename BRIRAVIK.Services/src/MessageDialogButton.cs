/*
 * A dialog button holding a caption and a default flag, with a lazily created command whose
 * execution raises Click for whatever handlers are subscribed at that moment.
 */
using System;
using BRIRAVIK.Common;

namespace BRIRAVIK.Services
{
    public class MessageDialogButton
    {
        public string Text { get; set; }

        public bool IsDefault { get; set; }

        private DelegateCommand _clickCommand;
        public DelegateCommand ClickCommand
        {
            get
            {
                // Built on first read and reused afterwards; its can-execute check always returns
                // true, so the command never disables the button.
                if (_clickCommand == null)
                    return _clickCommand = new DelegateCommand((param) => ClickExecute(), (param) => true);
                else
                    return _clickCommand;
            }
        }

        public event EventHandler<EventArgs> Click;

        public MessageDialogButton(string text)
        {
            Text = text;
        }

        private void ClickExecute()
        {
            OnClick();
        }

        public void OnClick()
        {
            // Copying the delegate first means a handler removed on another thread cannot null the
            // field between the check and the call.
            var handlerCopy = Click;
            if (handlerCopy != null)
            {
                handlerCopy.Invoke(this, new EventArgs());
            }
        }
    }
}

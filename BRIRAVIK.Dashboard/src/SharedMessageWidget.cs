using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using ALRATRA;
using BRIRAVIK.Common;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a message shared by every dashboard of the shop. The widget keeps the message's id;
    /// the text lives in the shop's shared widgets and is written there from the configuration,
    /// by users who may edit shared messages and counters.
    /// </summary>
    public class SharedMessageWidget : ViewWidget<SharedMessageWidgetView, SharedMessageWidgetConfigurationView>
    {
        /// <summary>
        /// Only this id is saved with the widget. The message object, the list and the commands are
        /// kept out of serialization.
        /// </summary>
        private int _sharedMessageId;
        private SharedMessage _sharedMessage;
        private List<SharedMessage> _sharedMessages;
        /// <summary>
        /// Defaults for a new widget. They also apply when a saved layout leaves the value out.
        /// </summary>
        private string _backgroundColor = "DarkGray";
        private double _fontSize = 24;
        private DelegateCommand _newSharedMessageCommand;
        private DelegateCommand _saveSharedMessageCommand;
        private DelegateCommand _deleteSharedMessageCommand;

        /// <summary>
        /// Parameterless constructor for the serializer.
        /// </summary>
        private SharedMessageWidget()
        {
        }

        /// <summary>
        /// Two cells wide and one high.
        /// </summary>
        public SharedMessageWidget(Dashboard dashboard) : base(dashboard, new WidgetSize(2, 1))
        {
        }

        public int SharedMessageId
        {
            get { return _sharedMessageId; }
            set
            {
                if (value == _sharedMessageId) return;
                _sharedMessageId = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The shown message; choosing one in the configuration makes it the widget's message.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public SharedMessage SharedMessage
        {
            get { return _sharedMessage; }
            set
            {
                if (Equals(value, _sharedMessage)) return;
                _sharedMessage = value;
                // Setting null keeps SharedMessageId, so a refresh can find the same message
                // again.
                if (value != null) SharedMessageId = value.Id;
                OnPropertyChanged();
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public List<SharedMessage> SharedMessages
        {
            // Loaded on first read for this machine's shop. Refresh replaces it.
            get { return _sharedMessages ?? (_sharedMessages = ServiceLocator.Instance.GetService<IDashboardService>().GetSharedMessages(MachineSettings.AARShopCode)); }
            private set
            {
                _sharedMessages = value;
                OnPropertyChanged();
            }
        }

        public string BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                if (value == _backgroundColor) return;
                _backgroundColor = value;
                OnPropertyChanged();
            }
        }

        public double FontSize
        {
            get { return _fontSize; }
            set
            {
                // Compares exact double values.
                if (Equals(value, _fontSize)) return;
                _fontSize = value;
                OnPropertyChanged();
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand NewSharedMessageCommand => _newSharedMessageCommand ?? (_newSharedMessageCommand = new DelegateCommand(NewSharedMessageExecute, CanEditSharedMessages));

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand SaveSharedMessageCommand => _saveSharedMessageCommand ?? (_saveSharedMessageCommand = new DelegateCommand(SaveSharedMessageExecute, CanEditSharedMessages));

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand DeleteSharedMessageCommand => _deleteSharedMessageCommand ?? (_deleteSharedMessageCommand = new DelegateCommand(DeleteSharedMessageExecute, CanEditSharedMessages));

        /// <summary>
        /// One permission gates creating, saving and deleting. It is checked again each time a
        /// command asks whether it can run.
        /// </summary>
        private bool CanEditSharedMessages(object obj)
        {
            return CurrentUser.HasPermission(Permission.EditSharedMessagesAndCounters);
        }

        private void NewSharedMessageExecute(object obj)
        {
            var message = new SharedMessage { AARShopCode = MachineSettings.AARShopCode, Description = "New message", Message = string.Empty };
            // A new message is saved at once, with empty text, before it joins the list and is
            // selected.
            ServiceLocator.Instance.GetService<IDashboardService>().SaveSharedMessage(message);
            // A new list instance, so bindings to SharedMessages see a changed value.
            SharedMessages = new List<SharedMessage>(SharedMessages) { message };
            SharedMessage = message;
        }

        private void SaveSharedMessageExecute(object obj)
        {
            if (SharedMessage == null) return;
            ServiceLocator.Instance.GetService<IDashboardService>().SaveSharedMessage(SharedMessage);
            // The selection is the same object, so its setter raises nothing. Raising the change
            // here makes bindings read the saved message again.
            OnPropertyChanged(nameof(SharedMessage));
        }

        private void DeleteSharedMessageExecute(object obj)
        {
            if (SharedMessage == null) return;
            ServiceLocator.Instance.GetService<IDashboardService>().DeleteSharedMessage(SharedMessage);
            // Compares by reference, so only the chosen instance leaves the list.
            SharedMessages = SharedMessages.Where(m => m != SharedMessage).ToList();
            SharedMessage = null;
        }

        /// <summary>
        /// Reads the message again, so a text changed on another dashboard shows here too.
        /// </summary>
        public override void Refresh()
        {
            // Fresh objects are read each time and matched by id, not by reference.
            SharedMessages = ServiceLocator.Instance.GetService<IDashboardService>().GetSharedMessages(MachineSettings.AARShopCode);
            // A message deleted elsewhere matches no id, so the selection becomes null.
            SharedMessage = SharedMessages.FirstOrDefault(m => m.Id == SharedMessageId);
        }
    }
}

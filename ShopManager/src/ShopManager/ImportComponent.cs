/*
 * Holds one component offered for import, along with its inspections, an Import flag and Status,
 * Message and Exception values. Each of the last four raises PropertyChanged only when its value
 * really changes, so bound views update for each change. Component and Inspections are plain
 * properties and raise no notification when reassigned.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ShopManager.Annotations;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager
{
    public class ImportComponent : INotifyPropertyChanged
    {
        private bool _import;
        private short _status;
        private string _message;
        private string _exception;

        public ComponentViewModel Component { get; set; }
        public System.Collections.Generic.List<ComponentInspectionViewModel> Inspections { get; set; }
        public bool Import
        {
            get => _import;
            set
            {
                // Setting the same value again raises no event; the same guard is used in the
                // Status, Message and Exception setters.
                if (value == _import)
                {
                    return;
                }
                _import = value;
                OnPropertyChanged();
            }
        }

        public short Status
        {
            get => _status;
            set
            {
                if (value == _status)
                {
                    return;
                }
                _status = value;
                OnPropertyChanged();
            }
        }

        public string Message
        {
            get => _message;
            set
            {
                if (value == _message)
                {
                    return;
                }
                _message = value;
                OnPropertyChanged();
            }
        }

        public string Exception
        {
            get => _exception;
            set
            {
                if (value == _exception)
                {
                    return;
                }
                _exception = value;
                OnPropertyChanged();
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

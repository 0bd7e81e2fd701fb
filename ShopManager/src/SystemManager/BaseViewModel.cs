using System.ComponentModel;
using System.Runtime.CompilerServices;
using ShopManager.Annotations;

namespace SystemManager
{
    /// <summary>
    /// Base of the System Manager's documents and tool panes: a title and change notification.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        private string _title;

        public virtual string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                {
                    return;
                }
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A tool pane of the System Manager: the workspace's ActiveTool, refreshed after a document
    /// it lists is saved.
    /// </summary>
    public interface IToolViewModel
    {
        string Title { get; }

        bool IsVisible { get; set; }

        void Refresh();
    }
}

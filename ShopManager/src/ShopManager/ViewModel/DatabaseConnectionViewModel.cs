using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using ShopManager.Annotations;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// A server the program connects to: the database's connection string and the address of the
    /// update service, under a name. ServerManager keeps them in the machine settings.
    /// </summary>
    public class DatabaseConnectionViewModel : INotifyPropertyChanged
    {
        private string _name;
        private string _connectionString;
        private string _lorrania6ServiceAddress;

        public string Name
        {
            get { return _name; }
            // Each setter raises PropertyChanged only when the value actually changes. Strings are
            // compared by value.
            set { if (value == _name) return; _name = value; OnPropertyChanged(); }
        }

        public string ConnectionString
        {
            get { return _connectionString; }
            set { if (value == _connectionString) return; _connectionString = value; OnPropertyChanged(); }
        }

        public string Lorrania6ServiceAddress
        {
            get { return _lorrania6ServiceAddress; }
            set { if (value == _lorrania6ServiceAddress) return; _lorrania6ServiceAddress = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Lists and combo boxes show the server by its Name.
        /// </summary>
        public override string ToString() => Name;

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A server's connection settings as exported to, and imported from, an XML file.
    /// </summary>
    public class ConnectionViewModel
    {
        public string Name { get; set; }

        public string ConnectionString { get; set; }

        public string Lorrania6ServiceAddress { get; set; }
    }

    /// <summary>
    /// Edits a copy of ServerManager's servers: the caller takes Servers over when the dialog
    /// returns true, and nothing changes when it is cancelled.
    /// </summary>
    public class ManageServersViewModel : INotifyPropertyChanged, ICloseable
    {
        private DatabaseConnectionViewModel _selectedServer;
        private DelegateCommand _addServerCommand;
        private DelegateCommand _removeServerCommand;
        private DelegateCommand _okCommand;
        private DelegateCommand _cancelCommand;

        public ManageServersViewModel()
        {
            // Each server is copied field by field into a new object. Edits, additions and
            // removals here leave ServerManager.Servers as it was until the caller takes Servers
            // over.
            Servers = new ObservableCollection<DatabaseConnectionViewModel>(ServerManager.Servers.Select(s => new DatabaseConnectionViewModel
            {
                Name = s.Name,
                ConnectionString = s.ConnectionString,
                Lorrania6ServiceAddress = s.Lorrania6ServiceAddress
            }));
        }

        public ObservableCollection<DatabaseConnectionViewModel> Servers { get; }

        public DatabaseConnectionViewModel SelectedServer
        {
            get { return _selectedServer; }
            set
            {
                if (Equals(value, _selectedServer)) return;
                _selectedServer = value;
                OnPropertyChanged();
                // Remove is enabled only while a server is selected, so its CanExecute is
                // re-queried whenever the selection changes.
                RemoveServerCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand AddServerCommand => _addServerCommand ?? (_addServerCommand = new DelegateCommand(o =>
        {
            var server = new DatabaseConnectionViewModel { Name = "New Server" };
            Servers.Add(server);
            // Each added server is selected at once so it can be edited. Every new one gets the
            // same name, and duplicate names are not checked.
            SelectedServer = server;
        }));

        public DelegateCommand RemoveServerCommand => _removeServerCommand ?? (_removeServerCommand = new DelegateCommand(
            o => Servers.Remove(SelectedServer),
            o => SelectedServer != null));

        /// <summary>
        /// Ok and Cancel only raise OnCloseDialog with true or false. Nothing is copied back here.
        /// </summary>
        public DelegateCommand OkCommand => _okCommand ?? (_okCommand = new DelegateCommand(o => OnCloseDialog?.Invoke(this, true)));

        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(o => OnCloseDialog?.Invoke(this, false)));

        public event EventHandler<bool?> OnCloseDialog;

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

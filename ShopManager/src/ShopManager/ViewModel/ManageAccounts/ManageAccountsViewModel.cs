using System.Collections.ObjectModel;
using System.Linq;
using SystemManager;
using BRIRAVIK.Common;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel.ManageAccounts {
    /// <summary>
    /// Tool pane that lists the shop's accounts, disabled ones too, and opens an account or one of
    /// its locations in its document (EditAccountViewModel, EditLocationViewModel).
    /// </summary>
    public class ManageAccountsViewModel : ToolViewModel {
        private readonly string _aarShopCode;
        private ObservableCollection<AccountViewModel> _accounts;
        private DelegateCommand _addAccountCommand, _editAccountCommand, _addLocationCommand, _editLocationCommand, _refreshCommand;

        public ManageAccountsViewModel(SystemManagerViewModel workspace, string aarShopCode) : base(workspace) {
            _aarShopCode = aarShopCode;
            Refresh();
        }

        /// <summary>
        /// A new account's document adds it here once it is saved.
        /// </summary>
        public ObservableCollection<AccountViewModel> Accounts {
            get { return _accounts; }
            set {
                _accounts = value;
                OnPropertyChanged("Accounts");
            }
        }

        public DelegateCommand AddAccountCommand => _addAccountCommand ?? (_addAccountCommand = new DelegateCommand(
            o => _workspace.Open(new EditAccountViewModel(Accounts, new AccountViewModel { AarShopCode = _aarShopCode, Enabled = true }, _workspace)), CanManage));

        /// <summary>
        /// The account passed.
        /// </summary>
        public DelegateCommand EditAccountCommand => _editAccountCommand ?? (_editAccountCommand = new DelegateCommand(
            o => { if (o is AccountViewModel account) _workspace.Open(new EditAccountViewModel(Accounts, account, _workspace)); }, CanManage));

        /// <summary>
        /// A new location of the account passed.
        /// </summary>
        public DelegateCommand AddLocationCommand => _addLocationCommand ?? (_addLocationCommand = new DelegateCommand(
            o => { if (o is AccountViewModel account) _workspace.Open(new EditLocationViewModel(account, null, _workspace)); }, CanManage));

        /// <summary>
        /// The location passed, with its account.
        /// </summary>
        public DelegateCommand EditLocationCommand => _editLocationCommand ?? (_editLocationCommand = new DelegateCommand(
            o => { if (o is AccountLocationViewModel location) _workspace.Open(new EditLocationViewModel(Accounts.First(a => a.Id == location.AccountId), location, _workspace)); },
            CanManage));

        public DelegateCommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new DelegateCommand(o => Refresh()));

        private static bool CanManage(object o) => CurrentUser.HasPermission(Permission.ManageAccounts);

        public override void Refresh() {
            Accounts = new ObservableCollection<AccountViewModel>(ServiceLocator.Instance.GetService<IAccountService>()
                .GetAccounts(_aarShopCode, null, true).OrderBy(a => a.Name));
        }
    }
}

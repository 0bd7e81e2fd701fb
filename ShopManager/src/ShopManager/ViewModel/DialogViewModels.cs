using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.ViewModels;
using ShopManager.Annotations;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// Base of the program's dialog view models: Ok closes the dialog with true, Cancel with false
    /// (the dialog service closes the window it showed for the view model).
    /// </summary>
    public abstract class DialogViewModelBase : INotifyPropertyChanged, ICloseable
    {
        private DelegateCommand _okCommand;
        private DelegateCommand _cancelCommand;

        public DelegateCommand OkCommand => _okCommand ?? (_okCommand = new DelegateCommand(o => { Save(); Close(true); }, CanOk));

        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(o => Close(false)));

        protected virtual bool CanOk(object parameter) => true;

        /// <summary>
        /// The dialog's work on Ok, before it closes; none by default.
        /// </summary>
        protected virtual void Save()
        {
        }

        protected void Close(bool? result)
        {
            OnCloseDialog?.Invoke(this, result);
        }

        public event EventHandler<bool?> OnCloseDialog;

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The outcome of a component's registration (ViewRegistrationDialog).
    /// </summary>
    public class RegistrationStatusViewModel : DialogViewModelBase
    {
        public RegistrationStatusViewModel(Guid componentId, string cid, RegistrationStatus status, DateTimeOffset? dateRegistered, string response)
        {
            ComponentId = componentId;
            Cid = cid;
            Status = status;
            DateRegistered = dateRegistered;
            Response = response;
        }

        public Guid ComponentId { get; }

        public string Cid { get; }

        public RegistrationStatus Status { get; }

        public DateTimeOffset? DateRegistered { get; }

        public string Response { get; }
    }

    /// <summary>
    /// Edits a component inspection (EditComponentInspectionDialog); Ok saves it, and the caller
    /// then sets the component's disposition by the status the user gave it.
    /// </summary>
    public class EditComponentInspectionViewModel : DialogViewModelBase
    {
        public EditComponentInspectionViewModel(ComponentInspectionViewModel inspection)
        {
            Inspection = inspection;
        }

        public ComponentInspectionViewModel Inspection { get; }

        protected override void Save() => ServiceLocator.Instance.GetService<IComponentService>().Save(Inspection);
    }

    /// <summary>
    /// Edits a new assembly inspection (EditAssemblyInspectionDialog); Ok saves it with its
    /// assembly, and the caller then sets the assembly's disposition by the status the user gave it.
    /// </summary>
    public class EditAssemblyInspectionViewModel : DialogViewModelBase
    {
        public EditAssemblyInspectionViewModel(AssemblyInspectionViewModel inspection, AssemblyViewModel assembly)
        {
            Inspection = inspection;
            Assembly = assembly;
        }

        public AssemblyInspectionViewModel Inspection { get; }

        public AssemblyViewModel Assembly { get; }

        protected override void Save() => ServiceLocator.Instance.GetService<IAssemblyService>().Save(Assembly, Inspection);
    }

    // The dialogs below are registered with their windows at start and, but for the saved queries
    // and the assembly builder, opened by nothing in the program's code: each is the plain dialog
    // its window shows.

    public class ManageUsersViewModel : DialogViewModelBase
    {
    }

    public class DocumentManagerViewModel : DialogViewModelBase
    {
    }

    public class AuditArchiveViewModel : DialogViewModelBase
    {
    }

    public class CopyMachineFromShopViewModel : DialogViewModelBase
    {
    }

    public class ComponentNotesViewModel : DialogViewModelBase
    {
    }

    public class DowntimeManagerViewModel : DialogViewModelBase
    {
    }

    public class ScrapReasonDialogViewModel : DialogViewModelBase
    {
    }

    public class EditMountDataViewModel : DialogViewModelBase
    {
    }

    public class AssociationHistoryViewModel : DialogViewModelBase
    {
    }

    public class ManageSearchServiceSettingsViewModel : DialogViewModelBase
    {
    }

    /// <summary>
    /// The saved queries of the query groups (ManageQueriesDialog): a query is added under a saved
    /// one, whose condition narrows it, and deleted at once; Ok saves the names and conditions.
    /// </summary>
    public class QueriesSetupViewModel : DialogViewModelBase
    {
        private DelegateCommand _addCommand;
        private DelegateCommand _deleteCommand;

        public List<PocoQueryGroup> Groups { get; } = ServiceLocator.Instance.GetService<IQueryService>().GetQueryGroups();

        public DelegateCommand AddCommand => _addCommand ?? (_addCommand = new DelegateCommand(o =>
        {
            if (!(o is PocoQuery parent) || parent.ID == null) return;
            var query = new PocoQuery { Parent = parent, Type = parent.Type, ComponentTypeName = parent.ComponentTypeName, ShortName = "New query", LongName = "New query", Value = "true" };
            ServiceLocator.Instance.GetService<IQueryService>().SaveQuery(query);
            parent.Children.Add(query);
        }));

        /// <summary>
        /// Deletes an added query (the groups' own queries come back on the next load); one with
        /// sub-queries is refused.
        /// </summary>
        public DelegateCommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new DelegateCommand(o =>
        {
            if (!(o is PocoQuery query) || query.Parent == null) return;
            try
            {
                ServiceLocator.Instance.GetService<IQueryService>().DeleteQuery(query);
                query.Parent.Children.Remove(query);
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message);
            }
        }));

        protected override void Save()
        {
            ServiceLocator.Instance.GetService<IQueryService>().UpdateQueries(Groups.SelectMany(g => g.Queries));
        }
    }

    public class MaterialsSetupViewModel : DialogViewModelBase
    {
    }

    public class SharedWidgetsSetupViewModel : DialogViewModelBase
    {
    }

    public class LicenseSetupViewModel : DialogViewModelBase
    {
    }
}

namespace ShopManager.ViewModel.Reports
{
    public class ReportsSetupViewModel : DialogViewModelBase
    {
    }

    public class EditReportsViewModel : DialogViewModelBase
    {
    }
}

namespace ShopManager.ViewModel.ShiftScheduler
{
    public class ShiftSchedulerSetupViewModel : DialogViewModelBase
    {
    }
}

namespace ShopManager.AssemblyBuilder.ViewModels
{
    /// <summary>
    /// The layout of an assembly configuration (AssemblyBuilderDialog): each position's rotation
    /// and default values, edited in place by its ComponentConfigurationViewModel; Ok saves the
    /// configuration.
    /// </summary>
    public class AssemblyBuilderSetupViewModel : ShopManager.ViewModel.DialogViewModelBase
    {
        public AssemblyBuilderSetupViewModel(BRIRAVIK.Services.ViewModels.AssemblyConfiguration configuration)
        {
            Configuration = configuration;
            Components = configuration.ComponentConfigurations.Select(c => new ComponentConfigurationViewModel(c.ComponentType)
            {
                Name = c.Name,
                Index = c.Index,
                LayoutSettings = c.LayoutSettings,
                DefaultValues = c.DefaultValues
            }).ToList();
        }

        public BRIRAVIK.Services.ViewModels.AssemblyConfiguration Configuration { get; }

        public List<ComponentConfigurationViewModel> Components { get; }

        protected override void Save()
        {
            ServiceLocator.Instance.GetService<IAssemblyConfigurationService>().Save(Configuration);
        }
    }
}

namespace ShopManager.System_Manager.Documents.Components_and_Elements.ViewModels
{
    public class TestBusinessRuleViewModel : ShopManager.ViewModel.DialogViewModelBase
    {
    }

    public class EditComponentRecallViewModel : ShopManager.ViewModel.DialogViewModelBase
    {
    }

    public class TestConditionViewModel : ShopManager.ViewModel.DialogViewModelBase
    {
    }

    public class SelectBusinessRulesViewModel : ShopManager.ViewModel.DialogViewModelBase
    {
    }

    public class ShowDownloadReportsViewModel : ShopManager.ViewModel.DialogViewModelBase
    {
    }

    public class ShowImportRecallsViewModel : ShopManager.ViewModel.DialogViewModelBase
    {
    }
}

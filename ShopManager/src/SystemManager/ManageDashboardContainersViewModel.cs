/*
 * Builds the list a dashboard management tool shows, and opens or deletes stored dashboards from
 * it. The list holds one group of "Shop Metrix" machines, then a "User Groups" entry and a "Users"
 * entry, each split into owners with a stored dashboard (Existing) and owners without one
 * (Available). The constructor and Refresh both fill ApplicationGroups by calling UpdateMachines
 * and then UpdateSMDashboards, so machine groups always come first. The edit command loads stored
 * dashboard XML or starts a new container, makes every dashboard editable and opens or reactivates
 * a setup document in the workspace. The remove command confirms, deletes the setting, closes the
 * matching document, reloads settings and rebuilds the list.
 */
using ALRATRA;
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Dashboard;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.ViewModels;

namespace SystemManager
{
    /// <summary>
    /// Manage Dashboards view model
    /// </summary>
    public class ManageDashboardContainersViewModel : ToolViewModel
    {
        /// <summary>
        /// Replaced only through the setter, which raises change notification; Refresh clears this
        /// same instance in place instead of assigning a new one.
        /// </summary>
        private ObservableCollection<PocoApplicationGroup> _applicationGroups;

        /// <summary>
        /// Gets or sets a collection of application and machine groups
        /// </summary>
        public ObservableCollection<PocoApplicationGroup> ApplicationGroups
        {
            get { return _applicationGroups; }
            set
            {
                // ObservableCollection does not override equality, so this is a reference check
                // and assigning the current instance again raises no notification.
                if (_applicationGroups != value)
                {
                    _applicationGroups = value;
                    OnPropertyChanged("ApplicationGroups");
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="workspace">Parent view model</param>
        public ManageDashboardContainersViewModel(SystemManagerViewModel workspace)
            : base(workspace)
        {
            // Must exist before the two update calls, because both append to it with Add rather
            // than assigning a new collection.
            ApplicationGroups = new ObservableCollection<PocoApplicationGroup>();
            // Order matters: the machine group is added first, then the "User Groups" and "Users"
            // entries.
            UpdateMachines();
            UpdateSMDashboards();
        }

        /// <summary>
        /// Updates ApplicationGroups with current machines
        /// </summary>
        public void UpdateMachines()
        {
            // Appends without clearing, so callers other than the constructor must clear
            // ApplicationGroups first, as Refresh does.
            IShopService shopService = ServiceLocator.Instance.GetService<IShopService>();
            List<PocoMachine> machines = new List<PocoMachine>();
            // Machines numbered 0 and any application type other than "Shop Metrix" are skipped.
            foreach (BRIRAVIK.Services.ViewModels.Machine machine in shopService.GetMachines().Where(m => m.MachineNumber != 0 && m.ApplicationType == "Shop Metrix"))
            {
                PocoMachine poco = new PocoMachine
                {
                    AarShopCode = machine.ShopCode,
                    MachineNumber = machine.MachineNumber,
                    MachineName = machine.MachineName,
                    ApplicationType = machine.ApplicationType
                };
                machines.Add(poco);
            }

            // Every kept machine has the type "Shop Metrix", so this yields one group, or none
            // when no machine matches.
            foreach (var item in machines.GroupBy(m => m.ApplicationType))
            {
                ApplicationGroups.Add(new PocoStationApplicationGroup
                {
                    Application = item.Key,
                    Machines = item.ToList()
                });
            }
        }

        /// <summary>
        /// Updates ApplicationGroups with current user group and user dashboards
        /// </summary>
        private void UpdateSMDashboards()
        {
            IUserService userService = ServiceLocator.Instance.GetService<IUserService>();
            List<string> groupsWithDashboards = ServiceLocator.Instance.GetService<IDashboardService>().GetGroupsWithDashboards();

            // Example: groups ["Ops", "QA"] with dashboards only for "QA" become ["Default",
            // "Ops", "QA"]; Existing is [Default, QA] and Available is [Ops].
            List<string> userGroups = userService.GetUserGroupNames().ToList();
            if (!userGroups.Contains("Default"))
            {
                userGroups.Insert(0, "Default");
            }

            var smUserGroups = new PocoShopManagerApplicationGroup { Type = "User Groups" };
            // Every group owner gets "Default" as its fallback dashboard name.
            smUserGroups.Existing = userGroups.Where(g => groupsWithDashboards.Contains(g) || g == "Default").Select(g => new PocoDashboardOwner { Name = g, DisplayName = g, DefaultDashboard = "Default" }).ToList();
            smUserGroups.Available = userGroups.Where(g => !groupsWithDashboards.Contains(g) && g != "Default").Select(g => new PocoDashboardOwner { Name = g, DisplayName = g, DefaultDashboard = "Default" }).ToList();
            ApplicationGroups.Add(smUserGroups);

            List<string> usersWithDashboards = ServiceLocator.Instance.GetService<IDashboardService>().GetUsersWithDashboards();
            // Users with a null or empty Name are dropped, and the rest are sorted by Name so both
            // lists below keep that order.
            List<UserViewModel> users = userService.GetUsers().Where(u => !string.IsNullOrEmpty(u.Name)).OrderBy(u => u.Name).ToList();

            var smUsers = new PocoShopManagerApplicationGroup { Type = "Users" };
            // DisplayName joins full name and login with a dash, e.g. FullName "Ann Lee" and Name
            // "alee" give "Ann Lee-alee". DefaultDashboard is the user's group only when that
            // group has a dashboard, otherwise "Default".
            smUsers.Existing = users.Where(u => usersWithDashboards.Contains(u.Name)).Select(u => new PocoDashboardOwner { Name = u.Name, DisplayName = string.IsNullOrEmpty(u.FullName) ? u.Name : u.FullName + "-" + u.Name, DefaultDashboard = groupsWithDashboards.Contains(u.GroupName) ? u.GroupName : "Default" }).ToList();
            smUsers.Available = users.Where(u => !usersWithDashboards.Contains(u.Name)).Select(u => new PocoDashboardOwner { Name = u.Name, DisplayName = string.IsNullOrEmpty(u.FullName) ? u.Name : u.FullName + "-" + u.Name, DefaultDashboard = groupsWithDashboards.Contains(u.GroupName) ? u.GroupName : "Default" }).ToList();

            ApplicationGroups.Add(smUsers);
        }

        #region Edit Dashboard Command

        private DelegateCommand _editDashboardCommand;

        /// <summary>
        /// Edit dashboard command
        /// </summary>
        public DelegateCommand EditDashboardCommand
        {
            // Created on first access and reused afterwards.
            get { return _editDashboardCommand ?? (_editDashboardCommand = new DelegateCommand(EditDashboardExecute, CanEditDashboard)); }
        }

        /// <summary>
        /// Determines if the current user has permission to edit dashboards
        /// </summary>
        /// <param name="obj">Passed parameter</param>
        /// <returns>True if the user has permission to edit dashboards, false otherwise</returns>
        private bool CanEditDashboard(object obj)
        {
            // The parameter is ignored; the remove command checks the same permission.
            return CurrentUser.HasPermission(Permission.EditDashboards);
        }

        /// <summary>
        /// Opens the dashboard of the passed machine or owner for editing
        /// </summary>
        /// <param name="obj">Passed parameter</param>
        private void EditDashboardExecute(object obj)
        {
            // Stays true only when a fresh container is created. Only the owner branch reads it,
            // to set HasChanged.
            var newDashboard = true;
            // The parameter may be a PocoMachine or a PocoDashboardOwner; each branch tests its
            // own cast, so any other type does nothing.
            var machine = obj as PocoMachine;
            if (machine != null)
            {
                //check for station specific dashboard first
                string dashboardFromDb = Settings.GetSetting(machine.AarShopCode, machine.MachineNumber, "Dashboard")?.Value;
                DashboardContainerViewModel dashboardContainer;

                // A missing setting (null through ?.) or a blank value both lead to a new
                // container.
                if (!string.IsNullOrWhiteSpace(dashboardFromDb))
                {
                    dashboardContainer = DashboardContainerViewModel.FromXML(dashboardFromDb);
                    newDashboard = false;
                }
                else
                {
                    dashboardContainer = new DashboardContainerViewModel(true);
                }

                // Both loaded and new dashboards are made editable before they are handed to the
                // setup view model.
                foreach (var dashboard in dashboardContainer.Dashboards)
                {
                    dashboard.Editable = true;
                }

                // The machine path passes null owner type and owner name. Unlike the owner path,
                // it does not set HasChanged or HasBeenSaved and does not subscribe to
                // DocumentClosed.
                DashboardContainerSetupViewModel editViewModel = new DashboardContainerSetupViewModel(dashboardContainer, machine.AarShopCode, null, null, machine, _workspace);

                // When a setup document with the same Title is already open, that one is activated
                // and the view model just built is discarded.
                var editModel = _workspace.Documents.OfType<DashboardContainerSetupViewModel>().FirstOrDefault(d => d.Title == editViewModel.Title);
                if (editModel != null)
                {
                    _workspace.ActiveDocument = editModel;
                }
                else
                {
                    _workspace.Documents.Add(editViewModel);
                    _workspace.ActiveDocument = editViewModel;
                }
            }

            var dashboardOwner = obj as PocoDashboardOwner;
            if (dashboardOwner != null)
            {
                try
                {
                    // The finally block turns the cursor off on every exit, including the early
                    // return after a cancelled prompt and any exception.
                    Messenger.Send(new ShowWaitCursorMessage(true));
                    string dashboardFromDB;
                    string ownerType;
                    DashboardContainerViewModel dashboardContainer;
                    // Finds the owner's entry by reference in either list. "Users" owners use the
                    // dashboard service's per-user setting; all others use the
                    // "DefaultDashboard/<name>" setting.
                    var group = ApplicationGroups.OfType<PocoShopManagerApplicationGroup>().FirstOrDefault(g => g.Existing.Contains(dashboardOwner) || g.Available.Contains(dashboardOwner));
                    if (group.Type == "Users")
                    {
                        UserViewModel user = ServiceLocator.Instance.GetService<IUserService>().GetUser(dashboardOwner.Name);

                        ownerType = "user";
                        dashboardFromDB = ServiceLocator.Instance.GetService<IDashboardService>().GetUserDashboardSetting(dashboardOwner.Name);
                        // With no stored user dashboard, the prompt names the user and the
                        // dashboard they fall back to. Any answer other than Ok (compared
                        // case-insensitively) returns before a document is opened.
                        if (string.IsNullOrWhiteSpace(dashboardFromDB))
                        {
                            string result = ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format(ResourceStrings.NoDashboardDefaultUserPrompt, user.FullName ?? user.Name, dashboardOwner.DefaultDashboard), ResourceStrings.CreateCustomDashboard, new string[] { ResourceStrings.Ok, ResourceStrings.Cancel });
                            if (!string.Equals(result, ResourceStrings.Ok, StringComparison.OrdinalIgnoreCase))
                            {
                                return;
                            }
                            dashboardContainer = new DashboardContainerViewModel(true);
                        }
                        else
                        {
                            dashboardContainer = DashboardContainerViewModel.FromXML(dashboardFromDB);
                            newDashboard = false;
                        }
                    }
                    else
                    {
                        ownerType = "group";
                        // For example, the group "QA" reads "DefaultDashboard/QA", and the
                        // "Default" group reads "DefaultDashboard/Default".
                        dashboardFromDB = Settings.GetString("DefaultDashboard/" + dashboardOwner.Name);
                        if (!string.IsNullOrWhiteSpace(dashboardFromDB))
                        {
                            dashboardContainer = DashboardContainerViewModel.FromXML(dashboardFromDB);
                            newDashboard = false;
                        }
                        else
                        {
                            dashboardContainer = new DashboardContainerViewModel(true);
                        }
                    }

                    foreach (var dashboard in dashboardContainer.Dashboards)
                    {
                        dashboard.Editable = true;
                    }

                    // Owner dashboards are edited under the current user's shop code rather than a
                    // machine's.
                    DashboardContainerSetupViewModel editViewModel = new DashboardContainerSetupViewModel(dashboardContainer, CurrentUser.AARShopCode, ownerType, dashboardOwner.Name, null, _workspace);
                    // A new container starts as changed. DocumentClosed moves an owner only when
                    // HasChanged is false at close.
                    editViewModel.HasChanged = newDashboard;
                    editViewModel.HasBeenSaved = false;

                    var existing = _workspace.Documents.OfType<DashboardContainerSetupViewModel>().FirstOrDefault(d => d.Title == editViewModel.Title);
                    if (existing != null)
                    {
                        _workspace.ActiveDocument = existing;
                    }
                    else
                    {
                        _workspace.Documents.Add(editViewModel);
                        // Subscribes only when a new document is inserted, so reactivating an open
                        // document never adds a second handler.
                        editViewModel.DocumentClosed += DocumentClosed;
                        _workspace.ActiveDocument = editViewModel;
                    }
                }
                finally
                {
                    Messenger.Send(new ShowWaitCursorMessage(false));
                }
            }
        }

        /// <summary>
        /// Runs when an owner setup document closes. If the document reports no pending changes,
        /// its owner moves from Available to Existing.
        /// </summary>
        private void DocumentClosed(object sender, bool result)
        {
            DashboardContainerSetupViewModel dash = sender as DashboardContainerSetupViewModel;
            if (dash != null && !dash.HasChanged)
            {
                // Matches by name rather than by reference, so the owner is still found after
                // Refresh has rebuilt ApplicationGroups with new instances while the document was
                // open. No match means nothing to move.
                var ownerGroup = ApplicationGroups.OfType<PocoShopManagerApplicationGroup>().FirstOrDefault(g => g.Available.Select(o => o.Name).Contains(dash.DashboardOwner) || g.Existing.Select(o => o.Name).Contains(dash.DashboardOwner));

                if (ownerGroup == null)
                {
                    return;
                }

                // An owner already in Existing is left alone.
                if (ownerGroup.Existing.FirstOrDefault(e => e.Name == dash.DashboardOwner) == null)
                {
                    PocoDashboardOwner found = ownerGroup.Available.FirstOrDefault(e => e.Name == dash.DashboardOwner);
                    ownerGroup.Existing.Add(found);
                    ownerGroup.Available.Remove(found);
                    // Existing and Available are plain Lists, which raise no change events, so
                    // bound WPF views show the move only after their default views are refreshed.
                    CollectionViewSource.GetDefaultView(ownerGroup.Existing).Refresh();
                    CollectionViewSource.GetDefaultView(ownerGroup.Available).Refresh();
                }
            }
        }
        #endregion

        #region Remove Dashboard Command

        private DelegateCommand _removeDashboardCommand;

        /// <summary>
        /// Remove dashboard command
        /// </summary>
        public DelegateCommand RemoveDashboardCommand
        {
            // Created on first access and reused afterwards.
            get { return _removeDashboardCommand ?? (_removeDashboardCommand = new DelegateCommand(RemoveDashboardCommandExecute, CanRemoveDashboard)); }
        }

        /// <summary>
        /// Determines if the current user has permission to remove dashboards
        /// </summary>
        /// <param name="obj">Passed parameter</param>
        /// <returns>True if the user has permission to remove dashboards, false otherwise</returns>
        private bool CanRemoveDashboard(object obj)
        {
            // Same permission as editing, and the parameter is likewise ignored.
            return CurrentUser.HasPermission(Permission.EditDashboards);
        }

        /// <summary>
        /// Removes the dashboard of the passed machine or owner
        /// </summary>
        /// <param name="obj">Passed parameter</param>
        private void RemoveDashboardCommandExecute(object obj)
        {
            // Any exception below is logged and shown in an error dialog; settings are then not
            // reloaded and the list is not refreshed.
            try
            {
                var machine = obj as PocoMachine;
                if (machine != null)
                {
                    // The machine prompt passes an empty second format argument, while the owner
                    // prompt passes the fallback DefaultDashboard.
                    string result = ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format(ResourceStrings.ConfirmDeleteDashboard, machine.MachineName, string.Empty), ResourceStrings.DeleteDashboardPrompt, new string[] { ResourceStrings.Ok, ResourceStrings.Cancel });
                    if (!string.Equals(result, ResourceStrings.Ok, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    // Deletes the same "Dashboard" setting, keyed by shop code and machine number,
                    // that the edit path reads.
                    Settings.Remove("Dashboard", machine.AarShopCode, machine.MachineNumber);

                    // Closes the open document whose Title equals the machine name.
                    _workspace.Documents.Remove(_workspace.Documents.FirstOrDefault(d => d.Title == machine.MachineName));
                }
                else
                {
                    var dashboardOwner = obj as PocoDashboardOwner;
                    if (dashboardOwner != null)
                    {
                        string result = ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format(ResourceStrings.ConfirmDeleteDashboard, dashboardOwner.Name, dashboardOwner.DefaultDashboard), ResourceStrings.DeleteDashboardPrompt, new string[] { ResourceStrings.Ok, ResourceStrings.Cancel });
                        if (!string.Equals(result, ResourceStrings.Ok, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        // "ALRATRA", and any owner found in the Existing list of the "Users" group, go
                        // through the user dashboard delete. Every other owner is treated as a
                        // group setting.
                        if (dashboardOwner.Name == "ALRATRA" || 
                            ApplicationGroups.OfType<PocoShopManagerApplicationGroup>().FirstOrDefault(g => g.Existing.Any(d => d.Name == dashboardOwner.Name))?.Type == "Users")
                        {
                            // For "ALRATRA" the user dashboard delete runs first, and then the
                            // group setting below is removed as well.
                            ServiceLocator.Instance.GetService<IDashboardService>().DeleteUserDashboard(dashboardOwner.Name);
                            if (dashboardOwner.Name == "ALRATRA") // this group doesn't have user dashboards so can't be removed that way
                            {
                                try
                                {
                                    // A failure here is logged and swallowed, so the document
                                    // close, the settings reload and Refresh still run.
                                    Settings.Remove("DefaultDashboard/" + dashboardOwner.Name, CurrentUser.AARShopCode);
                                }
                                catch (Exception e)
                                {
                                    Logger.LogError("Failed to remove vendor group dashboard.");
                                    Logger.LogException(e);
                                }
                            }
                        }
                        else
                        {
                            // Removes the group setting for the current user's shop code, the key
                            // the edit path reads as "DefaultDashboard/<name>".
                            Settings.Remove("DefaultDashboard/" + dashboardOwner.Name, CurrentUser.AARShopCode);
                        }

                        // Closes the open document whose Title equals the owner's name.
                        _workspace.Documents.Remove(_workspace.Documents.FirstOrDefault(d => d.Title == dashboardOwner.Name));
                    }
                }
                // Reloads settings for the current shop code and this machine's number before the
                // list is rebuilt from the services.
                Settings.Load(CurrentUser.AARShopCode, MachineSettings.MachineNumber, true);
                Refresh();
            }
            catch (Exception e)
            {
                // obj is formatted through its ToString, so the log shows whatever that returns
                // for the machine or owner.
                Logger.LogError($"Unable to remove dashboard for {obj}.");
                Logger.LogException(e);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.ErrorRemovingDashboard, ResourceStrings.Error, MessageDialogIcon.Error);
            }
        }
        #endregion

        #region Refresh Command

        private DelegateCommand _refreshCommand;

        /// <summary>
        /// Refresh command
        /// </summary>
        public DelegateCommand RefreshCommand
        {
            // No CanExecute delegate is given, so this command is always enabled.
            get { return _refreshCommand ?? (_refreshCommand = new DelegateCommand(RefreshCommandExecute)); }
        }
        /// <summary>
        /// Refreshes the machines and dashboards while showing the wait cursor
        /// </summary>
        /// <param name="obj">Passed parameter</param>
        private void RefreshCommandExecute(object obj)
        {
            RefreshShowingWaitCursor();
        }

        /// <summary>
        /// overrided refresh the machines and dashboards
        /// </summary>
        public override void Refresh()
        {
            // Clears in place so bound views keep the same collection, then refills it in the same
            // order as the constructor.
            ApplicationGroups.Clear();
            UpdateMachines();
            UpdateSMDashboards();
        }
        #endregion
    }
}

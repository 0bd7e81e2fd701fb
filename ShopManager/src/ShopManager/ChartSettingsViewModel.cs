/*
 * Loads, edits and saves the mounting chart settings of one component type, as XML, in one of two
 * stores. The flag passed to the constructor picks the store: the global Settings when true, the
 * user's Preferences when false. Refresh reads the stored XML into SelectedChartSettings and runs
 * at construction, after a save and on cancel. SaveCommand writes SelectedChartSettings back to
 * the chosen store, and CancelCommand throws edits away by reloading. The static ReadChartSettings
 * gives the lookup order used when the chart popup is opened.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ALRATRA.Logging;
using ShopManager.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using LORRANIA.Charts;
using Preferences = BRIRAVIK.Services.Preferences;
using Settings = BRIRAVIK.Services.Settings;

namespace ShopManager
{
    /// <summary>
    /// The view model for the mounting chart configurator.
    /// </summary>
    public class ChartSettingsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed for the object's lifetime; Refresh and SaveExecute both branch on it to choose the
        /// global Settings or the user's Preferences.
        /// </summary>
        private readonly bool _modifySystemSettings;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="modifySystemSettings">True if modifying the global settings</param>
        /// <param name="componentType">The component type</param>
        public ChartSettingsViewModel(bool modifySystemSettings, ComponentTypeViewModel componentType)
        {
            // Both fields must be set before Refresh, which reads them; a null component type
            // throws inside Refresh and ends in its error message box.
            _modifySystemSettings = modifySystemSettings;
            SelectedComponentType = componentType;
            Refresh();
        }

        private DelegateCommand _saveCommand;
        private DelegateCommand _cancelCommand;

        private ComponentTypeViewModel _selectedComponentType;

        public ComponentTypeViewModel SelectedComponentType
        {
            get => _selectedComponentType;
            set
            {
                // Assigning the same value again raises no PropertyChanged.
                if (Equals(value, _selectedComponentType))
                {
                    return;
                }
                _selectedComponentType = value;
                OnPropertyChanged();
            }
        }

        private MountingChartSettings _selectedChartSettings;

        public MountingChartSettings SelectedChartSettings
        {
            get => _selectedChartSettings;
            set
            {
                if (Equals(value, _selectedChartSettings))
                {
                    return;
                }
                _selectedChartSettings = value;
                OnPropertyChanged();
            }
        }

        private void Refresh()
        {
            try
            {
                // The returned values are not stored here, and a failing read still ends in the
                // catch below.
                Preferences.GetBool("ShowTemplate", false);
                Preferences.GetBool("ShowDataCursor", false);

                if (_modifySystemSettings)
                {
                    // In system mode only the global store is read: first the key for this type,
                    // then the generic key. User preferences are not consulted.
                    string xml = Settings.GetString("MountingChartConfigurator/" + SelectedComponentType.Name) ??
                                 Settings.GetString("MountingChartConfigurator");
                    // FromXml on bad XML throws; the catch then shows the error, and
                    // SelectedChartSettings keeps its previous value.
                    MountingChartSettings settings = xml == null ? new MountingChartSettings() : MountingChartSettings.FromXml(xml);
                    SelectedChartSettings = settings;
                }
                else
                {
                    // What the charts read (ReadChartSettings); if none exist, defaults are used.
                    string xml = ReadChartSettings(SelectedComponentType.Name);
                    MountingChartSettings settings = xml == null ? new MountingChartSettings() : MountingChartSettings.FromXml(xml);
                    SelectedChartSettings = settings;
                }
                // Makes bound controls query CanSaveCommand again; reading SaveCommand also
                // creates the command on first use.
                SaveCommand.RaiseCanExecuteChanged();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("An error has occurred: " + '\n' + e.Message, "Failed To Load Charts", new[] { "Ok" }, MessageDialogIcon.Error);
            }
        }

        /// <summary>
        /// The stored chart settings of a component type, as the charts read them: the first found
        /// of the user's setting for the type, the global one for the type, the user's generic
        /// setting and the global generic one; null when none is stored.
        /// </summary>
        public static string ReadChartSettings(string componentType)
        {
            // For type "X", the lookup is Preferences "MountingChartConfigurator/X", then Settings
            // "MountingChartConfigurator/X", then Preferences "MountingChartConfigurator", then
            // Settings "MountingChartConfigurator"; the first value that is not null wins.
            return Preferences.GetString("MountingChartConfigurator/" + componentType) ??
                   Settings.GetString("MountingChartConfigurator/" + componentType) ??
                   Preferences.GetString("MountingChartConfigurator") ??
                   Settings.GetString("MountingChartConfigurator");
        }

        /// <summary>
        ///     The save command.
        /// </summary>
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(SaveExecute, CanSaveCommand));

        private bool CanSaveCommand(object obj)
        {
            // The current user's StationSetup permission is checked again each time the command is
            // queried.
            return CurrentUser.HasPermission(BRIRAVIK.Security.Permission.StationSetup);
        }

        private void SaveExecute(object obj)
        {
            try
            {
                Messenger.Send(new ShowWaitCursorMessage(true));
                if (_modifySystemSettings)
                {
                    // Only the exact answer "No" stops the save; returning from here still runs
                    // the finally block, so the wait cursor is cleared.
                    string result = ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("You are about to modify the chart settings for all stations, reports, and users (unless individual settings exist).  Are you sure you want to continue?", "Confirm save changes", new[] { "Yes", "No" }, MessageDialogIcon.Question);
                    if (result == "No")
                    {
                        return;
                    }
                }
                if (_modifySystemSettings)
                {
                    // Only the key for this type is written; the generic key stays as it was.
                    Settings.SetAsGlobal("MountingChartConfigurator/" + SelectedComponentType.Name, SelectedChartSettings.ToXml());
                    Settings.Save();
                }
                else
                {
                    Preferences.Set("MountingChartConfigurator/" + SelectedComponentType.Name, SelectedChartSettings.ToXml());
                    Preferences.Save();
                }
                // Replaces SelectedChartSettings with an object parsed from the store just
                // written, so the view shows the values as saved.
                Refresh();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("An error has occurred: " + '\n' + e.Message, "Failed To Save Charts", new[] { "Ok" }, MessageDialogIcon.Error);
            }
            finally
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
        }

        /// <summary>
        ///     The cancel command.
        /// </summary>
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(CancelExecute));

        /// <summary>
        /// Discards unsaved edits by reloading from the store. Refresh catches its own exceptions,
        /// so the second message always runs and turns the wait cursor off.
        /// </summary>
        private void CancelExecute(object obj)
        {
            Messenger.Send(new ShowWaitCursorMessage(true));
            Refresh();
            Messenger.Send(new ShowWaitCursorMessage(false));
        }


        /// <summary>
        /// The property changed event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invoke the property changed event.
        /// </summary>
        /// <param name="propertyName">The property name</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

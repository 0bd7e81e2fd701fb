/*
 * Loads fifteen named per-shop configuration values into a view model for editing, and writes them
 * back when the save command runs. The constructor reads every setting for the shop in one call
 * and picks each value out by name. When a name is missing, it builds a new Setting with a default
 * value, so no property is left empty after a successful load. The hours offset is also shown as a
 * TimeSpan, and that property's setter writes every edit back into the HoursOffset setting as a
 * signed hour count. SaveCommand calls Save, which stores each setting, reloads them for the
 * current user's shop and reports success.
 */
using System;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using ALRATRA.Logging;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Resources;

namespace ShopManager.System_Manager.Documents.ShopSettings
{
    /// <summary>
    /// Views bind to the Setting objects' values and edit them in place, so Save writes the same
    /// instances that were loaded or created as defaults.
    /// </summary>
    public class ShopSettingsConfigurationViewModel : SystemManager.DocumentViewModel
    {
        public ShopSettingsConfigurationViewModel(SystemManager.SystemManagerViewModel workspace, string shopCode)
            : base(workspace)
        {
            Title = "Shop Settings";
            AarShopCode = shopCode;
            try
            {
                // Reads all settings for the shop under the key 0 in one call. Each property below
                // then searches this in-memory result instead of querying again.
                var settings = Settings.GetSettings(AarShopCode, 0);
                // A fallback Setting carries the same shop code and 0 used for the read, so Save
                // can store it next to the settings that were found. HoursOffset must be assigned
                // before TempHourOffset, because the TempHourOffset setter writes into
                // HoursOffset.Value.
                HoursOffset = settings.FirstOrDefault(s => s.Name == "HoursOffset") ?? new Setting(AarShopCode, 0, "HoursOffset", "0");
                // A non-numeric Value throws a FormatException here. The catch below logs it, and
                // every property after HoursOffset stays null.
                if (Convert.ToInt32(HoursOffset.Value) < 0)
                {
                    // Negative offsets are wrapped into the 0–24h range. For example, "-5" becomes
                    // 24h + (-5h) = 19h. The setter then turns 19h back into "-5", so loading
                    // keeps the stored value.
                    TempHourOffset = new TimeSpan(24, 0, 0).Add(new TimeSpan(HoursOffset.Value == null ? 0 : Convert.ToInt32(HoursOffset.Value), 0, 0));
                }
                else
                {
                    // Zero or positive offsets are used as they are. For example, "3" becomes 3h,
                    // and the setter writes back "3".
                    TempHourOffset = new TimeSpan(0, 0, 0).Add(new TimeSpan(Convert.ToInt32(HoursOffset.Value), 0, 0));
                }
                FirstDayOfWeek = settings.FirstOrDefault(s => s.Name == "FirstDayOfWeek") ?? new Setting(AarShopCode, 0, "FirstDayOfWeek", "Sunday");
                FeatureRequestEmail = settings.FirstOrDefault(s => s.Name == "FeatureRequestEmail") ?? new Setting(AarShopCode, 0, "FeatureRequestEmail", "feedback@vendor.example");
                Lorrania6ConversionDate = settings.FirstOrDefault(s => s.Name == "Lorrania6ConversionDate") ?? new Setting(AarShopCode, 0, "Lorrania6ConversionDate", null);
                StandAlone = settings.FirstOrDefault(s => s.Name == "StandAlone") ?? new Setting(AarShopCode, 0, "StandAlone", "false");
                NewsFeedUrl = settings.FirstOrDefault(s => s.Name == "NewsFeedUrl") ?? new Setting(AarShopCode, 0, "NewsFeedUrl", "https://vendor.example/blog?format=rss");
                BusinessRulesURL = settings.FirstOrDefault(s => s.Name == "BusinessRulesURL") ?? new Setting(AarShopCode, 0, "BusinessRulesURL", "/LORRANIA/BRIRAVIK Business Rules.xml");
                RecallsURL = settings.FirstOrDefault(s => s.Name == "RecallsURL") ?? new Setting(AarShopCode, 0, "RecallsURL", "/LORRANIA/BRIRAVIK Recalls.xml");
                // The stored name contains a literal backslash, so the lookup key differs from the
                // property name. The same applies to Registration\Endpoint below.
                UpdateServiceEndpointAddress = settings.FirstOrDefault(s => s.Name == "UpdateService\\EndpointAddress") ?? new Setting(AarShopCode, 0, "UpdateService\\EndpointAddress", null);
                DefaultQuantityInbound = settings.FirstOrDefault(s => s.Name == "DefaultQuantityInbound") ?? new Setting(AarShopCode, 0, "DefaultQuantityInbound", "0");
                DefaultQuantityOutbound = settings.FirstOrDefault(s => s.Name == "DefaultQuantityOutbound") ?? new Setting(AarShopCode, 0, "DefaultQuantityOutbound", "0");
                SupportUrl = settings.FirstOrDefault(s => s.Name == "SupportUrl") ?? new Setting(AarShopCode, 0, "SupportUrl", "https://vendor.example/support");
                RegistrationEndpoint = settings.FirstOrDefault(s => s.Name == "Registration\\Endpoint") ?? new Setting(AarShopCode, 0, "Registration\\Endpoint", "https://services.railinc.com/cregsvcs/services/eq/umler/components/registration/service/r2011v1");
                IgnoreSubcomponentCids = settings.FirstOrDefault(s => s.Name == "IgnoreSubcomponentCids") ?? new Setting(AarShopCode, 0, "IgnoreSubcomponentCids", "false");
                LubricationTypes = settings.FirstOrDefault(s => s.Name == "LubricationTypes") ?? new Setting(AarShopCode, 0, "LubricationTypes", "WM-10,Linseed Oil");
            }
            catch (Exception ex)
            {
                // Only logs the error. The view model still opens, with the properties assigned
                // before the failure and null for the rest.
                Logger.LogException(ex);
            }
        }

        public string AarShopCode { get; }

        public bool IsAlratra
        {
            // ~default(Permission) sets every bit, so this is true only when the "ALRATRA" user holds
            // every permission flag at once.
            get { return CurrentUser.Username == "ALRATRA" && CurrentUser.HasPermission(~default(Permission)); }
        }

        /// <summary>
        /// Holds the stored names of the fifteen settings this class loads and saves, spelled as in
        /// the constructor's lookups.
        /// </summary>
        private string[] _settingNames = new[]
        {
            "HoursOffset",
            "FirstDayOfWeek",
            "FeatureRequestEmail",
            "Lorrania6ConversionDate",
            "StandAlone",
            "NewsFeedUrl",
            "BusinessRulesURL",
            "RecallsURL",
            "UpdateService\\EndpointAddress",
            "DefaultQuantityInbound",
            "DefaultQuantityOutbound",
            "SupportUrl",
            "LubricationTypes",
            "Registration\\Endpoint",
            "IgnoreSubcomponentCids"
        };

        private Setting _hoursOffset;
        /// <summary>
        /// Holds the hours offset as a positive TimeSpan, kept in step with HoursOffset.Value
        /// through the TempHourOffset setter.
        /// </summary>
        TimeSpan _tempHourOffset;
        private Setting _firstDayOfWeek;
        private Setting _featureRequestEmail;
        private Setting _lorrania6ConversionDate;
        private Setting _standAlone;
        private Setting _newsFeedUrl;
        private Setting _businessRulesUrl;
        private Setting _recallsUrl;
        private Setting _updateServiceEndpointAddress;
        private Setting _defaultQuantityInbound;
        private Setting _defaultQuantityOutbound;
        private Setting _supportUrl;
        private Setting _ignoreSubcomponentCids;
        private Setting _registrationEndpoint;
        private DelegateCommand _saveCommand;
        private Setting _lubricationTypes;

        /// <summary>
        /// Gives the view a TimeSpan form of the signed hour offset. Values above 12h count as
        /// negative offsets and values up to 12h as positive ones.
        /// </summary>
        public TimeSpan TempHourOffset
        {
            get { return _tempHourOffset; }
            set
            {
                // TimeSpan compares by value, so setting the same duration again does not rewrite
                // HoursOffset or raise a change notice.
                if (Equals(value, _tempHourOffset)) return;
                _tempHourOffset = value;
                // Only the Hours component is kept, so any minutes are dropped. For example, 13h
                // becomes 13h - 24h = -11, stored as "-11". 12h stays "12". 8h30m becomes "8".
                HoursOffset.Value = _tempHourOffset > new TimeSpan(12, 0, 0) ? (_tempHourOffset - new TimeSpan(24, 0, 0)).Hours.ToString() : (_tempHourOffset - new TimeSpan(0, 0, 0)).Hours.ToString();
                OnPropertyChanged("TempHourOffset");
            }
        }

        /// <summary>
        /// Replacing this Setting object does not recompute TempHourOffset. Only the constructor
        /// derives TempHourOffset from it.
        /// </summary>
        public Setting HoursOffset
        {
            get { return _hoursOffset; }
            set
            {
                // Uses static object.Equals, so the check is as strict as Setting's own equality.
                // The same pattern guards every Setting property below.
                if (Equals(value, _hoursOffset)) return;
                _hoursOffset = value;
                OnPropertyChanged("HoursOffset");
            }
        }

        public Setting FirstDayOfWeek
        {
            get { return _firstDayOfWeek; }
            set
            {
                if (Equals(value, _firstDayOfWeek)) return;
                _firstDayOfWeek = value;
                OnPropertyChanged("FirstDayOfWeek");
            }
        }

        public Setting FeatureRequestEmail
        {
            get { return _featureRequestEmail; }
            set
            {
                if (Equals(value, _featureRequestEmail)) return;
                _featureRequestEmail = value;
                OnPropertyChanged("FeatureRequestEmail");
            }
        }

        public Setting Lorrania6ConversionDate
        {
            get { return _lorrania6ConversionDate; }
            set
            {
                if (Equals(value, _lorrania6ConversionDate)) return;
                _lorrania6ConversionDate = value;
                OnPropertyChanged("Lorrania6ConversionDate");
            }
        }

        public Setting StandAlone
        {
            get { return _standAlone; }
            set
            {
                if (Equals(value, _standAlone)) return;
                _standAlone = value;
                OnPropertyChanged("StandAlone");
            }
        }

        public Setting NewsFeedUrl
        {
            get { return _newsFeedUrl; }
            set
            {
                if (Equals(value, _newsFeedUrl)) return;
                _newsFeedUrl = value;
                OnPropertyChanged("NewsFeedUrl");
            }
        }

        public Setting BusinessRulesURL
        {
            get { return _businessRulesUrl; }
            set
            {
                if (Equals(value, _businessRulesUrl)) return;
                _businessRulesUrl = value;
                OnPropertyChanged("BusinessRulesURL");
            }
        }

        public Setting RecallsURL
        {
            get { return _recallsUrl; }
            set
            {
                if (Equals(value, _recallsUrl)) return;
                _recallsUrl = value;
                OnPropertyChanged("RecallsURL");
            }
        }

        public Setting UpdateServiceEndpointAddress
        {
            get { return _updateServiceEndpointAddress; }
            set
            {
                if (Equals(value, _updateServiceEndpointAddress)) return;
                _updateServiceEndpointAddress = value;
                OnPropertyChanged("UpdateServiceEndpointAddress");
            }
        }

        public Setting DefaultQuantityInbound
        {
            get { return _defaultQuantityInbound; }
            set
            {
                if (Equals(value, _defaultQuantityInbound)) return;
                _defaultQuantityInbound = value;
                OnPropertyChanged("DefaultQuantityInbound");
            }
        }

        public Setting DefaultQuantityOutbound
        {
            get { return _defaultQuantityOutbound; }
            set
            {
                if (Equals(value, _defaultQuantityOutbound)) return;
                _defaultQuantityOutbound = value;
                OnPropertyChanged("DefaultQuantityOutbound");
            }
        }

        public Setting SupportUrl
        {
            get { return _supportUrl; }
            set
            {
                if (Equals(value, _supportUrl)) return;
                _supportUrl = value;
                OnPropertyChanged("SupportUrl");
            }
        }

        public Setting IgnoreSubcomponentCids
        {
            get { return _ignoreSubcomponentCids; }
            set
            {
                if (Equals(value, _ignoreSubcomponentCids)) return;
                _ignoreSubcomponentCids = value;
                OnPropertyChanged("IgnoreSubcomponentCids");
            }
        }

        public Setting RegistrationEndpoint
        {
            get { return _registrationEndpoint; }
            set
            {
                if (Equals(value, _registrationEndpoint)) return;
                _registrationEndpoint = value;
                OnPropertyChanged("RegistrationEndpoint");
            }
        }

        /// <summary>
        /// Created on first access and then reused. The setter lets a caller put in another
        /// command, which stops later reads from creating one.
        /// </summary>
        public DelegateCommand SaveCommand
        {
            get
            {
                return _saveCommand ?? (_saveCommand = new DelegateCommand(SaveExecute, CanSave));
            }
            set
            {
                _saveCommand = value;
            }
        }

        /// <summary>
        /// Wraps Save with a wait cursor. Any exception from a setting save, the reload or the
        /// success dialog is logged and shown as an error message box.
        /// </summary>
        private void SaveExecute(object obj)
        {
            try
            {
                Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(true));
                Save();
                // Runs only when Save returns without throwing.
                Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(false));
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.UnableToSave, ResourceStrings.Error, MessageDialogIcon.Error);
            }

        }

        /// <summary>
        /// The save command is always enabled, whatever the state of the fields.
        /// </summary>
        private bool CanSave(object obj)
        {
            return true;
        }

        public Setting LubricationTypes
        {
            get { return _lubricationTypes; }
            set
            {
                if (Equals(value, _lubricationTypes)) return;
                _lubricationTypes = value;
                OnPropertyChanged("LubricationTypes");
            }
        }

        /// <summary>
        /// Saves the settings one at a time in a fixed order. If a save throws, the settings after
        /// it are not written and the exception reaches SaveExecute. Returns true whenever it
        /// finishes.
        /// </summary>
        public override bool Save()
        {
            // HoursOffset.Value already holds the signed hours written by the TempHourOffset
            // setter, so no conversion is needed here.
            Settings.Save(HoursOffset);

            Settings.Save(FirstDayOfWeek);

            Settings.Save(FeatureRequestEmail);

            Settings.Save(Lorrania6ConversionDate);

            Settings.Save(StandAlone);

            Settings.Save(NewsFeedUrl);

            Settings.Save(BusinessRulesURL);

            Settings.Save(RecallsURL);

            Settings.Save(UpdateServiceEndpointAddress);

            Settings.Save(DefaultQuantityInbound);

            Settings.Save(DefaultQuantityOutbound);

            Settings.Save(SupportUrl);

            Settings.Save(LubricationTypes);

            Settings.Save(RegistrationEndpoint);

            Settings.Save(IgnoreSubcomponentCids);

            // Reloads settings for the shop code of the logged-in user, which is not necessarily
            // the AarShopCode this view model was built with, so other code reads the values just
            // saved.
            Settings.Load(CurrentUser.AARShopCode, 0, true);

            // The success dialog appears only after all fifteen saves and the reload have
            // finished.
            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.SaveCompleted, ResourceStrings.UpdateSuccessful, MessageDialogIcon.Information);

            // Failures never return false. They throw instead, and SaveExecute handles them.
            return true;
        }
    }
}

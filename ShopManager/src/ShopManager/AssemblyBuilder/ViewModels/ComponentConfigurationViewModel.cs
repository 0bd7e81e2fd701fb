/*
 * A view model for one component of an assembly configuration, covering its name, order, settings
 * lists, machine settings, default element values and layout rotation. The constructor fills
 * AvailableElementIds for the component type and the current user's shop code from services
 * reached through ServiceLocator. Each settings-list setter moves event subscriptions from the old
 * list to the new one, so an edit to any single setting is raised again as PropertyChanged on this
 * object and bindings to the whole view model refresh. NewSettingName and NewDefaultElementId act
 * as add triggers: a non-empty value appends an item and then clears itself. Commands remove
 * default values and turn the layout's RotationAngle in 90-degree steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using ShopManager.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using ComponentConfigurationSetting = BRIRAVIK.Services.ViewModels.ComponentConfigurationSetting;
using ElementViewModel = BRIRAVIK.Services.ViewModels.ElementViewModel;

namespace ShopManager.AssemblyBuilder.ViewModels
{
    public class ComponentConfigurationViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Needs a usable ServiceLocator and a current user at construction time, because both
        /// lookups run here and their results are materialized at once with ToList.
        /// </summary>
        public ComponentConfigurationViewModel(string componentType)
        {
            _componentType = componentType;

            var availableElements =
                ServiceLocator.Instance.GetService<IElementDescriptionService>()
                    .GetComponentElementDescriptions(componentType, null, CurrentUser.AARShopCode).ToList();

            // Index 0 holds an entry with a null ElementId, so the list that callers bind to
            // starts with an empty choice ahead of the real elements.
            availableElements.Insert(0, new ComponentElementViewModel(){ElementId = null});

            var availableAssemblyConfigurations = ServiceLocator.Instance.GetService<IAssemblyConfigurationService>()
                .GetAssemblyConfigurationNames(CurrentUser.AARShopCode, null, componentType)
                .ToList();

            // The "Configuration" entry goes in at index 1, right after the empty entry, and only
            // when at least one named assembly configuration exists for this component type. With
            // no configurations the list is the empty entry followed by the service's element
            // descriptions.
            if (availableAssemblyConfigurations.Any())
            {
                availableElements.Insert(1, new ComponentElementViewModel()
                {
                    DisplayName = "Configuration",
                    ElementId = "AssemblyConfiguration",
                    Lookups = new ObservableCollection<LookupItem>(availableAssemblyConfigurations.Select(x => new LookupItem()
                    {
                        Name = x.Name,
                        Value = x.Id.ToString()
                    }))
                });
            }

            AvailableElementIds = availableElements;
        }

        #region Name

        string _name;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return _name; }
            set
            {
                // Setting the same name again returns early, so no redundant PropertyChanged is
                // raised. The same guard appears in Order, Index and IsSelected.
                if (value == _name)
                {
                    return;
                }
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        #endregion

        #region ComponentType

        /// <summary>
        /// Set only by the constructor and exposed read-only, so the element lists built from it
        /// stay consistent with it.
        /// </summary>
        string _componentType;

        /// <summary>
        /// Gets the type of the component.
        /// </summary>
        /// <value>The type of the component.</value>
        public string ComponentType
        {
            get { return _componentType; }
        }

        #endregion

        #region Order

        short _order;

        /// <summary>
        /// Gets or sets the order.
        /// </summary>
        /// <value>The order.</value>
        public short Order
        {
            get { return _order; }
            set
            {
                if (value == _order)
                {
                    return;
                }
                _order = value;
                OnPropertyChanged("Order");
            }
        }

        #endregion

        #region Index

        short _index;

        /// <summary>
        /// Gets or sets the index.
        /// </summary>
        /// <value>The index.</value>
        public short Index
        {
            get { return _index; }
            set
            {
                if (value == _index)
                {
                    return;
                }
                _index = value;
                OnPropertyChanged("Index");
            }
        }

        #endregion

        #region IsMountable

        /// <summary>
        /// Gets or sets a value indicating whether this instance is mountable.
        /// </summary>
        /// <value><c>true</c> if this instance is mountable; otherwise, <c>false</c>.</value>
        public bool IsMountable { get; set; }

        #endregion

        #region HasChart

        /// <summary>
        /// Gets or sets a value indicating whether this instance has chart.
        /// </summary>
        /// <value><c>true</c> if this instance has chart; otherwise, <c>false</c>.</value>
        public bool HasChart { get; set; }

        #endregion

        #region GeneralSettings

        /// <summary>
        /// Starts as an empty list with no handlers attached. The setter's subscription logic runs
        /// only when a new list is assigned.
        /// </summary>
        ComponentConfigurationSettingList _generalSettings = new ComponentConfigurationSettingList();  

        /// <summary>
        /// Gets or sets the general settings.
        /// </summary>
        /// <value>The general settings.</value>
        public ComponentConfigurationSettingList GeneralSettings
        {
            get { return _generalSettings; }
            set
            {
                // The static Equals also handles null on either side. Assigning the same list
                // instance returns early, which keeps its handlers from being attached twice.
                if (Equals(value, _generalSettings))
                {
                    return;
                }
                // Detach from the outgoing list and its items first, so edits made later through
                // the old list no longer raise events on this object.
                if (_generalSettings != null)
                {
                    _generalSettings.CollectionChanged -= SettingsCollectionChanged;
                    foreach (ComponentConfigurationSetting setting in _generalSettings)
                    {
                        setting.PropertyChanged -= SettingPropertyChanged;
                    }
                }
                _generalSettings = value;
                if (_generalSettings != null)
                {
                    _generalSettings.CollectionChanged += SettingsCollectionChanged;
                    // Every item already in the new list is hooked here, and later additions are
                    // hooked by SettingsCollectionChanged.
                    foreach (ComponentConfigurationSetting setting in _generalSettings)
                    {
                        setting.PropertyChanged += SettingPropertyChanged;
                    }
                }
                OnPropertyChanged("GeneralSettings");
            }
        }

        #endregion

        #region RecorderSettings

        ComponentConfigurationSettingList _recorderSettings = new ComponentConfigurationSettingList();

        /// <summary>
        /// Gets or sets the recorder settings.
        /// </summary>
        /// <value>The recorder settings.</value>
        public ComponentConfigurationSettingList RecorderSettings
        {
            get { return _recorderSettings; }
            set
            {
                if (Equals(value, _recorderSettings))
                {
                    return;
                }
                if (_recorderSettings != null)
                {
                    _recorderSettings.CollectionChanged -= SettingsCollectionChanged;
                    foreach (ComponentConfigurationSetting setting in _recorderSettings)
                    {
                        setting.PropertyChanged -= SettingPropertyChanged;
                    }
                }
                _recorderSettings = value;
                if (_recorderSettings != null)
                {
                    _recorderSettings.CollectionChanged += SettingsCollectionChanged;
                    foreach (ComponentConfigurationSetting setting in _recorderSettings)
                    {
                        setting.PropertyChanged += SettingPropertyChanged;
                    }
                }
                OnPropertyChanged("RecorderSettings");
            }
        }

        /// <summary>
        /// Shared by GeneralSettings, RecorderSettings, LayoutSettings and every machine's Settings
        /// collection. It keeps SettingPropertyChanged attached only to items that are currently in
        /// those collections.
        /// </summary>
        void SettingsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var setting in e.NewItems.OfType<ComponentConfigurationSetting>())
                    {
                        setting.PropertyChanged += SettingPropertyChanged;
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var setting in e.OldItems.OfType<ComponentConfigurationSetting>())
                    {
                        setting.PropertyChanged -= SettingPropertyChanged;
                    }
                    break;
                // On Replace the old items are unhooked before the new ones are hooked, so an item
                // replaced by itself ends with exactly one subscription.
                case NotifyCollectionChangedAction.Replace:
                    foreach (var setting in e.OldItems.OfType<ComponentConfigurationSetting>())
                    {
                        setting.PropertyChanged -= SettingPropertyChanged;
                    }
                    foreach (var setting in e.NewItems.OfType<ComponentConfigurationSetting>())
                    {
                        setting.PropertyChanged += SettingPropertyChanged;
                    }
                    break;
            }
        }

        #endregion

        #region LayoutSettings

        ComponentConfigurationSettingList _layoutSettings = new ComponentConfigurationSettingList();  

        /// <summary>
        /// Gets or sets the layout settings.
        /// </summary>
        /// <value>The layout settings.</value>
        public ComponentConfigurationSettingList LayoutSettings
        {
            get { return _layoutSettings; }
            set
            {
                if (Equals(value, _layoutSettings))
                {
                    return;
                }
                if (_layoutSettings != null)
                {
                    // Layout items are hooked to LayoutSettingChanged rather than
                    // SettingPropertyChanged, so a layout edit is published under an indexer-style
                    // name.
                    _layoutSettings.CollectionChanged -= SettingsCollectionChanged;
                    foreach (ComponentConfigurationSetting setting in _layoutSettings)
                    {
                        setting.PropertyChanged -= LayoutSettingChanged;
                    }
                }
                _layoutSettings = value;
                if (_layoutSettings != null)
                {
                    _layoutSettings.CollectionChanged += SettingsCollectionChanged;
                    foreach (ComponentConfigurationSetting setting in _layoutSettings)
                    {
                        setting.PropertyChanged += LayoutSettingChanged;
                    }
                }
                OnPropertyChanged("LayoutSettings");
            }
        }

        /// <summary>
        /// Raises "LayoutSettings[name]" and also "Item[]". WPF uses "Item[]" to refresh bindings
        /// that go through an indexer, so bindings such as LayoutSettings["RotationAngle"] pick up
        /// the new value.
        /// </summary>
        void LayoutSettingChanged(object sender, PropertyChangedEventArgs e)
        {
            var setting = sender as ComponentConfigurationSetting;
            if (setting == null) return;
            OnPropertyChanged("LayoutSettings[" + setting.Name + "]");
            OnPropertyChanged("Item[]");
        }

        #endregion

        #region Machines

        ObservableCollection<ComponentMachineConfigurationSetting> _machines = new ObservableCollection<ComponentMachineConfigurationSetting>();

        /// <summary>
        /// Gets or sets the machines.
        /// </summary>
        /// <value>The machines.</value>
        public ObservableCollection<ComponentMachineConfigurationSetting> Machines
        {
            get { return _machines; }
            set
            {
                if (Equals(value, _machines))
                {
                    return;
                }
                // Three subscriptions are removed for each outgoing machine: its Settings
                // collection, each of its settings, and each of its outputs. The new machines then
                // get the same three subscriptions.
                if (_machines != null)
                {
                    _machines.CollectionChanged -= MachinesCollectionChanged;
                    foreach (var machine in _machines)
                    {
                        machine.Settings.CollectionChanged -= SettingsCollectionChanged;
                    }
                    foreach (var setting in _machines.SelectMany(m => m.Settings))
                    {
                        setting.PropertyChanged -= SettingPropertyChanged;
                    }
                    foreach (var setting in _machines.SelectMany(m => m.Outputs))
                    {
                        setting.PropertyChanged -= SettingPropertyChanged;
                    }
                }
                _machines = value;
                if (_machines != null)
                {
                    _machines.CollectionChanged += MachinesCollectionChanged;
                    foreach (var machine in _machines)
                    {
                        machine.Settings.CollectionChanged += SettingsCollectionChanged;
                    }
                    foreach (var setting in _machines.SelectMany(m => m.Settings))
                    {
                        setting.PropertyChanged += SettingPropertyChanged;
                    }
                    foreach (var setting in _machines.SelectMany(m => m.Outputs))
                    {
                        setting.PropertyChanged += SettingPropertyChanged;
                    }
                }
                OnPropertyChanged("Machines");
            }
        }

        /// <summary>
        /// Handles machines added to or removed from the Machines collection after assignment. Only
        /// each machine's Settings collection is subscribed or unsubscribed here.
        /// </summary>
        void MachinesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var machine in e.NewItems.OfType<ComponentMachineConfigurationSetting>())
                    {
                        machine.Settings.CollectionChanged += SettingsCollectionChanged;
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var machine in e.OldItems.OfType<ComponentMachineConfigurationSetting>())
                    {
                        machine.Settings.CollectionChanged -= SettingsCollectionChanged;
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    foreach (var machine in e.OldItems.OfType<ComponentMachineConfigurationSetting>())
                    {
                        machine.Settings.CollectionChanged -= SettingsCollectionChanged;
                    }
                    foreach (var machine in e.NewItems.OfType<ComponentMachineConfigurationSetting>())
                    {
                        machine.Settings.CollectionChanged += SettingsCollectionChanged;
                    }
                    break;
            }
        }

        /// <summary>
        /// Forwards the inner property name unchanged. An edit to a setting's Value therefore
        /// surfaces on this view model as a change of "Value".
        /// </summary>
        void SettingPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }

        #endregion

        #region DefaultValues

        /// <summary>
        /// Items are element view models. Their PropertyChanged events are forwarded through
        /// SettingPropertyChanged while they are in the list assigned through the setter.
        /// </summary>
        ObservableCollection<ElementViewModel> _defaultValues = new ObservableCollection<ElementViewModel>(); 

        /// <summary>
        /// Gets or sets the default values.
        /// </summary>
        /// <value>The default values.</value>
        public ObservableCollection<ElementViewModel> DefaultValues
        {
            get { return _defaultValues; }
            set
            {
                if (Equals(value, _defaultValues))
                {
                    return;
                }
                if (_defaultValues != null)
                {
                    foreach (var setting in _defaultValues)
                    {
                        setting.PropertyChanged -= SettingPropertyChanged;
                    }
                }
                _defaultValues = value;
                if (_defaultValues != null)
                {
                    foreach (var setting in _defaultValues)
                    {
                        setting.PropertyChanged += SettingPropertyChanged;
                    }
                }
                OnPropertyChanged("DefaultValues");
            }
        }

        #endregion

        #region NewSettingName

        string _newSettingName;

        /// <summary>
        /// Gets or sets the name of the new setting.
        /// </summary>
        /// <value>The name of the new setting.</value>
        public string NewSettingName
        {
            get { return _newSettingName; }
            set
            {
                if (value == _newSettingName)
                {
                    return;
                }
                // The value is stored first so that the null-or-empty check works on it. Once a
                // setting with that name has been added, the field is reset to null, so the getter
                // returns null after a successful add.
                _newSettingName = value;
                if (!string.IsNullOrEmpty(_newSettingName))
                {
                    var setting = new ComponentConfigurationSetting(_newSettingName);
                    // The new setting goes into GeneralSettings, and that list's CollectionChanged
                    // handler hooks its PropertyChanged. Setting "Speed" adds one setting named
                    // "Speed" and leaves NewSettingName null.
                    GeneralSettings.Add(setting);
                    _newSettingName = null;
                }
                OnPropertyChanged("NewSettingName");
            }
        }

        #endregion

        #region NewDefaultElementId

        string _newDefaultElementId;

        /// <summary>
        /// Gets or sets the new default element id.
        /// </summary>
        /// <value>The new default element id.</value>
        public string NewDefaultElementId
        {
            get { return _newDefaultElementId; }
            set
            {
                if (value == _newDefaultElementId)
                {
                    return;
                }
                _newDefaultElementId = value;
                if (!string.IsNullOrEmpty(_newDefaultElementId))
                {
                    // The element service is asked first. If it returns null, the matching entry
                    // from AvailableElementIds is used instead, so entries built only in the
                    // constructor, such as the "AssemblyConfiguration" lookup, can still be added.
                    // Here value equals _newDefaultElementId.
                    var elementDescription = ServiceLocator.Instance.GetService<IElementDescriptionService>()
                        .GetComponentElementDescription(_newDefaultElementId, null, CurrentUser.AARShopCode) 
                        ?? AvailableElementIds.FirstOrDefault(e => e.ElementId == value);
                    DefaultValues.Add(elementDescription);
                    // Cleared right after the add, so choosing the same element id twice in a row
                    // still counts as a change and adds it again.
                    _newDefaultElementId = null;

                    // A second notification is queued at ContextIdle, so it runs after the binding
                    // that set this property has finished updating. The bound control then
                    // re-reads the cleared null instead of keeping the chosen id displayed.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        OnPropertyChanged("NewDefaultElementId");
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
                // Raised on every real change, including a change to null or empty, which adds
                // nothing.
                OnPropertyChanged("NewDefaultElementId");
            }
        }

        #endregion

        #region AvailableElementIds

        List<ComponentElementViewModel> _availableElementIds;

        /// <summary>
        /// Gets or sets the available element ids.
        /// </summary>
        /// <value>The available element ids.</value>
        public List<ComponentElementViewModel> AvailableElementIds
        {
            get { return _availableElementIds; }
            set
            {
                // Replacing the list raises a notification, but changes inside the same List
                // instance do not, because List has no change events.
                if (Equals(value, _availableElementIds))
                {
                    return;
                }
                _availableElementIds = value;
                OnPropertyChanged("AvailableElementIds");
            }
        }

        #endregion

        #region Image

        ImageSource _image;

        /// <summary>
        /// Gets or sets the image.
        /// </summary>
        /// <value>The image.</value>
        public ImageSource Image
        {
            get { return _image; }
            // This setter raises no PropertyChanged, so bindings see a new image only when they
            // re-evaluate for some other reason.
            set { _image = value; }
        }

        public DelegateCommand RemoveDefaultValueCommand
        {
            // The command is created on first access with its execute and can-execute delegates,
            // then cached in the field below.
            get { return _removeDefaultValueCommand ?? (_removeDefaultValueCommand = new DelegateCommand(RemoveDefaultValueExecute, CanRemoveDefaultValue)); }
        }

        bool CanRemoveDefaultValue(object obj)
        {
            // Enabled only when the parameter is an ElementViewModel that is currently in
            // DefaultValues. A null or foreign parameter disables the command.
            return obj is ElementViewModel && DefaultValues.Contains(obj as ElementViewModel);
        }

        void RemoveDefaultValueExecute(object obj)
        {
            if (!(obj is ElementViewModel)) return;
            DefaultValues.Remove(obj as ElementViewModel);
            // The collection already reports the removal. This extra notification also refreshes
            // bindings that read the DefaultValues property as a whole.
            OnPropertyChanged("DefaultValues");
        }

        DelegateCommand _removeDefaultValueCommand;

        /// <summary>
        /// Gets or sets the rotate clockwise command.
        /// </summary>
        /// <value>The rotate clockwise command.</value>
        public DelegateCommand RotateClockwiseCommand
        {
            // Created lazily on first get. The public setter lets callers replace it, and once a
            // value is set the lazy creation is skipped.
            get { return _rotateClockwiseCommand ?? (_rotateClockwiseCommand = new DelegateCommand(RotateClockwiseExecute)); }
            set { _rotateClockwiseCommand = value; }
        }

        void RotateClockwiseExecute(object obj)
        {
            // A missing RotationAngle is read as "0". The angle then drops by 90 and is wrapped
            // into [0, 360) with the double-modulo form. For example, 0 becomes -90, then (-90 %
            // 360 + 360) % 360 = 270, and 90 becomes 0.
            double currentRotation = Convert.ToDouble(LayoutSettings["RotationAngle"] ?? "0");
            currentRotation += -90;
            // The angle is written with the invariant culture, so the stored text always uses a
            // dot as the decimal separator.
            LayoutSettings["RotationAngle"] = ((currentRotation % 360 + 360) % 360).ToString(CultureInfo.InvariantCulture);
        }

        DelegateCommand _rotateClockwiseCommand;

        /// <summary>
        /// Gets or sets the rotate counter clockwise command.
        /// </summary>
        /// <value>The rotate counter clockwise command.</value>
        public DelegateCommand RotateCounterClockwiseCommand
        {
            // Built lazily in the same way as RotateClockwiseCommand, and replaceable through the
            // setter.
            get { return _rotateCounterClockwiseCommand ?? (_rotateCounterClockwiseCommand = new DelegateCommand(RotateCounterClockwiseExecute)); }
            set { _rotateCounterClockwiseCommand = value; }
        }

        void RotateCounterClockwiseExecute(object obj)
        {
            // Adds 90 and keeps the remainder modulo 360. For example, 270 becomes 360 and is
            // stored as "0", while 90 becomes 180.
            double currentRotation = Convert.ToDouble(LayoutSettings["RotationAngle"]);
            currentRotation += 90;
            LayoutSettings["RotationAngle"] = (currentRotation % 360).ToString(CultureInfo.InvariantCulture);
        }

        DelegateCommand _rotateCounterClockwiseCommand;

        #endregion

        #region IsSelected

        private bool _isSelected;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value><c>true</c> if this instance is selected; otherwise, <c>false</c>.</value>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value.Equals(_isSelected))
                {
                    return;
                }
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The delegate is copied to a local before the null check, so a handler removed on
            // another thread between the check and the call cannot cause a null dereference. With
            // no explicit argument, CallerMemberName supplies the caller's name.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}

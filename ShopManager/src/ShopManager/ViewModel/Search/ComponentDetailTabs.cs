using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BRIRAVIK.Common;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Microsoft.Win32;
using ShopManager.Annotations;

namespace ShopManager.ViewModel.Search
{
    /// <summary>
    /// Base of the tabs of a search result's details: a tab reloads when it is selected.
    /// </summary>
    public abstract class DetailTabViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set only through IsSelected, so a tab never reloads on its own.
        /// </summary>
        private bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // An unchanged value returns before notifying, so selecting an already selected
                // tab does not reload it.
                if (value == _isSelected) return;
                _isSelected = value;
                OnPropertyChanged();
                // Only a change to true reloads. Deselecting keeps whatever was loaded last.
                if (value) Refresh();
            }
        }

        public abstract void Refresh();

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The inspections of a component, oldest first, as the component service keeps them.
    /// </summary>
    public class InspectionHistoryViewModel : DetailTabViewModel
    {
        private readonly ComponentViewModel _component;
        private ObservableCollection<HistoryInspection> _previousInspections;

        public InspectionHistoryViewModel(ComponentViewModel component)
        {
            _component = component;
            // Loads at construction so the list is filled before the tab is first selected. The
            // component must already be assigned, because Refresh reads its Id.
            Refresh();
        }

        /// <summary>
        /// Whether the user may edit the inspections listed.
        /// </summary>
        public bool EditAllowed { get; set; }

        public ObservableCollection<HistoryInspection> PreviousInspections
        {
            get { return _previousInspections; }
            private set
            {
                _previousInspections = value;
                OnPropertyChanged();
            }
        }

        public override void Refresh()
        {
            // A null Id is passed as default(Guid) instead of throwing. A new collection replaces
            // the old one on every refresh, and the sort keeps equal timestamps in service order.
            PreviousInspections = new ObservableCollection<HistoryInspection>(
                ServiceLocator.Instance.GetService<IComponentService>().GetInspections(_component.Id.GetValueOrDefault())
                    .OrderBy(i => i.Timestamp));
        }
    }

    /// <summary>
    /// The materials used on a component (shown when the materials feature is installed).
    /// </summary>
    public class MaterialHistoryViewModel : DetailTabViewModel
    {
        private readonly ComponentViewModel _component;
        private List<ComponentMaterialsViewModel> _materials;

        public MaterialHistoryViewModel(ComponentViewModel component)
        {
            _component = component;
            Refresh();
        }

        public List<ComponentMaterialsViewModel> Materials
        {
            get { return _materials; }
            private set
            {
                _materials = value;
                OnPropertyChanged();
            }
        }

        public override void Refresh()
        {
            // Replaces the whole list, so bindings see a new instance rather than edits to the old
            // one.
            Materials = ServiceLocator.Instance.GetService<IMaterialService>().GetMaterials(_component.Id.GetValueOrDefault());
        }
    }

    /// <summary>
    /// The files attached to a component: listed, uploaded, saved to disk and removed through the
    /// component service.
    /// </summary>
    public class ManageAttachmentsViewModel : DetailTabViewModel
    {
        private readonly Guid _componentId;
        private List<AttachmentViewModel> _attachments;
        private DelegateCommand _addCommand;
        private DelegateCommand _saveCommand;
        private DelegateCommand _removeCommand;

        public ManageAttachmentsViewModel(string componentType, Guid componentId, bool allowEdit)
        {
            ComponentType = componentType;
            _componentId = componentId;
            AllowEdit = allowEdit;
            Refresh();
        }

        public string ComponentType { get; }

        public bool AllowEdit { get; }

        public List<AttachmentViewModel> Attachments
        {
            get { return _attachments; }
            private set
            {
                _attachments = value;
                OnPropertyChanged();
            }
        }

        public override void Refresh()
        {
            // The list is replaced after each upload and delete, so the view always shows what the
            // service holds.
            Attachments = ServiceLocator.Instance.GetService<IComponentService>().GetAttachments(_componentId);
        }

        /// <summary>
        /// Attaches the file named by the parameter, else the one the user picks.
        /// </summary>
        public DelegateCommand AddCommand => _addCommand ?? (_addCommand = new DelegateCommand(o =>
        {
            // A string parameter skips the dialog. Any other parameter, including null, opens it.
            // A cancelled dialog gives null and nothing is uploaded.
            var fileName = o as string ?? PickFile();
            if (fileName == null) return;
            // The whole file is read into memory first. A missing or locked file throws out of the
            // command, before the upload is attempted.
            using (var stream = new MemoryStream(File.ReadAllBytes(fileName)))
            {
                ServiceLocator.Instance.GetService<IComponentService>().UploadAttachment(
                    new AttachmentViewModel
                    {
                        ObjectId = _componentId,
                        ObjectTypeName = ComponentType,
                        FileName = Path.GetFileName(fileName),
                        Username = CurrentUser.Username,
                        Timestamp = DateTimeOffset.Now
                    }, stream, false);
            }
            Refresh();
        }, o => AllowEdit));

        private static string PickFile()
        {
            var dialog = new OpenFileDialog();
            // ShowDialog returns bool?, so a null result counts as a cancel.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(o =>
        {
            if (!(o is AttachmentViewModel attachment)) return;
            var dialog = new SaveFileDialog { FileName = attachment.FileName };
            if (dialog.ShowDialog() != true) return;
            using (var stream = ServiceLocator.Instance.GetService<IComponentService>().DownloadAttachment(attachment.ID))
            {
                // The file is written in one piece and replaces any file already at the chosen
                // path.
                File.WriteAllBytes(dialog.FileName, stream.ToArray());
            }
        }));

        public DelegateCommand RemoveCommand => _removeCommand ?? (_removeCommand = new DelegateCommand(o =>
        {
            if (!(o is AttachmentViewModel attachment)) return;
            ServiceLocator.Instance.GetService<IComponentService>().DeleteAttachment(attachment.ID);
            Refresh();
        }, o => AllowEdit));
    }
}

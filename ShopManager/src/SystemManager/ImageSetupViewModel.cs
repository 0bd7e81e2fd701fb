/*
 * Edits one image record. The user imports a picture file, which is re-encoded to PNG bytes and,
 * if the record has no name yet, named after the file; the record can then be saved through the
 * image service or exported back to disk. Property changes on the wrapped ImageViewModel are
 * relayed as this view model's own notifications, mark the document changed and refresh the title
 * and command states. Saving checks the name, its uniqueness among other images and the presence
 * of image data before storing, then clears the changed flag and refreshes the workspace's image
 * list.
 */
using System;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using ALRATRA.Logging;
using Microsoft.Win32;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using ResourceStrings = BRIRAVIK.Services.Resources.ResourceStrings;
using Image = System.Drawing.Image;

namespace SystemManager
{
    public class ImageSetupViewModel : DocumentViewModel
    {
        private ImageViewModel _image;
        public ImageViewModel Image
        {
            get
            {
                // The empty model is assigned through the setter, so the change handler is
                // attached and the title set on first read.
                if (_image == null)
                    Image = new ImageViewModel();
                return _image;
            }
            set
            {
                _image = value;
                if (_image != null)
                {
                    UpdateTitle();
                    _image.PropertyChanged += _image_PropertyChanged;
                }
                ExportImageCommand.RaiseCanExecuteChanged();
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
        private void _image_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The same property name is raised on this view model, so bindings that reach image
            // fields through it also refresh.
            OnPropertyChanged(e.PropertyName);
            HasChanged = true;
            UpdateTitle();
            ExportImageCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
        }
        public ImageSetupViewModel(SystemManagerViewModel workspace) : base(workspace)
        {
            // HasChanged also turns false after a save, and this handler then refreshes the title
            // and the save command's enabled state.
            PropertyChanged += Edited;
            ImportImageCommand = new DelegateCommand(ImportImageExecute, ImportImageCanExecute);
        }

        private void Edited(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "HasChanged")
            {
                UpdateTitle();
                SaveCommand.RaiseCanExecuteChanged();
            }
        }

        private void UpdateTitle()
        {
            // A named image shows its name, and the Title getter appends "*" while HasChanged is
            // true, for example "Logo*".
            if (Image.Name == null)
            {
                Title = "Untitled*";
            }
            else
            {
                Title = Image.Name;
            }
        }
        
        #region SaveCommand
        private DelegateCommand _saveCommand;

        public DelegateCommand SaveCommand
        {
            get
            {
                return _saveCommand ?? (_saveCommand = new DelegateCommand(o => SaveCommandExecute(), SaveCommandCanExecute));
            }
        }
        private bool SaveCommandCanExecute(object obj)
        {
            // Saving is enabled only when there are unsaved changes, a non-empty name and image
            // bytes.
            if (HasChanged)
                if (!String.IsNullOrEmpty(Image?.Name))
                    if (Image?.Image != null)
                        return true;
            return false;
        }

        private void SaveCommandExecute(object obj = null)
        {
            try
            {
                // Each validation failure below shows an error and returns; the finally block
                // still turns the wait cursor off.
                BRIRAVIK.Services.Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(true));
                if (String.IsNullOrEmpty(Image?.Name))
                {
                    BRIRAVIK.Services.ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.NameCannotBeBlank, ResourceStrings.Error, MessageDialogIcon.Error);
                    return;
                }
                // A match with the same Id is this record being saved again and is allowed; a
                // match with a different Id is a name clash.
                if (BRIRAVIK.Services.ServiceLocator.Instance.GetService<IImageService>().ImageByName(Image.Name) is ImageViewModel i)
                {
                    if (i.Id != Image.Id)
                    {
                        BRIRAVIK.Services.ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.ImageExistsChooseNewName, ResourceStrings.Error, MessageDialogIcon.Error);
                        return;
                    }
                }
                if (Image?.Image == null)
                {
                    BRIRAVIK.Services.ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.YouMustSelectAnImage, ResourceStrings.Error, MessageDialogIcon.Error);
                    return;
                }

                BRIRAVIK.Services.ServiceLocator.Instance.GetService<IImageService>().Save(Image);
                HasBeenSaved = true;
                HasChanged = false;
                UpdateTitle();
                _workspace?.SettingsViewModel?.ManageImagesViewModel?.Refresh();
            }
            catch (Exception exc)
            {
                Logger.LogException(exc);
                // The full exception is logged first; only the innermost message is shown to the
                // user.
                while (exc.InnerException != null)
                {
                    exc = exc.InnerException;
                }

                BRIRAVIK.Services.ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(String.Format(ResourceStrings.ErrorOccurredWithMessage, exc.Message), ResourceStrings.SaveFailed, new string[] { ResourceStrings.Ok }, MessageDialogIcon.Error);
            }
            finally
            {
                BRIRAVIK.Services.Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(false));
            }           
        }

        public override bool Save()
        {
            // True means the save was attempted once SaveCommandCanExecute allowed it; errors
            // shown during SaveCommandExecute do not change the result.
            if (SaveCommandCanExecute(null))
            {
                SaveCommandExecute();
                return true;
            }

            return false;
        }
        #endregion

        public DelegateCommand ImportImageCommand { get; set; }
        private bool ImportImageCanExecute(object obj) => true;
        private void ImportImageExecute(object obj) => ImportImage();

        #region ExportImageCommand

        private DelegateCommand _exportImageCommand;
        public DelegateCommand ExportImageCommand => _exportImageCommand ??
                                               (_exportImageCommand = new DelegateCommand(ExportExecute, CanExport));
        private bool CanExport(object obj)
        {
            return Image != null;
        }

        private void ExportExecute(object obj)
        {
            var dlg = new SaveFileDialog();
            dlg.Filter = "Image Files|*.jpg;*.jpeg;*.png;*.gif;*.bmp";
            dlg.AddExtension = true;
            dlg.Title = "Enter destination...";
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // The stored bytes are decoded and written with Image.Save(string), which
                    // picks the encoder from the decoded image, not from the file extension.
                    var ms = new MemoryStream(Image.Image);
                    Image img = System.Drawing.Image.FromStream(ms);
                    img.Save(dlg.FileName);
                }
                catch(Exception exc)
                {
                    BRIRAVIK.Services.ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(String.Format(ResourceStrings.FailedToSaveImage, exc), ResourceStrings.Error, MessageDialogIcon.Error);
                }
            }
            

        }
        #endregion

        private byte[] GetImageBytes(string fileName)
        {
            // Any supported input format is re-encoded as PNG, so stored image bytes are always
            // PNG.
            using (Image img = System.Drawing.Image.FromFile(fileName, useEmbeddedColorManagement:true))
            using (MemoryStream ms = new MemoryStream())
            {
                img.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        private void ImportImage()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Image Files|*.jpg;*.jpeg;*.png;*.gif;*.bmp";
            openFileDialog.Multiselect = false;
           
            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // If anything here throws, the exception is discarded and the dialog closes
                    // without feedback.
                    Image.Image = GetImageBytes(openFileDialog.FileName);
                    if (Image.Name == null)
                    {
                        string name = openFileDialog.SafeFileName;
                        // The name is cut at the first dot, so "logo.final.png" becomes "logo"; a
                        // name with no dot makes IndexOf return -1, Substring throws, and the name
                        // stays null while the bytes are already set.
                        name = name.Substring(0, name.IndexOf('.'));
                        Image.Name = name;
                    }
                    
                }
                catch(Exception)
                {

                }
            }
        }
    }
}

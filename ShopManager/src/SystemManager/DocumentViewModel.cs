/*
 * Holds the state shared by editable documents in the workspace: a changed flag that adds an
 * asterisk to the title, a saved flag, an abstract Save for subclasses and a DocumentClosed
 * callback fired through InvokeDocumentClosed. StatusChangedEventArgs carries an output type,
 * output text and a document title.
 */
using System;

namespace SystemManager
{
    public class StatusChangedEventArgs : EventArgs
    {
        public string Output { get; set; }
        public OutputType OutputType { get; set; }
        public string DocumentTitle { get; set; }

        public StatusChangedEventArgs(OutputType outputType, string output, string documentTitle)
        {
            OutputType = outputType;
            Output = output;
            DocumentTitle = documentTitle;
        }
    }

    public abstract class DocumentViewModel : BaseViewModel
    {
        private bool _hasBeenSaved;
        private bool _hasChanged;
        protected string _title;

        protected SystemManagerViewModel _workspace;
        /// <summary>
        /// A public delegate field rather than an event, so outside code can assign it outright as
        /// well as add handlers.
        /// </summary>
        public EventHandler<bool> DocumentClosed;

        public abstract bool Save();

        public DocumentViewModel(SystemManagerViewModel workspace)
        {
            this._workspace = workspace;
        }

        public bool HasBeenSaved
        {
            set
            {
                // Returning early means no notification is raised when the value is unchanged.
                if (_hasBeenSaved == value)
                {
                    return;
                }
                _hasBeenSaved = value;
                OnPropertyChanged("HasBeenSaved");
            }
            get { return _hasBeenSaved; }
        }

        public bool HasChanged
        {
            set
            {
                if (_hasChanged != value)
                {
                    _hasChanged = value;
                    // Title is raised too because its getter depends on HasChanged; without it a
                    // bound title would not gain or lose its asterisk.
                    OnPropertyChanged("HasChanged");
                    OnPropertyChanged("Title");
                }
            }
            get { return _hasChanged; }
        }

        public override string Title
        {
            get
            {
                if (HasChanged)
                {
                    // With _title "Logo" and HasChanged true this returns "Logo*"; the setter
                    // stores the text as given, without the asterisk.
                    return _title + "*";
                }

                return _title;
            }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public void InvokeDocumentClosed(bool result)
        {
            DocumentClosed?.Invoke(this, result);
        }
    }
}

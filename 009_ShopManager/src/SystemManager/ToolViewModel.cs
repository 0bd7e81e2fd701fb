namespace SystemManager
{
    public abstract class ToolViewModel : BaseViewModel, IToolViewModel
    {
        protected SystemManagerViewModel _workspace;

        /// <summary>
        /// The workspace is stored for derived panes to use. The base class only keeps the
        /// reference and never reads it itself.
        /// </summary>
        public ToolViewModel(SystemManagerViewModel workspace)
        {
            _workspace = workspace;
        }

        public abstract void Refresh();

        /// <summary>
        /// Panes start out shown. Hiding one only flips this flag and notifies bindings.
        /// </summary>
        private bool _isVisible = true;
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }
    }
}

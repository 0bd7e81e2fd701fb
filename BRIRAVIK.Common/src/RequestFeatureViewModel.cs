using BRIRAVIK.Common.ViewModels;

namespace BRIRAVIK.Common
{
    /// <summary>
    /// A user's request for a feature (RequestFeatureDialog): who asks, how to reach them and
    /// what they ask for. Send closes the dialog with true; UpdateHelper sends the request.
    /// </summary>
    public class RequestFeatureViewModel : CloseableViewModel
    {
        private DelegateCommand _sendCommand;

        public string Name { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string Description { get; set; }

        public DelegateCommand SendCommand => _sendCommand ?? (_sendCommand = new DelegateCommand(o => Close(true)));
    }
}

using System.Collections.Generic;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels.Edit
{
    /// <summary>
    /// Merges another component, found by its CID, into a component (MergeComponentDialog): the
    /// component is kept and the other one deleted.
    /// </summary>
    public class MergeComponentViewModel : CloseableViewModel
    {
        private string _cid;
        private DelegateCommand _mergeCommand;

        public MergeComponentViewModel(ComponentViewModel component)
        {
            Component = component;
        }

        public ComponentViewModel Component { get; }

        /// <summary>
        /// The CID of the component to merge into this one.
        /// </summary>
        public string Cid
        {
            get => _cid;
            set => SetProperty(ref _cid, value);
        }

        public DelegateCommand MergeCommand => _mergeCommand ?? (_mergeCommand = new DelegateCommand(o => CloseAfter(Merge, ResourceStrings.SaveFailed)));

        private void Merge()
        {
            var service = ServiceLocator.Instance.GetService<IComponentService>();
            var other = service.Find(new[] { new WhereCondition("cid", "CID == @cid", new Dictionary<string, object> { { "@cid", Cid } }) });
            if (other == null || other.Id == Component.Id)
                throw new KeyNotFoundException(ResourceStrings.NoMatchingResultsFound);
            service.MergeComponent(Component, other);
        }
    }
}

using System;

namespace BRIRAVIK.Common.ViewModels
{
    /// <summary>
    /// An inspection that a station offers for its machine: the inspection definition it fills in
    /// and the custom view it is shown in.
    /// </summary>
    [Serializable]
    public class MachineInspectionOption
    {
        public string Name { get; set; }

        public Guid DefinitionId { get; set; }

        /// <summary>
        /// The name of the shop's custom view.
        /// </summary>
        public string InspectionView { get; set; }
    }
}

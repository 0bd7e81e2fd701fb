using System;

namespace BRIRAVIK.Common.ViewModels
{
    [Serializable]
    public class AvailableValue
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    [Serializable]
    public class ComponentElementViewModel : ComponentDataField
    {
        /// <summary>
        /// A plain property that never notifies, so the interface does not see later changes to
        /// it. The element's id is ElementViewModel.ElementId.
        /// </summary>
        public string ElementType { get; set; }

        public ComponentElementViewModel() : base()
        {
            
        }
    }
}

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
        /// These two plain properties never notify, so the interface does not see later changes to
        /// them.
        /// </summary>
        public string ElementId { get; set; }
        public string ElementType { get; set; }

        public ComponentElementViewModel() : base()
        {
            
        }
    }
}

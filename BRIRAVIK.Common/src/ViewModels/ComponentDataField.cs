using System;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels
{
    /// <summary>
    /// An element of a component: what an element is, with the component type it belongs to, the
    /// barcode or registration property it holds, and whether it is part of the component's
    /// identity (a component is found by the elements required for uniqueness).
    /// </summary>
    [Serializable]
    public class ComponentDataField : ElementViewModel
    {
        public string ComponentTypeName { get; set; }

        public string PropertyName { get; set; }

        public bool RequiredForUniqueness { get; set; }
    }
}

using System;
using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels
{
    /// <summary>
    /// A named list of elements.
    /// </summary>
    [Serializable]
    public class ElementList : List<ElementViewModel>
    {
        public string Name { get; set; }
    }
}

using System;

namespace BRIRAVIK.Common.ViewModels
{
    /// <summary>
    /// A named group of components.
    /// </summary>
    [Serializable]
    public class ComponentGroup
    {
        public string Name { get; set; }
    }
}

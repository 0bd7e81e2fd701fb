using System;

namespace BRIRAVIK.Common.ViewModels
{
    /// <summary>
    /// The value an assembly configuration gives an element of its component.
    /// </summary>
    [Serializable]
    public class ComponentConfigurationDefault
    {
        public string ElementId { get; set; }

        public string Value { get; set; }
    }
}

using System;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels
{
    /// <summary>
    /// Base of the view models that a tree view shows as its items; they notify the tree of the
    /// changes of their properties.
    /// </summary>
    [Serializable]
    public abstract class TreeViewItemBase : ViewModelBase
    {
    }
}

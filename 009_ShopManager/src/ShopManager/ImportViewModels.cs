using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ShopManager
{
    /// <summary>
    /// One element of the file being imported (Key) and the element of this shop it is mapped to
    /// (Value; the "UNMAPPED" entry when it has none).
    /// </summary>
    public class ElementPair : MutableKeyValuePair<ElementListItem, ElementListItem>
    {
        public ElementPair()
        {
        }

        public ElementPair(ElementListItem key, ElementListItem value) : base(key, value)
        {
        }
    }

    /// <summary>
    /// The components to import (ImportComponentsDialog): their elements mapped to this shop's
    /// elements of the same component type.
    /// </summary>
    public class ImportComponentsViewModel
    {
        public List<ElementListItem> ComponentElements { get; set; } = new List<ElementListItem>();

        public ObservableCollection<ElementPair> ElementPairs { get; set; } = new ObservableCollection<ElementPair>();

        public ObservableCollection<ImportComponent> Components { get; set; } = new ObservableCollection<ImportComponent>();
    }

    /// <summary>
    /// The wheelsets to import (ImportWheelsetDialog): their elements mapped to this shop's
    /// elements of the same component type.
    /// </summary>
    public class ImportAssemblyViewModel
    {
        public List<ElementListItem> AllElements { get; set; } = new List<ElementListItem>();

        public ObservableCollection<ElementPair> ElementPairs { get; set; } = new ObservableCollection<ElementPair>();

        public ObservableCollection<UPR5AssemblyViewModel> Assemblies { get; set; } = new ObservableCollection<UPR5AssemblyViewModel>();
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Converters.Json;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using Newtonsoft.Json;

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
    /// What the component and wheelset imports share: the pairs of the file's elements with this
    /// shop's, and the save of the rows ticked for import.
    /// </summary>
    public abstract class ImportViewModelBase
    {
        private static readonly ElementListItem Unmapped = new ElementListItem(null, "UNMAPPED", null);
        private DelegateCommand _importCommand;

        public ObservableCollection<ElementPair> ElementPairs { get; set; } = new ObservableCollection<ElementPair>();

        protected abstract IEnumerable<ImportComponent> Rows { get; }

        /// <summary>
        /// Saves the ticked rows; each row's message tells whether it was imported or why not.
        /// </summary>
        public DelegateCommand ImportCommand => _importCommand ?? (_importCommand = new DelegateCommand(o =>
        {
            foreach (var row in Rows.Where(r => r.Import))
                row.Message = Save(row.Component);
        }));

        /// <summary>
        /// Pairs each element of the rows' components (and subcomponents) with this shop's element
        /// of the same type and id, or with "UNMAPPED"; returns this shop's elements to pick from.
        /// </summary>
        protected List<ElementListItem> PairElements()
        {
            var shopElements = ServiceLocator.Instance.GetService<IElementDescriptionService>().GetEditableComponentElementDescriptions(CurrentUser.AARShopCode)
                .OfType<ComponentElementDescriptionViewModel>().Select(e => new ElementListItem(e.ElementId, e.DisplayName, e.ComponentType))
                .Concat(new[] { Unmapped }).ToList();
            foreach (var key in Rows.SelectMany(r => Parts(r.Component)).SelectMany(c => c.Elements.Select(e => new ElementListItem(e.ElementId, e.DisplayName, c.ComponentType)))
                .GroupBy(k => new { k.ComponentType, k.ElementId }).Select(g => g.First()))
                ElementPairs.Add(new ElementPair(key, shopElements.FirstOrDefault(e => e.ComponentType == key.ComponentType && e.ElementId == key.ElementId) ?? Unmapped));
            return shopElements;
        }

        /// <summary>
        /// Gives the component's elements the ids they are mapped to (dropping the unmapped ones)
        /// and saves it as a new component of this shop (the file's ids, shop and customer are
        /// another's), an assembly with its subcomponents; a CID already stored is refused.
        /// </summary>
        private string Save(ComponentViewModel component)
        {
            if (ServiceLocator.Instance.GetService<IComponentService>().CidExists(null, component.Cid))
                return "CID " + component.Cid + " already exists";
            foreach (var part in Parts(component))
            {
                part.Id = null;
                part.AarShopCode = CurrentUser.AARShopCode;
                part.Customer = null;
                foreach (var element in part.Elements.ToList())
                {
                    var pair = ElementPairs.FirstOrDefault(p => p.Key.ComponentType == part.ComponentType && p.Key.ElementId == element.ElementId);
                    if (pair == null)
                        continue;
                    if (pair.Value?.ElementId == null)
                        part.Elements.Remove(element);
                    else
                    {
                        element.ElementId = pair.Value.ElementId;
                        element.DisplayName = pair.Value.DisplayName;
                    }
                }
            }
            try
            {
                var saved = component is AssemblyViewModel assembly
                    ? ServiceLocator.Instance.GetService<IAssemblyService>().Save(assembly)
                    : ServiceLocator.Instance.GetService<IComponentService>().Save(component);
                return saved ? "Imported" : "Not imported";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private static IEnumerable<ComponentViewModel> Parts(ComponentViewModel component) =>
            new[] { component }.Concat((component as AssemblyViewModel)?.SubComponents.SelectMany(Parts) ?? Enumerable.Empty<ComponentViewModel>());
    }

    /// <summary>
    /// The components to import (ImportComponentsDialog): their elements mapped to this shop's
    /// elements of the same component type.
    /// </summary>
    public class ImportComponentsViewModel : ImportViewModelBase
    {
        public List<ElementListItem> ComponentElements { get; set; } = new List<ElementListItem>();

        public ObservableCollection<ImportComponent> Components { get; set; } = new ObservableCollection<ImportComponent>();

        protected override IEnumerable<ImportComponent> Rows => Components;

        /// <summary>
        /// Reads a LORRANIA 6 JSON file (a list of components, as the assembly search exports it),
        /// each component ticked for import.
        /// </summary>
        public void Read(string file)
        {
            foreach (var component in JsonConvert.DeserializeObject<List<ComponentViewModel>>(File.ReadAllText(file), new JsonComponentViewModelConverter()))
                Components.Add(new ImportComponent { Component = component, Import = true });
            ComponentElements = PairElements();
        }
    }

    /// <summary>
    /// The wheelsets to import (ImportWheelsetDialog), each an UPR5AssemblyViewModel: their
    /// elements mapped to this shop's elements of the same component type.
    /// </summary>
    public class ImportAssemblyViewModel : ImportViewModelBase
    {
        private static readonly string[] Keys = { "ID", "ComponentID", "WIPID", "WheelsetID", "OriginalWheelsetID", "WheelNo", "ItemNo" };

        public List<ElementListItem> AllElements { get; set; } = new List<ElementListItem>();

        public ObservableCollection<ImportComponent> Assemblies { get; set; } = new ObservableCollection<ImportComponent>();

        protected override IEnumerable<ImportComponent> Rows => Assemblies;

        /// <summary>
        /// Reads a LORRANIA 5 wheelset file (as the assembly search exports it): the values of each
        /// wheelset, its axle, wheels and bearings become elements named as in the file.
        /// </summary>
        public void Read(string file)
        {
            foreach (var x in XDocument.Load(file).Root.Elements("Wheelset"))
            {
                short.TryParse((string)x.Element("MachineNo")?.Attribute("value"), out var machine);
                var wheelset = new UPR5AssemblyViewModel(CurrentUser.AARShopCode, machine, null);
                Fill(wheelset, x);
                foreach (var (name, type, position) in new[] { ("Axle", "AXLE", (string)null), ("Wheel", "WHEEL", "WheelNo"), ("Bearing", "BEARING", "ItemNo") })
                {
                    foreach (var part in x.Elements(name))
                        Fill(wheelset.CreateSubcomponentViewModel(wheelset.AarShopCode, machine, type, position == null ? (short)1 : (short)(int)part.Element(position).Attribute("value")), part);
                }
                Assemblies.Add(new ImportComponent { Component = wheelset, Import = true });
            }
            AllElements = PairElements();
        }

        private static void Fill(ComponentViewModel component, XElement x)
        {
            component.Cid = (string)x.Element("ComponentID")?.Attribute("value");
            var wipId = (string)x.Element("WIPID")?.Attribute("value");
            if (!string.IsNullOrEmpty(wipId))
                component.WipIds.Add(wipId);
            component.Elements = new ElementCollection(x.Elements().Where(e => !string.IsNullOrEmpty((string)e.Attribute("value")) && !Keys.Contains(e.Name.LocalName))
                .Select(e => new ElementViewModel { ElementId = e.Name.LocalName, DisplayName = e.Name.LocalName, Value = (string)e.Attribute("value") }));
            component.HasEdits = true;
        }
    }
}

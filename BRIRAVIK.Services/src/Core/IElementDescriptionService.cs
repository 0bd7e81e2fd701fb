using System;
using System.Collections.Generic;
using BRIRAVIK.Data;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Element descriptions of components and inspections, and the element settings of machines.
    /// </summary>
    public interface IElementDescriptionService
    {
        void CopyElementsToShop(string originalShopCode, string newShopCode);
        List<LookupItem> GetLookupsOrderedByUsage(string aarShopCode, string elementId);
        ElementViewModel GetElement(string elementId);
        /// <summary>
        /// orderBy is nullable, so a display-only element can come without an order.
        /// </summary>
        DisplayOnlyElement GetDisplayOnlyElement(string elementId, string value, string groupBy, short? orderBy);
        /// <summary>
        /// machineNumber is optional in the description lookups, while GetDefaultValue and
        /// GetMachineRequiredElements require it.
        /// </summary>
        ElementViewModel GetComponentElementDescription(string elementId, IConditionContext context, string aarShopCode, short? machineNumber = null);
        IEnumerable<ComponentElementViewModel> GetComponentElementDescriptions(IConditionContext context, string aarShopCode, string propertyName);
        IEnumerable<ComponentElementViewModel> GetComponentElementDescriptions(string componentType, IConditionContext context, string aarShopCode, short? machineNumber = null);
        IEnumerable<ComponentElementViewModel> GetComponentElementDescriptions(IConditionContext context, string aarShopCode, short? machineNumber = null);
        IEnumerable<string> GetComponentProperties(string aarShopCode, string componentType);
        IEnumerable<InspectionElementViewModel> GetInspectionElementDescriptions(IConditionContext context, string aarShopCode, short? machineNumber = null);
        IEnumerable<InspectionElementViewModel> GetComponentInspectionElementDescriptions(string definitionName, IConditionContext context, string aarShopCode, short? machineNumber = null);
        /// <summary>
        /// params: pass one or more components, or an array of them.
        /// </summary>
        IEnumerable<ComponentInspectionElementViewModel> GetComponentInspectionElements(params ComponentViewModel[] components);
        IEnumerable<InspectionElementViewModel> GetMachineInspectionElementDescriptions(Guid definition, IConditionContext context, string aarShopCode, short? machineNumber = null);
        /// <summary>
        /// Takes the data entity rather than a view model, and needs a condition context like the
        /// other lookups.
        /// </summary>
        InspectionElementViewModel GetInspectionElement(Data.InspectionElementDescription e, IConditionContext context, bool enforceRequirement);
        string GetDefaultValue(string elementId, string aarShopCode, short machineNumber);
        /// <summary>
        /// A batch form and a single form of the same setting; IComponentInspectionService offers
        /// the batch form too.
        /// </summary>
        void SetElementMachineSettings(IEnumerable<ElementMachineSetting> settings);
        void SetElementMachineSettings(ElementMachineSetting s);
        IEnumerable<string> GetMachineRequiredElements(string aarShopCode, short machineNumber);
        bool InUse(string elementId, string aarShopcode);
        /// <summary>
        /// Without a component type name, the call is made with null.
        /// </summary>
        IEnumerable<ElementDescriptionViewModel> GetEditableComponentElementDescriptions(string aarShopCode, string componentTypeName = null);
        IEnumerable<ElementDescriptionViewModel> GetEditableInspectionElementDescriptions(string aarShopCode);
        ElementDescriptionViewModel GetEditableComponentElementDescription(string elementId, string aarShopCode);
        void SaveEditableElementDescription(ElementDescriptionViewModel e, bool isNew, string shopCode);
        void SaveEditableElementDescriptions(IEnumerable<ElementDescriptionViewModel> elements);
        IEnumerable<string> GetComponentElementDescriptionPropertyNames();
        void Delete(ComponentElementDescriptionViewModel elem);
    }
}

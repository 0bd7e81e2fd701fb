using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Components and component types: reading, saving, validation, scrap, dispositions, recalls, business rules, notes, attachments and searches.
    /// </summary>
    public interface IComponentService : ISearchService
    {
        /// <summary>
        /// The key and the given fields of the items that meet the conditions, a page of them;
        /// a field's MatchesSearchCriteria tells whether its value contains startsWith.
        /// </summary>
        IEnumerable<QueryResultViewModel> GetQueryResults(string componentType, IEnumerable<WhereCondition> whereConditions, IReadOnlyList<SelectField> resultFields, int skip = 0, int take = int.MaxValue, string orderBy = null, string startsWith = null);
        /// <summary>
        /// Each check has a single form with an optional component id and a batch form that returns
        /// a dictionary of string to bool.
        /// </summary>
        bool WipIdExists(Guid? id, string wipId);
        Dictionary<string, bool> WipIdExists(IEnumerable<string> wipIds);
        bool CidExists(Guid? id, string cid);
        Dictionary<string, bool> CidExists(IEnumerable<string> cids);
        bool IsRemount(Guid componentId);
        int? IsDemount(Guid componentId);
        /// <summary>
        /// Two forms: one returns a component view model, the other a flag with the details through
        /// the out parameter.
        /// </summary>
        ComponentViewModel HasUniquenessConflicts(ComponentViewModel comp);
        bool HasUniquenessConflicts(ComponentViewModel componentVm, out string details);
        RecallModel GetRecall(ComponentViewModel component, bool refresh = false);
        void SaveNote(NoteViewModel note);
        void RemoveNote(NoteViewModel note);
        IEnumerable<RegistrationViewModel> GetRegistrations(RegistrationStatus status);
        IEnumerable<RegistrationViewModel> GetRegistrations(IEnumerable<Guid> componentIds);
        bool SaveRegistration(RegistrationViewModel registration);
        IEnumerable<Guid> RegisterMultiple(IEnumerable<Guid> ids, bool reRegister = true);
        bool Save(ComponentInspectionViewModel inspectionVm);
        ComponentInspectionViewModel FindComponentInspection(Guid id);
        void UploadAttachment(AttachmentViewModel vm, MemoryStream stream, bool overwriteIfExists);
        List<AttachmentViewModel> GetAttachments(Guid componentID);
        void DeleteAttachment(Guid id);
        MemoryStream DownloadAttachment(Guid attachmentID);
        List<ComponentTypeViewModel> GetAssemblyTypes();
        List<ComponentTypeViewModel> GetSubComponentTypes(string assemblyType, bool recursive = false);
        List<ComponentTypeViewModel> GetSubComponentTypes();
        void RemoveBusinessRules(ViewModels.BusinessRule ruleViewModel);
        IEnumerable<ComponentViewModel> FindByDate(string AarShopcode, string componentType, DateTime? startDate, DateTime? endDate);
        IEnumerable<ComponentViewModel> FindMostRecent(int counter);
        IEnumerable<ComponentViewModel> FindMostRecent(string componentType, int counter);
        ComponentViewModel FindByWipid(string aarShopCode, string wipId);
        ComponentViewModel FindByCid(string aarShopCode, string cid);
        IEnumerable<ComponentViewModel> WhereWipId(string aarShopCode, string wipId);
        IEnumerable<ComponentViewModel> GetByShipmentId(Guid shipmentId);
        IEnumerable<ComponentViewModel> GetByLocationId(int locationId);
        /// <summary>
        /// Three forms: the last inspection of any definition, or of one definition chosen by name
        /// or by id.
        /// </summary>
        ComponentInspectionViewModel GetLastInspection(Guid componentId);
        ComponentInspectionViewModel GetLastInspection(Guid componentId, string inspectionDefinition);
        ComponentInspectionViewModel GetLastInspection(Guid componentId, Guid inspectionDefinitionId);
        /// <summary>
        /// MountData is written fully qualified in these members.
        /// </summary>
        BRIRAVIK.Services.ViewModels.MountData GetMountData(Guid mountId);
        IEnumerable<BRIRAVIK.Services.ViewModels.MountData> GetComponentMountData(ComponentViewModel component);
        void SplitComponent(Guid assemblyId, ComponentViewModel component, List<BRIRAVIK.Services.ViewModels.MountData> mountDataList = null, List<ComponentInspectionViewModel> inspectionList = null);
        bool SaveWithMultipleInspections(ComponentViewModel componentVm, IEnumerable<ComponentInspectionViewModel> inspectionVms);
        bool Delete(ComponentViewModel component);
        /// <summary>
        /// The definition is chosen by name here, whereas
        /// IComponentInspectionService.GetLastInspectionValues takes it by id.
        /// </summary>
        IEnumerable<InspectionElementViewModel> GetLastInspectionValues(Guid componentId, IEnumerable<InspectionElementViewModel> elements, string definition);
        IEnumerable<HistoryInspection> GetInspections(Guid componentId);
        IEnumerable<ScrapReason> GetScrapReasons(string componentType);
        IEnumerable<ScrapReason> GetScrapReasons();
        IEnumerable<BRIRAVIK.Services.ViewModels.ComponentDisposition> GetDispositions(string componentType);
        IEnumerable<BRIRAVIK.Services.ViewModels.ComponentDisposition> GetDispositions();
        List<string> GetLubricantTypes();
        IEnumerable<BusinessRule> GetBusinessRules(string componentTypeName);
        IEnumerable<BusinessRule> GetBusinessRules();
        bool IsRecallsTableUpToDate();
        IEnumerable<RecallDefinitionViewModel> GetRecallDefinitions(string componentType);
        IEnumerable<RecallDefinitionViewModel> GetRecallDefinitions();
        IEnumerable<BusinessRule> GetBusinessRules(ComponentViewModel componentViewModel);
        ComponentTypeViewModel GetComponentType(string componentTypeName);
        IEnumerable<ComponentTypeViewModel> GetComponentTypes();
        void SaveComponentTypes(IEnumerable<ComponentTypeViewModel> componentTypes);
        IEnumerable<ComponentTypeViewModel> GetMountableComponentTypes();
        /// <summary>
        /// Find has four forms: a key of any type, many ids, where conditions (one result) and
        /// element values (a list).
        /// </summary>
        ComponentViewModel Find(object keyValue);
        IEnumerable<ComponentViewModel> Find(IEnumerable<Guid> ids);
        string GetComponentType(Guid id);
        ComponentViewModel Find(IEnumerable<WhereCondition> whereConditions);
        bool HasParent(Guid id);
        IEnumerable<ComponentViewModel> FindAssemblies(string searchText);
        /// <summary>
        /// FindKeys and Count take the same kind of where conditions as Find, and return ids or an
        /// int instead of view models.
        /// </summary>
        IEnumerable<Guid> FindKeys(IEnumerable<WhereCondition> whereConditions);
        int Count(IEnumerable<WhereCondition> whereConditions);
        List<ComponentViewModel> Find(IEnumerable<ComponentElementViewModel> elements);
        IEnumerable<ComponentViewModel> FindBySerialNumber(string AarShopcode, string componentType, string serialNumber, string elementId);
        List<string> ValidateWipId(string componentType, string NewWipId);
        List<string> ValidateCid(string componentType, string cid);
        DateTime GetFirstComponentCreated();
        ComponentViewModel GetFirstComponentByType(string ComponentTypeName);
        List<ScrapReason> GetScrapReasonsOrderedByUsage(string componentType);
        void SaveDisposition(ViewModels.ComponentDisposition dispositionViewModel);
        /// <summary>
        /// MergeBusinessRules returns a list of strings, while MergeRecalls returns an int.
        /// </summary>
        List<string> MergeBusinessRules(List<ViewModels.BusinessRule> businessRules);
        int MergeRecalls(List<RecallDefinitionViewModel> recallsList);
        List<ComponentHistoryItem> GetCompleteHistory(Guid? componentId);
        void MergeComponent(ComponentViewModel componentToKeep, ComponentViewModel componentToDelete);
        /// <summary>
        /// The inspection is optional here; SaveWithMultipleInspections takes several at once.
        /// </summary>
        bool Save(ComponentViewModel componentVm, ComponentInspectionViewModel inspectionVm = null);
        void SaveBusinessRules(string componentType, BRIRAVIK.Services.ViewModels.BusinessRule ruleViewModel);
        void RemoveRecall(RecallDefinitionViewModel recallViewModel);
        void SaveRecalls(string componentType, RecallDefinitionViewModel recallViewModel);
        void SaveComponentType(ComponentTypeViewModel componentViewModel, int? imageId);
        bool IsComponentInUse(string componentName);
        void RemoveComponentType(string componentName);
        void RemoveScrapReason(ScrapReason scrapReasonViewModel);
        void SaveScrapOrder(string componentType, ObservableCollection<ScrapReason> sortOrderList);
        void SaveScrapReason(ScrapReason scrapReasonViewModel);
        void SaveScrapReasons(IEnumerable<ScrapReason> scrapReasonViewModels);
    }
}

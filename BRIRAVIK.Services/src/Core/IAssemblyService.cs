using System;
using System.Collections.Generic;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Assemblies (a parent component with its mounted subcomponents): reading, saving, mounting and demounting, associations, histories and searches.
    /// </summary>
    public interface IAssemblyService : ISearchService
    {
        /// <summary>
        /// The key and the given fields of the items that meet the conditions, a page of them;
        /// a field's MatchesSearchCriteria tells whether its value contains startsWith.
        /// </summary>
        IEnumerable<QueryResultViewModel> GetQueryResults(string componentType, IEnumerable<WhereCondition> whereConditions, IReadOnlyList<SelectField> resultFields, int skip = 0, int take = int.MaxValue, string orderBy = null, string startsWith = null);
        /// <summary>
        /// Fully qualified names pin the view-model type even though other imported namespaces are
        /// in scope.
        /// </summary>
        BRIRAVIK.Services.ViewModels.Lorrania5WheelsetList GetLorrania5WheelsetForExport(System.Collections.Generic.IEnumerable<System.Guid> ids);
        bool Demount(MountedComponentViewModel component);
        bool RemoveComponent(Guid componentId, Guid parentId);
        bool Demount(AssemblyViewModel assemblyVM);
        bool CanRestoreDemount(MountedComponentViewModel component);
        bool Restore(MountedComponentViewModel component);
        ComponentViewModel GetSubComponent(Guid assemblyId, Guid componentId);
        /// <summary>
        /// Takes a DateTime range, whereas the purge methods below take DateTimeOffset. Leaving
        /// take null puts no cap on the count.
        /// </summary>
        IEnumerable<DemountLogItem> DemountHistory(string aarShopCode, short machineNo, DateTime startDate, DateTime endDate, string componentType, int skip=0, int? take = null);
        IEnumerable<BoringMillTrendPoint> GetBoringMillTrend(int skip, int take, int? boringMillMachine = null, int? wheelPressMachine = null);
        IEnumerable<RecentAssemblyItem> RecentAssemblies(int count, string aarShopCode, short machineNumber);
        bool RemoveSubcomponent(Guid assemblyId, Guid componentId);
        /// <summary>
        /// reRegister defaults to true, so callers have to opt out of registering again.
        /// </summary>
        IEnumerable<Guid> RegisterMultiple(IEnumerable<Guid> ids, bool reRegister = true);
        bool SaveWorkOrder(ViewModels.WorkOrder workOrder);
        bool RemoveWorkOrder(ViewModels.WorkOrder workOrder);
        AssemblyInspectionViewModel GetLastInspection(Guid assemblyId);
        AssemblyInspectionViewModel GetLastInspection(Guid assemblyId, string definitionName);
        AssemblyInspectionViewModel GetLastInspection(Guid assemblyId, Guid definitionId);
        AssemblyViewModel Find(IEnumerable<WhereCondition> whereConditions);
        AssemblyViewModel Find(string componentType, IEnumerable<ComponentElementViewModel> elements);
        IEnumerable<Guid> FindKeys(IEnumerable<WhereCondition> whereConditions);
        /// <summary>
        /// Takes the same conditions as FindKeys and Find, so it can size a result before fetching
        /// it.
        /// </summary>
        int Count(IEnumerable<WhereCondition> whereConditions);
        IEnumerable<BRIRAVIK.Services.ViewModels.AuditTransaction> GetAuditArchive(DateTime? startTime = null, DateTime? endTime = null);
        IEnumerable<BRIRAVIK.Services.ViewModels.AuditTransaction> GetAuditHistory(Guid assemblyId);
        IEnumerable<BRIRAVIK.Services.ViewModels.WorkOrder> GetWorkOrders(string aarShopCode, bool onlyActive = false, int? skip = 0, int? take = null);
        BRIRAVIK.Services.ViewModels.WorkOrder GetWorkOrder(Guid key);
        /// <summary>
        /// Takes the same cut-off type as PurgeMountData, so one value can be counted first and
        /// then purged.
        /// </summary>
        int GetPurgeableCount(DateTimeOffset purgeBefore);
        void PurgeMountData(DateTimeOffset purgeBefore);
        void Delete(ViewModels.AssemblyViewModel assembly, bool deleteSubcomponents);
        /// <summary>
        /// The skip and take here have no defaults. GetQueryResults instead defaults to 0 and
        /// int.MaxValue, which returns every row.
        /// </summary>
        IEnumerable<ViewModels.AssemblyViewModel> Find(List<WhereCondition> whereConditions, int skip, int take, string orderBy, string searchText = null);
        IEnumerable<MountHistoryItem> GetMountHistory(Guid assemblyId);
        /// <summary>
        /// String and Int16 are the same types as string and short, so this matches
        /// DemountHistory's parameters.
        /// </summary>
        IEnumerable<PressLogItem> MountHistory(String aarShopCode, Int16 machineNo, DateTime startDate, DateTime endDate, String componentType, int skip = 0, int? take = null);
        void UpdateMountDataReviewers(List<BRIRAVIK.Services.ViewModels.MountData> mountDatas);
        bool Save(AssemblyViewModel assemblyVm, AssemblyInspectionViewModel inspectionVm = null);
        /// <summary>
        /// details is an out parameter, so it always has a value when the method returns, even with
        /// no conflict.
        /// </summary>
        bool HasUniquenessConflicts(AssemblyViewModel assemblyVm, out Tuple<string, string> details);
        bool CidExists(string cid);
        IEnumerable<ComponentInspectionViewModel> GetSubInspections(string assemblyInspection, Guid assemblyId);
        /// <summary>
        /// inspections is passed by ref, so the implementation can replace the caller's list as
        /// well as fill it.
        /// </summary>
        void GetSubInspections(string assemblyInspection, AssemblyViewModel assemblyVm, ref ComponentInspectionList inspections);
        AssemblyInspectionViewModel FindAssemblyInspection(Guid id);
        bool WorkOrderSequenceInUse(Guid workOrderId, int sequenceNumber);
        IEnumerable<HistoryInspection> GetInspections(Guid wheelsetId);
        /// <summary>
        /// Accepts any argument. A value whose type no other overload takes binds here instead of
        /// failing to compile. A List&lt;Guid&gt; binds to the IEnumerable&lt;Guid&gt; overload,
        /// and a List&lt;WhereCondition&gt; binds to the IEnumerable&lt;WhereCondition&gt;
        /// overload, because those are closer matches than object.
        /// </summary>
        AssemblyViewModel Find(object keyValue);
        IEnumerable<AssemblyViewModel> Find(IEnumerable<Guid> ids);
        AssemblyViewModel FindByCid(string cid);
        AssemblyViewModel FindByWipid(string aarShopCode, string wipId);
        IEnumerable<AssemblyViewModel> GetByWipId(string aarShopCode, string wipId);
        IEnumerable<AssemblyViewModel> GetByShipmentId(Guid shipmentId);
        /// <summary>
        /// The nullable return lets a missing CID come back as null rather than an empty Guid.
        /// </summary>
        Guid? GetIdByCid(string cid);
        AssemblyViewModel FindWithDemounted(object keyValue);
        IEnumerable<AssemblyViewModel> FindMostRecent(string shopCode, int counter);
        bool DeleteAssociation(AssociationViewModel association);
        bool SaveAssociation(AssociationViewModel association);
        AssociationViewModel GetAssociation(Guid associationId);
        bool ComponentAssociationAvailable();
        List<AssociationViewModel> GetAssociationHistory(Guid assemblyId);
        List<AssociationViewModel> GetAssociationsInProcess();
        string GetAssociationPosition(ComponentViewModel component);
        List<AssociationPosition> GetAssociationPositions();
        bool SaveRegistration(RegistrationViewModel registration);
        IEnumerable<AssemblyViewModel> FindMostRecent(string shopCode, string componentType, int counter);
        IEnumerable<HistoryItem> WheelPressHistory(string shopCode, short machineNumber, DateTime startDate, DateTime endDate);
        IEnumerable<HistoryItem> WheelPressHistory(List<WhereCondition> whereConditions);
        DateTime? GetPreviousMountDate(string aarShopCode, short machineNumber, DateTime currentDate);
        DateTime? GetNextMountDate(string aarShopCode, short machineNumber, DateTime currentDate);
        IEnumerable<AssemblyViewModel> GetWheelsetsByMountDate(string shopCode, short machineNumber, DateTime startDate, DateTime endDate);
        IEnumerable<AssemblyViewModel> GetAssemblies(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy = null, int? index = null, int? count = null);
        IEnumerable<AssemblyViewModel> GetAssemblies(string aarShopCode, string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy = null, int? index = null, int? count = null);
    }
}

using System;
using System.Collections.Generic;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Queues of components waiting at a machine, and queue searches.
    /// </summary>
    public interface IQueueService : ISearchService
    {
        List<QueueViewModel> GetAllQueues();
        List<QueueViewModel> GetAllQueues(string componentType);
        QueueViewModel Find(Guid keyValue);
        void RemoveComponent(Guid queueId, Guid componentId);
        void SaveQueue(QueueViewModel vm);
        void RemoveQueue(QueueViewModel vm);
        IEnumerable<QueryResultViewModel> GetQueuedComponents(Guid queueId, ComponentTypeViewModel componentType, IReadOnlyList<SelectField> searchFields);
        /// <summary>
        /// nextComponent is optional and null by default.
        /// </summary>
        void Push(Guid queueId, Guid componentId, Guid? nextComponent = null);
        /// <summary>
        /// The component to pop is chosen by an optional position here, and by an optional
        /// component id in Pop.
        /// </summary>
        ComponentViewModel GetComponentToPop(Guid queueId, ComponentTypeViewModel componentType, short? position = null);
        ComponentViewModel Pop(Guid queueId, ComponentTypeViewModel componentType, Guid? specificComponent = null);
        /// <summary>
        /// Moves by component id within one queue, one place at a time.
        /// </summary>
        void MoveUp(Guid queueId, Guid componentId);
        void MoveDown(Guid queueId, Guid componentId);
        QueueViewModel GetQueueFromComponent(Guid componentId);
        /// <summary>
        /// Takes the component type by name, whereas the queue reads take a ComponentTypeViewModel.
        /// </summary>
        string GetKeySelector(string componentType);
    }
}

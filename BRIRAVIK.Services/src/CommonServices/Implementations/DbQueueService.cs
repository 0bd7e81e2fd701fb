/*
 * Keeps named queues and, for each queue, an ordered list of components stored as a doubly linked
 * chain of ComponentQueue rows. The head has no PreviousComponentId and the tail has no
 * NextComponentId. Push, Pop, RemoveComponent, MoveUp and MoveDown rewrite the links of the
 * affected row and its neighbours and save them in one SaveChanges. GetQueuedComponents walks the
 * chain from the head to number the positions. The search members run dynamic LINQ predicates over
 * v_ComponentQueues and project to Component or Assembly rows. They hand work to the assembly
 * service when the component type has sub-types, and to the component service otherwise. Data
 * access runs in a context that the calling method opens and disposes, so nothing is held between
 * calls.
 */
using ALRATRA.Logging;
using System;
using System.Data.Entity;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using System.Collections.Generic;
using System.Linq.Expressions;
using BRIRAVIK.Services.Search;
using System.Threading.Tasks;
using System.Linq.Dynamic.Core;
using System.Diagnostics;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services;
using BRIRAVIK.Security;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
	/// <summary>
	/// Has no fields. Other services are looked up through ServiceLocator at each call, so an
	/// instance can be created freely and shared.
	/// </summary>
	public class DbQueueService : IQueueService, ISearchService
	{
		public List<QueueViewModel> GetAllQueues() 
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				try
				{
					return db.Queues
						.Select(q => new QueueViewModel() { Description = q.Description, Name = q.Name, Id = q.Id, ComponentType = q.ComponentType })
						.OrderBy(q => q.Name)
						.ToList();
				}
				catch (Exception e)
				{
					// If the query with ComponentType fails, the error is logged and the query
					// runs again without that column. Queues are still listed, but their
					// ComponentType is left unset.
					Logger.LogException(e);
					return db.Queues
						.Select(q => new QueueViewModel() { Description = q.Description, Name = q.Name, Id = q.Id })
						.OrderBy(q => q.Name)
						.ToList();
				}
			}
		}

		public List<QueueViewModel> GetAllQueues(string componentType)
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				try
				{
					return db.Queues
						.Where(q => q.ComponentType == componentType)
						.Select(q => new QueueViewModel() { Description = q.Description, Name = q.Name, Id = q.Id, ComponentType = q.ComponentType })
						.OrderBy(q => q.Name)
						.ToList();
				}
				catch (Exception e)
				{
					// Unlike the overload without a filter, a failure here returns null rather
					// than an empty list, so callers must check for null.
					Logger.LogException(e);
					return null;
				}
			}
		}

		/// <summary>
		/// Returns null both when no queue has the id and when the query fails.
		/// </summary>
		public QueueViewModel Find(Guid keyValue) 
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				try
				{
					return db.Queues
						.Where(q => q.Id == keyValue)
						.Select(q => new QueueViewModel() { Description = q.Description, Name = q.Name, Id = q.Id, ComponentType = q.ComponentType })
						.FirstOrDefault();
				}
				catch (Exception e)
				{
					Logger.LogException(e);
					return null;
				}
			}
		}

		public void RemoveComponent(Guid queueId, Guid componentId)
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				try
				{
					// Errors in this method are logged and swallowed, and an id that is not in the
					// queue is a silent no-op.
					ComponentQueue component = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == componentId);
					if (component != null)
					{
						ComponentQueue prev = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == component.PreviousComponentId);
						ComponentQueue next = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == component.NextComponentId);
						// Splices the neighbours around the removed row. For A→B→C, removing B
						// sets A.next to C and C.prev to A. Removing the head or tail leaves the
						// new end with a null link.
						if (prev != null)
							prev.NextComponentId = next?.ComponentId;
						if (next != null)
							next.PreviousComponentId = prev?.ComponentId;
						db.ComponentQueues.Remove(component);
						db.SaveChanges();
					}
				}
				catch (Exception e)
				{
					Logger.LogException(e);
				}
			}
		}

		public void SaveQueue(QueueViewModel vm)
		{
			if (vm == null) return;

			using (LORRANIA6Entities db = Database.getEntities())
			{
				try
				{
					Queue q = db.Queues.FirstOrDefault(qu => qu.Id == vm.Id);
					// A new queue (no id), or an id with no matching queue, creates a new queue.
					if (q == null)
					{
						q = new Queue();
						db.Queues.Add(q);
					}
					// A rename of an existing queue also rewrites the two resource strings keyed
					// by its id, by plain substring replacement. For example, old name "Inbound",
					// new name "Receiving" and value "Inbound queue" give "Receiving queue".
					if (vm.Id.HasValue && q.Name != vm.Name)
					{
						//update resource name for filters on components in the queue
						try
						{
							var resource = db.ResourceStringValues.FirstOrDefault(r => r.ResourceName == $"QueryName_{vm.Id}");
							if (resource != null)
								resource.Value = resource.Value.Replace(q.Name, vm.Name);
							var fullnameResource = db.ResourceStringValues.FirstOrDefault(r => r.ResourceName == $"QueryFullName_{vm.Id}");
							if (fullnameResource != null)
								fullnameResource.Value = fullnameResource.Value.Replace(q.Name, vm.Name);
						}
						catch (Exception e)
						{
							// A failure while updating resources is logged only, so the queue
							// itself is still renamed and saved.
							Logger.LogException(e);
						}
					}
					q.ComponentType = vm.ComponentType;
					q.Name = vm.Name;
					q.Description = vm.Description;
					db.SaveChanges();
					// The store makes a new queue's id; a later save of the same view model updates it.
					vm.Id = q.Id;
				}
				catch (Exception e)
				{
					// Errors are logged and rethrown, so the caller sees a failed save.
					Logger.LogException(e);
					throw;
				}
			}
		}

		public void RemoveQueue(QueueViewModel vm)
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				try
				{
					// An id with no matching queue is a no-op. Store errors are logged and
					// rethrown.
					Queue q = db.Queues.FirstOrDefault(qu => qu.Id == vm.Id);
					if (q != null)
					{
						db.Queues.Remove(q);
						db.SaveChanges();
					}
				}
				catch (Exception e)
				{
					Logger.LogException(e);
					throw;
				}
			}
		}

		public IEnumerable<QueryResultViewModel> GetQueuedComponents(Guid queueId, ComponentTypeViewModel componentType, IReadOnlyList<SelectField> searchFields)
		{
			// The work runs on a thread-pool task, and this method blocks on Result, so callers
			// wait synchronously. Because every exception is caught inside the task, Result yields
			// either the list or null and never a faulted task.
			var task = Task.Run(() =>
			{
				try
				{
					// With no requested fields, one visible column is used: the component's
					// last-modified time, formatted with "g".
					if (searchFields == null || searchFields.Count() == 0)
					{
						searchFields = new List<SelectField>
						{
							new SelectField
							{
								FormatString = "g",
								Hidden = false,
								Id = "lastmodified",
								Selector = "Component.LastModified"
							}
						};
					}

					List<QueryResultViewModel> all;

					// Types with sub-types are assemblies. Their rows reach the queue link through
					// Component, while plain components have ComponentQueues directly. Both
					// branches fetch every match, from 0 to int.MaxValue, because the queue order
					// is applied afterwards.
					if (componentType.SubComponentTypes.Any())
					{
						var whereClause = $"Component.ComponentQueues.Any(QueueId = @id)";
						var valueParameters = new Dictionary<string, object> { { "@id", queueId } };

						var wheres = new List<WhereCondition> {
							new WhereCondition("byQueueId", whereClause, valueParameters, JoinType.Inner)
						};
						all = ServiceLocator.Instance.GetService<IAssemblyService>().GetQueryResults(componentType?.Name, wheres, searchFields, 0, int.MaxValue).ToList();
					}
					else
					{
						var whereClause = $"ComponentQueues.Any(QueueId = @id)";
						var valueParameters = new Dictionary<string, object> { { "@id", queueId } };
					
						var wheres = new List<WhereCondition> {
							new WhereCondition("byQueueId", whereClause, valueParameters, JoinType.Inner)
						};
						all = ServiceLocator.Instance.GetService<IComponentService>().GetQueryResults(componentType?.Name, wheres, searchFields, 0, int.MaxValue).ToList();
					}

					using (LORRANIA6Entities db = Database.getEntities())
					{
						var results = new List<QueryResultViewModel>();

						var queueComponents = db.v_ComponentQueues.Where(cq => cq.QueueId == queueId).ToList();
						// The head is the row with no predecessor. An empty queue has no head and
						// yields an empty list.
						var currentItem = queueComponents.FirstOrDefault(cq => !cq.PreviousComponentId.HasValue);
						if (currentItem != null)
						{

							// Positions are 1-based and follow the links, not the stored order.
							// For the chain X→Y→Z, X gets 1, Y gets 2 and Z gets 3. Keys are
							// matched as strings because the result key and ComponentId are
							// compared through ToString.
							short pos = 1;
							var comp = all.FirstOrDefault(r => r.Key.ToString() == currentItem.ComponentId.ToString());
							comp.Index = pos;
							results.Add(comp);
							while (currentItem.NextComponentId.HasValue)
							{
								pos++;
								currentItem = queueComponents.FirstOrDefault(cq => cq.ComponentId == currentItem.NextComponentId);
								comp = all.FirstOrDefault(r => r.Key.ToString() == currentItem.ComponentId.ToString());
								comp.Index = pos;
								results.Add(comp);
							}
						}
					
						// The list is already in link order. The sort by Index keeps that order
						// and returns a lazily ordered sequence.
						return results.OrderBy(r => r.Index);
					}
				}
				catch (Exception e)
				{
					Logger.LogError($"Unable to retrieve queued components from {componentType.Name} - {queueId}");
					Logger.LogException(e);
					return null;
				}
			});
			return task.Result;
		}

		public void Push(Guid queueId, Guid componentId, Guid? nextComponent = null)
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				// A component already in the queue is not added again, so each component appears
				// at most once per queue through Push. Store errors propagate to the caller.
				if (db.ComponentQueues.Any(q => q.QueueId == queueId && q.ComponentId == componentId))
					return;

				// Finds the row whose NextComponentId equals nextComponent. With the default null
				// this is the tail, so the new item is appended at the end. On an empty queue
				// nothing matches and the new row becomes the head with no links. Inserting before
				// the head also matches nothing, and the new row becomes the new head.
				ComponentQueue next = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.NextComponentId == nextComponent);
				// This is the row that will come after the new item. With the default null, no row
				// has that id, so the new item has no successor. For A→B→C with nextComponent C,
				// the anchor is B and the following row is C, so the result is A→B→X→C.
				ComponentQueue following = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == nextComponent);
				ComponentQueue cmp = new ComponentQueue()
				{
					QueueId = queueId,
					ComponentId = componentId,
					PreviousComponentId = next?.ComponentId,
					NextComponentId = following?.ComponentId,
					Timestamp = DateTimeOffset.Now,
				};
				// The anchor row is linked forward and the following row back to the new item
				// before all changes are saved together in one SaveChanges.
				if (next != null)
					next.NextComponentId = componentId;
				if (following != null)
					following.PreviousComponentId = componentId;

				db.ComponentQueues.Add(cmp);
				db.SaveChanges();
			}
		}

		public ComponentViewModel GetComponentToPop(Guid queueId, ComponentTypeViewModel componentType, short? position = null)
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				ComponentViewModel cvm = null;
				// The head of the queue is the row with no predecessor. An empty queue returns
				// null.
				ComponentQueue comp = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.PreviousComponentId == null);
				if (comp != null)
				{
					// With a position above 1, the lookup follows the head's successor once. A
					// null position compares as not greater than 1 and keeps the head. Nothing is
					// removed here; the row stays queued.
					if(position > 1)
					{
						comp = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.PreviousComponentId == comp.ComponentId);
						if (comp == null)
							return null;
					}
					// Without a given type, the type is read from the component's own
					// ComponentTypeName. That type then decides which service builds the view
					// model.
					if (componentType == null)
						componentType = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(db.Components.FirstOrDefault(c => c.ID == comp.ComponentId).ComponentTypeName);
					if (componentType.SubComponentTypes.Any())
					{
						cvm = ServiceLocator.Instance.GetService<IAssemblyService>().Find(comp?.ComponentId);
					}
					else
					{
						cvm = ServiceLocator.Instance.GetService<IComponentService>().Find(comp?.ComponentId);
					}
				}
				return cvm;
			}
		}
		public ComponentViewModel Pop(Guid queueId, ComponentTypeViewModel componentType, Guid? specificComponent = null) 
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				ComponentViewModel cvm = null;
				// One query serves both modes: the named component when specificComponent is set,
				// otherwise the head.
				ComponentQueue comp = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && 
				((specificComponent != null && cq.ComponentId == specificComponent) ||
				(specificComponent == null && cq.PreviousComponentId == null)));
				if (comp != null)
				{
					ComponentQueue next = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == comp.NextComponentId);
					ComponentQueue prev = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == comp.PreviousComponentId);
					// Splices the neighbours around the popped row. For A→B→C, popping B sets
					// C.prev to A and A.next to C.
					if (next != null)
					{
						next.PreviousComponentId = prev?.ComponentId;
					}
					if (prev != null)
					{
						prev.NextComponentId = next?.ComponentId;
					}
					// The view model is loaded before the queue row is removed. The component
					// itself is not deleted, only its place in this queue.
					if (componentType.SubComponentTypes.Any())
					{
						cvm = ServiceLocator.Instance.GetService<IAssemblyService>().Find(comp.ComponentId);
					}
					else
					{
						cvm = ServiceLocator.Instance.GetService<IComponentService>().Find(comp.ComponentId);
					}
					db.ComponentQueues.Remove(comp);
					db.SaveChanges();
				}
				return cvm;
			}

		}
		public void MoveUp(Guid queueId, Guid componentId) 
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				ComponentQueue comp = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == componentId);
				// The item swaps places with its predecessor. If it is already the head, up1 is
				// null and nothing changes.
				ComponentQueue up1 = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == comp.PreviousComponentId);
				if (up1 == null)
					return;
				ComponentQueue up2 = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == up1.PreviousComponentId);
				ComponentQueue next = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == comp.NextComponentId);

				if (up2 != null)
					up2.NextComponentId = comp.ComponentId;
				if (up1 != null)
				{
					up1.PreviousComponentId = comp.ComponentId;
					up1.NextComponentId = comp.NextComponentId;
				}
				comp.PreviousComponentId = up2?.ComponentId;
				comp.NextComponentId = up1.ComponentId;
				if (next != null)
					next.PreviousComponentId = up1.ComponentId;

				db.SaveChanges();
			}
		}
		public void MoveDown(Guid queueId, Guid componentId) 
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				ComponentQueue comp = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == componentId);
				// The item swaps places with its successor. At the tail, next1 is null and nothing
				// changes.
				ComponentQueue next1 = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == comp.NextComponentId);
				if (next1 == null)
					return;
				ComponentQueue next2 = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == next1.NextComponentId);
				ComponentQueue prev = db.ComponentQueues.FirstOrDefault(cq => cq.QueueId == queueId && cq.ComponentId == comp.PreviousComponentId);

				if (prev != null)
					prev.NextComponentId = next1.ComponentId;
				comp.PreviousComponentId = next1.ComponentId;
				comp.NextComponentId = next1.NextComponentId;
				if (next1 != null)
				{
					next1.PreviousComponentId = prev?.ComponentId;
					next1.NextComponentId = comp.ComponentId;
				}
				if (next2 != null)
					next2.PreviousComponentId = comp.ComponentId;

				db.SaveChanges();
			}
		}

		public QueueViewModel GetQueueFromComponent(Guid componentId)
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				try
				{
					QueueViewModel vm = null;
					// When the component sits in several queues, the first match found is
					// returned. A component in no queue, or a failed query, gives null.
					Queue q = db.Queues.FirstOrDefault(qu => qu.ComponentQueues.Any(cq => cq.ComponentId == componentId));
					if(q != null)
						vm = new QueueViewModel() { Description = q.Description, Name = q.Name, Id = q.Id, ComponentType = q.ComponentType };
					return vm;
				}
				catch (Exception e)
				{
					Logger.LogException(e);
					return null;
				}
			}

		}
		#region ISearchService

		/// <summary>
		/// This is the key property of v_ComponentQueues rows, as returned by GetKeys.
		/// </summary>
		public string KeySelector => "ComponentId";

		/// <summary>
		/// Types with sub-types use the assembly service. Every other type, including one the
		/// component service cannot resolve, uses the component service. The next three methods
		/// choose their delegate in the same way.
		/// </summary>
		public IEnumerable<FieldDefinition> GetDateFields(string componentType)
		{
			var type = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(componentType);
			if (type != null && type.SubComponentTypes.Any())
			{
				return ServiceLocator.Instance.GetService<IAssemblyService>().GetDateFields(componentType);
			}
			else
			{
				return ServiceLocator.Instance.GetService<IComponentService>().GetDateFields(componentType);
			}
		}

		public List<FieldDefinitionGroup> GetAvailableFields(string componentType)
		{
			var type = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(componentType);
			if (type != null && type.SubComponentTypes.Any())
			{
				return ServiceLocator.Instance.GetService<IAssemblyService>().GetAvailableFields(componentType);
			}
			else
			{
				return ServiceLocator.Instance.GetService<IComponentService>().GetAvailableFields(componentType);
			}
		}

		public FieldDefinition GetField(string id, string componentType)
		{
			var type = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(componentType);
			if (type != null && type.SubComponentTypes.Any())
			{
				return ServiceLocator.Instance.GetService<IAssemblyService>().GetField(id, componentType);
			}
			else
			{
				return ServiceLocator.Instance.GetService<IComponentService>().GetField(id, componentType);
			}
		}

		public string GetFieldSelector(string id, string componentType)
		{
			var type = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(componentType);
			if (type != null && type.SubComponentTypes.Any())
			{
				return ServiceLocator.Instance.GetService<IAssemblyService>().GetFieldSelector(id, componentType);
			}
			else
			{
				return ServiceLocator.Instance.GetService<IComponentService>().GetFieldSelector(id, componentType);
			}
		}

		/// <summary>
		/// This returns the delegate's key selector rather than "ComponentId", because
		/// GetQueryResults projects Component or Assembly rows, not queue rows.
		/// </summary>
		public string GetKeySelector(string componentType)
		{
			var type = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(componentType);
			if (type != null && type.SubComponentTypes.Any())
			{
				return ServiceLocator.Instance.GetService<IAssemblyService>().KeySelector;
			}
			else
			{
				return ServiceLocator.Instance.GetService<IComponentService>().KeySelector;
			}
		}

		public List<QueryResultViewModel> Query(string componentType, IEnumerable<Guid> keys, FieldDefinitionList selectFields, string orderBy = null)
		{
			var vm = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(componentType);
			using (LORRANIA6Entities db = Database.getEntities())
			{
				// Restricts the rows to the current user's shop and to the given keys, ordered by
				// queue and then by Level. The keys are translated into the SQL query.
				var whereClause = db.v_ComponentQueues
					.Where(a => a.Component.AARShopCode == CurrentUser.AARShopCode)
					.Where(a => keys.Contains(a.ComponentId))
					.OrderBy(q => q.QueueId)
					.ThenBy(q => q.Level);

				if (vm != null && vm.SubComponentTypes.Any())
				{
					// Results are numbered from 1, because startIndex is 0.
					return GetQueryResults(componentType, whereClause.Select(q => q.Component.Assembly), 0, selectFields);
				}
				else
				{
					return GetQueryResults(componentType, whereClause.Select(q => q.Component), 0, selectFields);
				}
			}
		}

		public List<QueryResultViewModel> Query(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectFields, string orderBy = null, int? index = null, int? count = null)
		{
			// Fills in the current user's shop code and defers to the overload that takes an
			// explicit shop.
			return Query(CurrentUser.AARShopCode, componentType, predicates, parameters, searchContext, selectFields, orderBy, index, count);
		}

		public List<QueryResultViewModel> Query(string shopCode, string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectedFields, string orderBy = null, int? index = null, int? count = null)
		{
			// A zero or negative count returns an empty list. A null count compares as false, so
			// paging is skipped.
			if (count <= 0)
				return new List<QueryResultViewModel>();
			var vm = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(componentType);
			using (LORRANIA6Entities db = Database.getEntities())
			{
				// Parameter names must be unique, because ToDictionary throws on duplicates. The
				// same dictionary is shared by every predicate.
				var paramDictionary = parameters?.ToDictionary(k => k.Name, v => v.Value) ?? new Dictionary<string, object>();

				// Each predicate is a dynamic LINQ string applied in turn as a further Where, so
				// the predicates combine with AND. The ordering must come before Skip and Take so
				// that paging is stable.
				IQueryable<v_ComponentQueues> all = predicates
					.Aggregate(db.v_ComponentQueues.AsQueryable(), (current, predicate) => current
						.Where(predicate.Query, paramDictionary))
					.Where(r => r.Component.AARShopCode == shopCode)
					.OrderBy(q => q.QueueId)
					.ThenBy(q => q.Level);

				// The lambda forms of Skip and Take let Entity Framework send index and count as
				// query parameters.
				if (index.HasValue)
					all = all.Skip(() => index.Value);

				if (count.HasValue)
					all = all.Take(() => count.Value);

				if (vm != null && vm.SubComponentTypes.Any())
				{
					// Passing index keeps the numbering across pages. For example, index 20 makes
					// the first row's Index 21.
					return GetQueryResults(componentType, all.Select(q => q.Component.Assembly), index ?? 0, selectedFields);
				}
				else
				{
					return GetQueryResults(componentType, all.Select(q => q.Component), index ?? 0, selectedFields);
				}
			}
		}

		private List<QueryResultViewModel> GetQueryResults(string componentType, IQueryable whereClause, int startIndex, FieldDefinitionList resultFields, string searchText = null)
		{
			try
			{
				var timer = Stopwatch.StartNew();
				var type = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(componentType);
				var numFields = 0;
				// Builds one dynamic select. For key "ID" and fields Name, an unknown field and
				// LastModified, it gives "new (ID as Id ,(Name) as Field0, (LastModified) as
				// Field1)". Fields with no selector are dropped, so FieldN follows validFields.
				var selector = $"new ({GetKeySelector(componentType)} as Id ";
				var validFields = resultFields.Where(f => GetFieldSelector(f.Id, componentType) != null).ToList();
				if (validFields.Any())
				{
					selector += "," + string.Join(", ", validFields.Select(f => $"({GetFieldSelector(f.Id, componentType)}) as Field{numFields++}"));
				}
				selector += ")";
				// Debug.WriteLine only writes in DEBUG builds, so these timings cost nothing in
				// release builds.
				Debug.WriteLine($"Creating select statement took {timer.ElapsedMilliseconds} ms");
				timer.Restart();
				var results = whereClause
					.Select(selector)
					.AsEnumerable()
					.ToList();
				Debug.WriteLine($"Querying for all results took {timer.ElapsedMilliseconds} ms");
				timer.Restart();
				var index = startIndex + 1;
				var ret = new List<QueryResultViewModel>();
				foreach (var result in results)
				{
					// The anonymous result type is read by reflection. A key that is not a Guid
					// becomes null.
					var id = result.GetType().GetProperty("Id").GetValue(result) as Guid?;
					var fields = new List<Field>();
					for (var i = 0; i < validFields.Count; i++)
					{
						var rawValue = result.GetType().GetProperty(string.Format("Field{0}", i)).GetValue(result);
						var field = new Field(validFields[i].Id, rawValue, validFields[i].FormatString) { Hidden = validFields[i].Hidden };
						// A field matches only when searchText is given and the raw value's text
						// contains it, case-sensitively.
						field.MatchesSearchCriteria = searchText != null && rawValue != null && rawValue.ToString().Contains(searchText);
						fields.Add(field);
					}
					ret.Add(new QueryResultViewModel(id, fields) { Index = index++ });
				}
				Debug.WriteLine($"returning QueryResults took {timer.ElapsedMilliseconds} ms");
				return ret;
			}
			catch (Exception e)
			{
				// The error goes to debug output and is rethrown, so the caller decides how to
				// handle it.
				Debug.WriteLine(e);
				throw;
			}
		}

		public Guid[] GetKeys(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy = null, int? index = null, int? count = null)
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				try
				{
					var paramDictionary = parameters?.ToDictionary(k => k.Name, v => v.Value) ?? new Dictionary<string, object>();


					// Returns queued ComponentIds in the same queue and Level order as Query,
					// paged the same way. A failure logs the error and returns null.
					var results = predicates
						.Aggregate(db.v_ComponentQueues.AsQueryable(), (current, predicate) => current
							.Where(predicate.Query, paramDictionary))
						.OrderBy(q => q.QueueId)
						.ThenBy(q => q.Level)
						.Select(q => q.ComponentId);
					if (index.HasValue)
						results = results.Skip(() => index.Value);

					if (count.HasValue)
						results = results.Take(() => count.Value);

					return results.ToArray();
				}
				catch (Exception e)
				{
					Logger.LogException(e);
					return null;
				}
			}
		}

		public int Count(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
		{
			using (LORRANIA6Entities db = Database.getEntities())
			{
				try
				{
					var paramDictionary = parameters?.ToDictionary(k => k.Name, v => v.Value) ?? new Dictionary<string, object>();


					// A failed count is logged and reported as 0, which looks the same as no
					// matches.
					var result = predicates
						.Aggregate(db.v_ComponentQueues.AsQueryable(), (current, predicate) => current
							.Where(predicate.Query, paramDictionary))
						.Count();
					return result;
				}
				catch (Exception e)
				{
					Logger.LogException(e);
					return 0;
				}
			}
		}

		public Dictionary<string, int> GroupCount(string componentType, List<QueryPredicate> predicates,
			List<QueryParameter> parameters, SearchContext searchContext, FieldDefinition groupBy, string dateGroupBy = null)
		{
			var type = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(componentType);
			using (LORRANIA6Entities db = Database.getEntities())
			{
				var paramDictionary = parameters?.ToDictionary(k => k.Name, v => v.Value) ?? new Dictionary<string, object>();

				var all = predicates
					.Aggregate(db.v_ComponentQueues.AsQueryable(), (current, predicate) => current
						.Where(predicate.Query, paramDictionary));
				IQueryable results;
				var dict = new Dictionary<string, int>();

				if (type.SubComponentTypes.Any())
				{
					results = all.Select(q => q.Component.Assembly);
				}
				else
				{
					results = all.Select(q => q.Component);
				}

				// Date bucketing applies only when dateGroupBy is set and the grouped field is
				// DateTime or DateTimeOffset, nullable or not. Every other case groups in the
				// database by the field selector.
				if (!string.IsNullOrWhiteSpace(dateGroupBy) && ((Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) == typeof(DateTime) ||
					(Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) == typeof(DateTimeOffset)))
				{
					try
					{
						var dates = new List<DateTime>();
						
						// An unknown field falls back to the selector "1". Values are read into
						// memory and parsed from their text form.
						foreach(var val in results.Select(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it"))
						{
							if (val != null)
								dates.Add(DateTime.Parse(val.ToString()));
						}
						switch (dateGroupBy)
						{
							case "Day":
								dates = dates.Select(d => new DateTime(d.Year, d.Month, d.Day)).OrderBy(d => d).ToList();
								break;
							case "Week":
								// Moves each date back to Monday. A Wednesday at 15:00 (DayOfWeek
								// 3) moves back 2 days. The later GroupBy on Date drops the time
								// of day.
								dates = dates.Select(d => d.AddDays((int)d.DayOfWeek * -1 + 1)).OrderBy(d => d).ToList();
								break;
							case "Month":
								dates = dates.Select(d => new DateTime(d.Year, d.Month, 1)).OrderBy(d => d).ToList();
								break;
							case "Year":
								dates = dates.Select(d => new DateTime(d.Year, 1, 1)).OrderBy(d => d).ToList();
								break;
							// Any other value leaves the dates as they are, so they are grouped by
							// calendar day.
							default:
								break;
						}
						results = dates.AsQueryable().GroupBy(d => d.Date).Select("new (Key as myLabel, Count() as myCount)");
					}
					catch (Exception)
					{
						// If reading or parsing the dates fails, the query groups by the raw field
						// in the database instead.
						results = results.GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it").Select("new (Key as myLabel, Count() as myCount)");
					}
				}
				else
				{
					// With the fallback selector "1", every row lands in a single group labelled
					// "1".
					results = results.GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it").Select("new (Key as myLabel, Count() as myCount)");
				}
				
				foreach (var r in results)
				{
					var key = r.GetType();
					string label;
					// Date labels use the short date format "d", so day, week, month and year
					// buckets read as their first day.
					if (!string.IsNullOrWhiteSpace(dateGroupBy) && key.GetProperty("myLabel").GetValue(r) is DateTime)
						label = (key.GetProperty("myLabel").GetValue(r) as DateTime?)?.ToString("d");
					else
						label = key.GetProperty("myLabel").GetValue(r)?.ToString();
					int count = (int)key.GetProperty("myCount").GetValue(r);
					// A null label is stored under an empty string. Dictionary.Add throws if two
					// groups produce the same label.
					dict.Add(label ?? string.Empty, count);
				}
				return dict;
			}
		}
		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Runtime.Serialization;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Data;
using BRIRAVIK.Services.CommonServices.Implementations;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Xunit;
using Assembly = BRIRAVIK.Data.Assembly;
using Component = BRIRAVIK.Data.Component;
using DemountData = BRIRAVIK.Data.DemountData;
using WorkOrder = BRIRAVIK.Data.WorkOrder;

namespace BRIRAVIK.Services.Tests.Search
{
    /// <summary>
    /// The search services' selectors against the entities they query, as the services build them
    /// for a shop's component types, elements and positions. The builders that read types,
    /// inspection definitions or positions from the database stop behind its licence.
    /// </summary>
    public class FieldDefinitionTests
    {
        public FieldDefinitionTests()
        {
            ServiceRuleTests.UseOwnMachineKey();
        }

        private static ComponentElementViewModel Element(string id, bool lookups) => new ComponentElementViewModel
        {
            ElementId = id, PropertyName = id, DisplayName = id,
            Lookups = lookups ? new ObservableCollection<LookupItem> { new LookupItem() } : null
        };

        private static readonly ComponentElementViewModel[] Elements = { Element("SerialNumber", false), Element("Grade", true) };

        /// <summary>
        /// The service as its constructor leaves it; what is set beforehand stands in for what the
        /// constructor would have cached, and a read behind the database's licence stops it there.
        /// </summary>
        private static T Built<T>(Action<T> before, params object[] args)
        {
            var service = (T)FormatterServices.GetUninitializedObject(typeof(T));
            before?.Invoke(service);
            try
            {
                typeof(T).GetConstructor(args.Select(a => a.GetType()).ToArray()).Invoke(service, args);
            }
            catch (TargetInvocationException e) when (e.InnerException is TypeInitializationException)
            {
            }
            return service;
        }

        private static IEnumerable<FieldDefinition> Flatten(IEnumerable<IFieldNode> nodes) =>
            nodes.SelectMany(n => n is FieldDefinitionGroup g ? Flatten(g.Fields) : new[] { (FieldDefinition)n });

        [Fact]
        public void Every_search_field_key_and_date_field_parses_against_the_entity_its_service_queries()
        {
            var faults = new List<string>();
            // The services pass no parsing config, so System.Linq.Dynamic.Core parses with its default.
            void Parse(string service, Type entity, string what, string expression, Type result = null, params object[] values)
            {
                try
                {
                    DynamicExpressionParser.ParseLambda(ParsingConfig.Default, entity, result, expression, values);
                }
                catch (Exception e)
                {
                    faults.Add($"{service} {what}: {e.Message}");
                }
            }
            // Date fields go into a date search as "<selector> >= @0".
            void Check(string service, Type entity, string key, IEnumerable<FieldDefinition> fields, IEnumerable<FieldDefinition> dates)
            {
                Parse(service, entity, "key", key, typeof(Guid));
                Assert.NotEmpty(fields);
                foreach (var field in fields) Parse(service, entity, field.Id, field.Selector);
                foreach (var date in dates) Parse(service, entity, date.Id + " (date)", date.Selector + " >= @0", typeof(bool), DateTimeOffset.Now);
            }
            void CheckService(ISearchService service, Type entity, string componentType) =>
                Check(service.GetType().Name, entity, service.KeySelector, Flatten(service.GetAvailableFields(componentType)), service.GetDateFields(componentType));

            var wheelset = new ComponentTypeViewModel { Name = "WHEELSET", Description = "Wheelset", SubComponentTypes = { "WHEEL", "BEARING" } };
            var elements = Fake<IElementDescriptionService>.Of(call => Elements);
            ServiceRuleTests.With(elements, () =>
            {
                CheckService(new WorkOrderSearchService(), typeof(WorkOrder), null);
                CheckService(new DbShipmentService("TEST"), typeof(Shipment), null);
                CheckService(new DbMachineInspectionService("TEST"), typeof(MachineInspection), null);
                ServiceRuleTests.With(Fake<IComponentService>.Of(call => new List<ComponentTypeViewModel> { wheelset }), () =>
                    CheckService(new DbDemountSearchService("TEST"), typeof(DemountData), "WHEELSET"));

                // The component service keeps the shop's types once read; with none, it builds the fields of every type.
                var components = Built<DbComponentService>(c => typeof(DbComponentService).GetField("_componentTypes", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(c, new List<ComponentTypeViewModel>()), "TEST", (short)1);
                CheckService(components, typeof(Component), null);
                // A queue of plain components searches them through the component service.
                var queue = new DbQueueService();
                ServiceRuleTests.With<IComponentService>(components, () =>
                    Check(nameof(DbQueueService), typeof(Component), queue.GetKeySelector(null), Flatten(queue.GetAvailableFields(null)), queue.GetDateFields(null)));
                Parse(nameof(DbQueueService), typeof(v_ComponentQueues), "key", queue.KeySelector, typeof(Guid));

                // An assembly's fields of the positions within its subcomponents.
                var assemblies = Built<DbAssemblyService>(null, "TEST", (short)1);
                var bearing = new SubcomponentPosition { ComponentTypeName = "BEARING", ComponentDescription = "Bearing", ComponentPosition = 1, IsMountable = true, HasSubcomponents = true };
                var cup = new SubcomponentPosition { ComponentTypeName = "CUP", ComponentDescription = "Cup", ComponentPosition = 2, IsMountable = true };
                var positionFields = Flatten(((FieldDefinitionGroup)typeof(DbAssemblyService).GetMethod("GetSubSubcomponentFields", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { bearing, cup })).Fields).ToList();
                Check(nameof(DbAssemblyService), typeof(Assembly), assemblies.KeySelector, positionFields,
                    positionFields.Where(f => (Nullable.GetUnderlyingType(f.DataType) ?? f.DataType) == typeof(DateTimeOffset)));

                Parse(nameof(DbComponentInspectionService), typeof(ComponentInspection), "key", Built<DbComponentInspectionService>(null, "TEST").KeySelector, typeof(Guid));
                Parse(nameof(DbAssemblyInspectionService), typeof(AssemblyInspection), "key", Built<DbAssemblyInspectionService>(null, "TEST").KeySelector, typeof(Guid));
            });

            Assert.Empty(faults);
        }
    }
}

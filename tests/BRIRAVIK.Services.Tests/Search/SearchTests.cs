/*
 * Runs the services' searches over in-memory entities instead of a database: date ranges, CID and
 * WIP id text, advanced conditions, ordered where conditions, grouping and ordering by field
 * selectors, style conditions, and saved queries. A shared WorkOrderSearchService supplies the
 * field definitions and parses each search context against a fresh list of orders built around one
 * fixed day. Database services are made with GetUninitializedObject so that no constructor runs.
 * Their private methods are reached by reflection, and the query tree and serialization tests
 * check what survives a round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Exceptions;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using BRIRAVIK.Data;
using BRIRAVIK.Services.CommonServices.Implementations;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Xunit;
using Component = BRIRAVIK.Data.Component;
using Field = BRIRAVIK.Services.Search.Field;
using QueryType = BRIRAVIK.Services.Query.QueryType;
using WorkOrder = BRIRAVIK.Data.WorkOrder;

namespace BRIRAVIK.Services.Tests.Search
{
    /// <summary>
    /// Searches over in-memory entities, through the services' own field definitions and search
    /// contexts; the services' database reads sit behind the data licence.
    /// </summary>
    public class SearchTests
    {
        /// <summary>
        /// Every order and component date is placed relative to this day, so the expected results
        /// do not depend on the current date.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2024, 3, 12);

        private readonly WorkOrderSearchService _workOrders = new WorkOrderSearchService();

        /// <summary>
        /// A DateTime passed to DateTimeOffset takes the local offset, and a null due date stays
        /// null; the account name gives the customer field a value.
        /// </summary>
        private static WorkOrder Order(string description, WorkOrderStatus status, int total, DateTime? due) => new WorkOrder
        {
            Description = description,
            Status = status,
            DesiredTotal = total,
            DueDate = due.HasValue ? new DateTimeOffset(due.Value) : (DateTimeOffset?)null,
            Account = new Account { Name = description + " account" }
        };

        /// <summary>
        /// A new list on each call keeps tests from sharing entities. Due dates: "before" is one
        /// minute before Day, "first" is at its start, "last" is 18 hours into the next day,
        /// "after" is two days on and "none" has no due date.
        /// </summary>
        private static IQueryable<WorkOrder> Orders() => new List<WorkOrder>
        {
            Order("before", WorkOrderStatus.Active, 5, Day.AddMinutes(-1)),
            Order("first", WorkOrderStatus.Active, 20, Day),
            Order("last", WorkOrderStatus.Complete, 10, Day.AddDays(1).AddHours(18)),
            Order("after", WorkOrderStatus.Active, 30, Day.AddDays(2)),
            Order("none", WorkOrderStatus.New, 40, null),
        }.AsQueryable();

        /// <summary>
        /// Keeps the query's order, so assertions also check the order of the results.
        /// </summary>
        private static string[] Names(IQueryable<WorkOrder> orders) => orders.Select(o => o.Description).ToArray();

        [Fact]
        public void A_date_search_finds_the_rows_from_the_start_day_through_the_end_day()
        {
            // From Day to Day+1 the end day counts in full: "last" at Day+1 18:00 is kept, "after"
            // at Day+2 00:00 and "before" one minute before Day are not.
            var context = new DateSearchContext(_workOrders.GetDateFields(null).ToList(), "dueDate") { SearchStartDate = Day, SearchEndDate = Day.AddDays(1) };
            Assert.Equal(new[] { "first", "last" }, Names(_workOrders.ParseSearch(Orders(), context)));

            // The "All" shortcut drops the date filter, so even the order with no due date comes
            // back.
            context.DateSearchShortcut = "All";
            Assert.Equal(5, _workOrders.ParseSearch(Orders(), context).Count());
            context.DateSearchShortcut = "Today";
            // "Today" sets the start to today's midnight and the end to the following midnight.
            Assert.Equal(DateTime.Today, context.SearchStartDateOffset);
            Assert.Equal(DateTime.Today.AddDays(1), context.SearchEndDateOffset);
        }

        [Fact]
        public void A_cid_or_wip_id_search_finds_the_components_holding_the_text()
        {
            // No constructor runs on this object, so the search path tested here must not need
            // anything a constructor would set.
            var service = (DbComponentService)FormatterServices.GetUninitializedObject(typeof(DbComponentService));
            Component Part(string cid, string wipId)
            {
                var component = new Component { CID = cid };
                component.WipIds.Add(new ComponentWipId { WipId = wipId });
                return component;
            }
            var components = new List<Component> { Part("AB1234", "W-100"), Part("CD5678", "W-200"), Part("AB9999", "X-300") }.AsQueryable();

            // The surrounding spaces are trimmed and the text matched anywhere in the CID: " AB "
            // finds AB1234 and AB9999.
            Assert.Equal(new[] { "AB1234", "AB9999" }, service.ParseSearch(null, components, new CidSearchContext { Cid = " AB " }).Select(c => c.CID));
            Assert.Equal(new[] { "AB1234", "CD5678" }, service.ParseSearch(null, components, new WipIdSearchContext { WipId = "W-" }).Select(c => c.CID));
            // An empty WIP id leaves the components unfiltered.
            Assert.Equal(3, service.ParseSearch(null, components, new WipIdSearchContext { WipId = "" }).Count());
        }

        [Fact]
        public void A_component_date_search_keeps_every_hour_of_the_days_between()
        {
            var service = (DbComponentService)FormatterServices.GetUninitializedObject(typeof(DbComponentService));
            Component Part(string cid, DateTime modified) => new Component { CID = cid, LastModified = new DateTimeOffset(modified) };
            var components = new[] { Part("early", Day.AddHours(7)), Part("night", Day.AddDays(1).AddHours(2)), Part("evening", Day.AddDays(1).AddHours(20)), Part("late", Day.AddDays(2).AddHours(18)) }.AsQueryable();
            // From Day 08:00 to Day+2 17:00: "early" at 07:00 and "late" at Day+2 18:00 fall
            // outside. "night" at 02:00 and "evening" at 20:00 on the day between are kept, so the
            // times bound only the ends of the range.
            var context = new DateSearchContext { SearchStartDate = Day, SearchStartTime = TimeSpan.FromHours(8), SearchEndDate = Day.AddDays(2), SearchEndTime = TimeSpan.FromHours(17) };

            Assert.Equal(new[] { "night", "evening" }, service.ParseSearch(null, components, context).Select(c => c.CID));
        }

        [Fact]
        public void An_advanced_search_keeps_the_rows_meeting_every_condition()
        {
            var context = new AdvancedSearchContext(_workOrders);
            // The command adds one empty condition, filled in on the next lines.
            context.AddConditionCommand.Execute(null);
            context.SearchConditions[0].Field = _workOrders.GetField("status");
            context.SearchConditions[0].Value = "Active";
            context.SearchConditions.Add(new PocoSearchCondition { Field = _workOrders.GetField("desiredTotal"), RelationalOperator = ">=", Value = "20" });

            // Active with a total of at least 20: "first" (20) and "after" (30); "before" is
            // active but totals 5.
            Assert.Equal(new[] { "first", "after" }, Names(_workOrders.ParseSearch(Orders(), context)));
            // With "null" as its value the total condition matches none of these orders.
            context.SearchConditions[1].Value = "null";
            Assert.Empty(_workOrders.ParseSearch(Orders(), context));
            // A search kept in the history keeps its conditions when the screen's are edited.
            var kept = context.Clone();
            context.SearchConditions[1].Value = "20";
            Assert.Empty(_workOrders.ParseSearch(Orders(), kept));
        }

        [Fact]
        public void Where_conditions_join_in_their_order_each_by_or_or_and()
        {
            Component Part(string cid, string type) => new Component { CID = cid, ComponentTypeName = type };
            var components = new[] { Part("A1", "WHEEL"), Part("A2", "AXLE"), Part("B1", "WHEEL"), Part("B2", "AXLE") }.AsQueryable();
            WhereCondition Where(string selector, string value, JoinType join) => new WhereCondition(selector, selector, new Dictionary<string, object> { { "@value", value } }, join);
            // (starts with A, or a wheel) and ends with 1; not: starts with A, or (a wheel ending with 1).
            var conditions = new[] { Where("CID.StartsWith(@value)", "A", JoinType.And), Where("ComponentTypeName == @value", "WHEEL", JoinType.Or), Where("CID.EndsWith(@value)", "1", JoinType.And) };

            var service = FormatterServices.GetUninitializedObject(typeof(DbComponentService));
            // GetQueryable is a private generic method, so it is closed over Component before it
            // is invoked.
            var join = typeof(DbComponentService).GetMethod("GetQueryable", BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(typeof(Component));
            // Read left to right: A1 passes all three, A2 fails the last, B1 gets in through WHEEL
            // and ends in 1, and B2 fails both of the first two.
            Assert.Equal(new[] { "A1", "B1" }, ((IQueryable<Component>)join.Invoke(service, new object[] { components, conditions })).Select(c => c.CID));
        }

        [Fact]
        public void No_where_conditions_leave_the_rows_unfiltered()
        {
            var components = new[] { new Component { CID = "A1" }, new Component { CID = "B1" } }.AsQueryable();
            // Each of the four services has its own GetQueryable, and each must give back the rows
            // in their order for an empty list.
            foreach (var type in new[] { typeof(DbDemountSearchService), typeof(DbAssemblyService), typeof(DbComponentService), typeof(DbMachineInspectionService) })
            {
                var join = type.GetMethod("GetQueryable", BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(typeof(Component));
                var found = (IQueryable<Component>)join.Invoke(FormatterServices.GetUninitializedObject(type), new object[] { components, new List<WhereCondition>() });
                Assert.Equal(new[] { "A1", "B1" }, found.Select(c => c.CID));
            }
        }

        [Fact]
        public void Rows_group_and_order_by_the_service_fields()
        {
            // GetFieldSelector gives the member the field reads, usable as Dynamic LINQ text; "it"
            // groups the whole rows, and the anonymous result is read by reflection.
            var counts = Orders().GroupBy(_workOrders.GetFieldSelector("status"), "it").Select("new (Key as myLabel, Count() as myCount)")
                .Cast<object>().ToDictionary(g => g.GetType().GetProperty("myLabel").GetValue(g).ToString(), g => (int)g.GetType().GetProperty("myCount").GetValue(g));
            // before, first and after are Active; the key's ToString gives the status name.
            Assert.Equal(new Dictionary<string, int> { { "Active", 3 }, { "Complete", 1 }, { "New", 1 } }, counts);

            // Descending total: 40, 30, 20, 10, 5, whatever the due dates.
            Assert.Equal(new[] { "none", "after", "first", "last", "before" }, Names(Orders().OrderBy(_workOrders.GetFieldSelector("desiredTotal") + " DESC")));
        }

        [Fact]
        public void A_result_style_matches_the_rows_its_condition_holds_for()
        {
            var active = new StyleCondition { Field = _workOrders.GetField("status"), RelationalOperator = "==", Value = "Active", JoinType = JoinType.And };
            var ended = new StyleCondition { Field = _workOrders.GetField("endDate"), RelationalOperator = "!=", Value = "null" };
            QueryResultViewModel Row(WorkOrderStatus status, DateTimeOffset? end) =>
                new QueryResultViewModel(Guid.NewGuid(), new List<Field> { new Field("status", status, null), new Field("endDate", end, "g") });

            // Style conditions run against a row's fields rather than the entity, so the row is
            // built only from Field values.
            Assert.True(active.Evaluate(Row(WorkOrderStatus.Active, null).Fields.AsQueryable()));
            Assert.False(active.Evaluate(Row(WorkOrderStatus.Closed, null).Fields.AsQueryable()));
            Assert.False(ended.Evaluate(Row(WorkOrderStatus.Active, null).Fields.AsQueryable()));
            Assert.True(ended.Evaluate(Row(WorkOrderStatus.Active, DateTimeOffset.Now).Fields.AsQueryable()));
            // A condition with no field never matches, whatever its value.
            Assert.False(new StyleCondition { Field = null, Value = true }.Evaluate(Row(WorkOrderStatus.Active, null).Fields.AsQueryable()));

            // A row without a date passes over a date comparison, so the next style is tried for it.
            var overdue = new StyleCondition { Field = _workOrders.GetField("dueDate"), RelationalOperator = "<", Value = "2024-03-12" };
            bool Styled(DateTimeOffset? due) => overdue.Evaluate(new List<Field> { new Field("dueDate", due, "g") }.AsQueryable());
            Assert.True(Styled(new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero)));
            Assert.False(Styled(new DateTimeOffset(2024, 3, 20, 0, 0, 0, TimeSpan.Zero)));
            // A null date fails the comparison instead of matching.
            Assert.False(Styled(null));
        }

        [Fact]
        public void A_saved_query_narrows_its_parent()
        {
            var parent = new Query.Query(QueryType.WorkOrder, _workOrders, "Status == \"Active\"", null);
            var child = new Query.Query(QueryType.WorkOrder, _workOrders, "DesiredTotal < 25", null) { Parent = parent };
            // Each predicate from the parent and the child is applied as its own Where, so they
            // combine by AND: Active and total under 25 leaves "before" (5) and "first" (20).
            var found = child.GetPredicates().Aggregate(Orders(), (q, p) => q.Where(p.Query, p.GetParameters().ToDictionary(x => x.Name, x => x.Value)));
            Assert.Equal(new[] { "before", "first" }, Names(found));
        }

        [Fact]
        public void Saved_queries_come_back_for_the_editors_under_their_kind_with_their_children()
        {
            var sets = new Query.Query(QueryType.Component, null, "Component.ComponentTypeName == \"WHEELSET\"", "WHEELSET") { ID = Guid.NewGuid(), ShortName = "Sets", LongName = "All sets" };
            var withCid = new Query.Query(QueryType.Component, null, "Component.CID != null", "WHEELSET") { ID = Guid.NewGuid(), ShortName = "With CID", Parent = sets };
            // Queries are set directly, so the groups come from this list.
            var service = new QueryService { Queries = new List<IQuery> { sets, withCid } };
            var types = new List<ComponentTypeViewModel> { new ComponentTypeViewModel { Name = "WHEELSET", Description = "Wheelsets" } };
            List<PocoQueryGroup> groups = null;

            // GetQueryGroups runs innermost, with all five fakes in place; the component one hands
            // back the single WHEELSET type.
            ServiceRuleTests.With(Fake<IComponentService>.Of(call => types), () =>
            ServiceRuleTests.With(Fake<ILicenseService>.Of(call => new List<LicenseViewModel>()), () =>
            ServiceRuleTests.With(Fake<IShipmentService>.Of(call => null), () =>
            ServiceRuleTests.With(Fake<IMachineInspectionService>.Of(call => null), () =>
            ServiceRuleTests.With(Fake<IQueueService>.Of(call => null), () => groups = service.GetQueryGroups())))));

            // The child is nested under its parent, so the Component group lists just one query at
            // the top.
            var saved = groups.Single(g => g.Type == QueryType.Component).Queries.Single();
            Assert.Equal((sets.ID, "Sets", "All sets", sets.Value), (saved.ID.Value, saved.ShortName, saved.LongName, saved.Value));
            var child = Assert.Single(saved.Children);
            Assert.Equal((withCid.ID, "With CID"), (child.ID.Value, child.ShortName));
            // The child points back to the very object returned in the group, not to a copy.
            Assert.Same(saved, child.Parent);
            // A kind with no saved query gets a default, which has no children of its own.
            var unsaved = groups.Single(g => g.Type == QueryType.Assembly).Queries.Single();
            // The default takes its short name from the type description and builds its value from
            // the type name, ending in a space.
            Assert.Equal(("Wheelsets", "ComponentTypeName == \"WHEELSET\" "), (unsaved.ShortName, unsaved.Value));
            Assert.Empty(unsaved.Children);
        }

        [Fact]
        public void Saving_the_query_tree_keeps_the_stored_queries_under_an_unsaved_one()
        {
            PocoQuery Stored() => new PocoQuery { ID = Guid.NewGuid() };
            PocoQuery top = Stored(), child = Stored(), grandchild = Stored();
            // The top stored query has an unsaved child holding a stored grandchild; the second
            // root is unsaved and holds a stored child.
            top.Children.Add(new PocoQuery { Children = { grandchild } });
            var tree = new List<PocoQuery> { top, new PocoQuery { Children = { child } } };

            var kept = (List<Guid>)ViewModels.ViewModelTests.Invoke(new QueryService(), "GetQueryIDs", tree);
            // Ids come depth first in tree order, unsaved queries are passed through to their
            // children, so the grandchild comes before the second root's child.
            Assert.Equal(new[] { top.ID.Value, grandchild.ID.Value, child.ID.Value }, kept);
        }

        [Fact]
        public void A_dashboard_saves_its_date_search_with_either_serializer()
        {
            // The shortcut given here fixes the start and end offsets that both round trips must
            // keep.
            var context = new DateSearchContext(_workOrders.GetDateFields(null).ToList(), "dueDate", "This Month") { Name = "Date" };

            var contract = new DataContractSerializer(typeof(DateSearchContext));
            var stream = new MemoryStream();
            contract.WriteObject(stream, context);
            // The stream is rewound, or ReadObject would start at its end.
            stream.Position = 0;
            var read = (DateSearchContext)contract.ReadObject(stream);
            // The name, field id, shortcut, both offsets and all three available date fields
            // survive the data contract round trip.
            Assert.Equal(new object[] { "Date", "dueDate", "This Month", context.SearchStartDateOffset, context.SearchEndDateOffset, 3 },
                new object[] { read.Name, read.DateFieldId, read.DateSearchShortcut, read.SearchStartDateOffset, read.SearchEndDateOffset, read.AvailableDateFields.Count });

            var xml = new XmlSerializer(typeof(DateSearchContext));
            var writer = new StringWriter();
            xml.Serialize(writer, context);
            read = (DateSearchContext)xml.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal(context.SearchEndDateOffset, read.SearchEndDateOffset);
            // The XML round trip keeps the date fields in order: start, due, end.
            Assert.Equal(new[] { "startDate", "dueDate", "endDate" }, read.AvailableDateFields.Select(f => f.Id));
        }

        [Fact]
        public void An_unknown_field_is_null_and_a_selector_that_names_no_member_fails_the_search()
        {
            Assert.Null(_workOrders.GetField("nosuchfield"));
            Assert.Null(_workOrders.GetFieldSelector("nosuchfield"));
            // Field lookup ignores case and gives the member's own spelling.
            Assert.Equal("DueDate", _workOrders.GetFieldSelector("DUEDATE"));

            var context = new AdvancedSearchContext(_workOrders);
            context.SearchConditions.Add(new PocoSearchCondition { Field = new FieldDefinition("x", "X", "X", "NoSuchMember", typeof(string)), Value = "x" });
            // ToList forces the query, so the bad member name has to fail the search rather than
            // be skipped.
            Assert.Throws<ParseException>(() => _workOrders.ParseSearch(Orders(), context).ToList());
            // A row that can't be read fails the search too, rather than giving no list.
            var noAccount = new[] { new WorkOrder { Description = "no account" } }.AsQueryable();
            // The customer field reads through the missing Account; the failure comes out wrapped
            // by the reflective call.
            Assert.Throws<TargetInvocationException>(() => ViewModels.ViewModelTests.Invoke(_workOrders, "GetQueryResults", "", noAccount, 0, new FieldDefinitionList { _workOrders.GetField("customer") }, ""));
        }
    }
}

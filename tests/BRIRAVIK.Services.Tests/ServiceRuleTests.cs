using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Data;
using BRIRAVIK.Services.CommonServices.Implementations;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.Tests.ViewModels;
using BRIRAVIK.Services.ViewModels;
using Xunit;
using AssemblyConfiguration = BRIRAVIK.Services.ViewModels.AssemblyConfiguration;
using Machine = BRIRAVIK.Services.ViewModels.Machine;
using ShipmentDirection = BRIRAVIK.Services.ViewModels.ShipmentDirection;

// The services share one registry (ServiceLocator) and the settings: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIRAVIK.Services.Tests
{
    /// <summary>
    /// The rules of the Db services that need no database: what they check or map before a save,
    /// and what they pick from what they have already read.
    /// </summary>
    public class ServiceRuleTests
    {
        public ServiceRuleTests()
        {
            // Keeps this machine's registry out of every setting these tests read.
            UseOwnMachineKey();
        }

        /// <summary>
        /// A new GUID for each run, so no program has ever written under this key.
        /// </summary>
        private static readonly string OwnMachineKey = "BRIRAVIK.Services.Tests." + Guid.NewGuid().ToString("N");

        /// <summary>
        /// The test runner is no program with a machine-settings key of its own: the tests read
        /// one that nothing writes, so no value of this machine's registry reaches them.
        /// </summary>
        internal static void UseOwnMachineKey() => ALRATRA.MachineSettings.AppKey = OwnMachineKey;

        /// <summary>
        /// A service whose constructor reads behind the database's licence, without running it.
        /// </summary>
        private static T Unconstructed<T>() => (T)FormatterServices.GetUninitializedObject(typeof(T));

        /// <summary>
        /// Runs the test with the service registered as the program registers it, then puts back the one before.
        /// </summary>
        internal static void With<T>(T service, Action test)
        {
            // Read under T. Calls that pass a concrete service name the interface explicitly as T.
            var previous = ServiceLocator.Instance.GetService<T>();
            ServiceLocator.Instance.AddService(service);
            try
            {
                test();
            }
            finally
            {
                // Puts the previous service back even if the test throws. Nested With calls undo
                // in reverse order.
                ServiceLocator.Instance.AddService(previous);
            }
        }

        private static ElementViewModel Element(string id, string value) => new ElementViewModel { ElementId = id, DisplayName = id, Value = value };

        [Fact]
        public void A_cid_and_a_wip_id_are_checked_before_a_component_is_saved()
        {
            var components = Unconstructed<DbComponentService>();
            // The settings keys are built as "Require" + type name + "Cid" or "WipId". Settings
            // are shared, which is why the tests run one at a time.
            Settings.Set("RequireTESTWHEELCid", true);
            Settings.Set("RequireTESTWHEELWipId", true);
            Settings.Set("RequireTESTAXLEWipId", true);
            Settings.Set("RequireTESTAXLEWipIdCondition", "false");

            // An empty CID counts as missing.
            Assert.Equal(new[] { "Cid is required" }, components.ValidateCid("TESTWHEEL", ""));
            // "AB  " (two letters and two spaces) makes up the 4 characters, followed by 10
            // digits.
            Assert.Empty(components.ValidateCid("TESTWHEEL", "AB  0123456789"));
            // TESTAXLE does not require a CID, but a CID that is given is still checked for its
            // format.
            Assert.Equal(new[] { "Cid 'AB123' is invalid format.  Must be 4 characters and 10 digits" }, components.ValidateCid("TESTAXLE", "AB123"));
            // A CID that is neither required nor given raises no error.
            Assert.Empty(components.ValidateCid("TESTAXLE", null));
            Assert.Equal(new[] { "WipId is required" }, components.ValidateWipId("TESTWHEEL", null));
            // TESTAXLE requires a WIP id, but its condition "false" turns that requirement off.
            Assert.Empty(components.ValidateWipId("TESTAXLE", null));
        }

        [Fact]
        public void A_shipment_lists_the_components_loaded_on_it_and_counts_its_items()
        {
            Component Part(string cid, BRIRAVIK.Data.ShipmentDirection direction, string load)
            {
                var component = new Component { CID = cid };
                component.ShipmentDetails.Add(new ShipmentDetail { Shipment = new Shipment { Direction = direction, LoadNumber = load } });
                return component;
            }
            var parts = new[] { Part("A", BRIRAVIK.Data.ShipmentDirection.Inbound, "L1"), Part("B", BRIRAVIK.Data.ShipmentDirection.Outbound, "L1"), Part("C", BRIRAVIK.Data.ShipmentDirection.Inbound, "L2") };
            var search = new ShipmentSearchContext { LoadNumber = "L1", Direction = ShipmentDirection.Inbound };
            // The load and the direction must both hold on the same shipment. B is on L1 but
            // outbound, and C is inbound but on L2.
            Assert.Equal(new[] { "A" }, Unconstructed<DbComponentService>().ParseSearch(null, parts.AsQueryable(), search).Select(c => c.CID));

            var shipments = new DbShipmentService("ABCD");
            var loaded = new Shipment { Id = Guid.NewGuid(), LoadNumber = "L1", Account = new Account { Name = "Rail Co" } };
            loaded.ShipmentDetails.Add(new ShipmentDetail());
            loaded.ShipmentDetails.Add(new ShipmentDetail());
            var other = new Shipment { Id = Guid.NewGuid(), LoadNumber = "L2", Account = new Account { Name = "Other" } };
            var found = ViewModelTests.Invoke(shipments, "ParseSearch", new[] { loaded, other }.AsQueryable(), new TextSearchContext { SearchText = "Rail" });
            var fields = new FieldDefinitionList { shipments.GetField("LoadNumber"), shipments.GetField("ItemCount") };
            // The search "Rail" matched only the account of L1. 20 rows come before these; "L1" is
            // the text whose matching fields are flagged.
            var rows = (List<QueryResultViewModel>)ViewModelTests.Invoke(shipments, "GetQueryResults", "", found, 20, fields, "L1");

            var row = Assert.Single(rows);
            // The first row's index is the 20 skipped rows plus 1, which gives 21.
            Assert.Equal((loaded.Id, 21), (row.Key, row.Index));
            // ItemCount is the shipment's two details.
            Assert.Equal(new object[] { "L1", 2 }, row.Fields.Select(f => f.Value));
            Assert.True(row.Fields[0].MatchesSearchCriteria);
        }

        [Fact]
        public void A_mounted_component_takes_the_association_position_of_its_place_among_its_type()
        {
            var assembly = ViewModelTests.Wheelset();
            // A negative index counts from the last of the type.
            var positions = new List<AssociationPosition>
            {
                new AssociationPosition { ComponentType = "WHEEL", Index = 0, Position = "L1" },
                new AssociationPosition { ComponentType = "WHEEL", Index = -1, Position = "R1" }
            };
            // GetAssociationPosition reads the positions from the registered assembly service, not
            // from this instance.
            var service = Unconstructed<DbAssemblyService>();

            With(Fake<IAssemblyService>.Of(call => positions), () =>
            {
                // Index 0 is the first wheel, and -1 the last. The second wheel takes R1 as the
                // last of its type.
                Assert.Equal("L1", service.GetAssociationPosition(assembly.SubComponents.GetComponent("WHEEL", 1)));
                Assert.Equal("R1", service.GetAssociationPosition(assembly.SubComponents.GetComponent("WHEEL", 2)));
            });
        }

        [Fact]
        public void A_new_component_gets_its_types_elements_required_on_the_machines_named_with_this_machines_default()
        {
            // Required only on machine 5, whose default is "36".
            var size = new ComponentElementDescriptionViewModel
            {
                AarShopCode = "ABCD", ElementId = "Size", DisplayName = "Size", ComponentType = "WHEEL",
                Requirement = new ElementRequirementViewModel { Condition = "true", Machines = new List<Machine> { new Machine("ABCD", "Shop", 5, "Press 5", "Press") } },
                DefaultValues = { new ElementDefaultValue { AarShopCode = "ABCD", MachineNumber = 5, ElementId = "Size", Value = "36" } }
            };
            var descriptions = new DbElementDescriptionService();
            // The descriptions as the service keeps them once read.
            typeof(DbElementDescriptionService).GetProperty("AllElements", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(descriptions, new List<ElementDescriptionViewModel> { size, new ComponentElementDescriptionViewModel { AarShopCode = "ABCD", ElementId = "Hub", ComponentType = "AXLE" } });

            With<IElementDescriptionService>(descriptions, () =>
            {
                // "wheel" matches the WHEEL type regardless of case, and the AXLE's Hub is left
                // out.
                var onPress = Assert.Single(new ComponentViewModel("ABCD", 5, "wheel", 1).Elements);
                Assert.Equal(("Size", "36", true), (onPress.ElementId, onPress.Value, onPress.IsRequired));
                // Machine 6 is not named, so the element is listed without a default and is not
                // required.
                var elsewhere = Assert.Single(new ComponentViewModel("ABCD", 6, "WHEEL", 1).Elements);
                Assert.Equal((null, false), (elsewhere.Value, elsewhere.IsRequired));
            });
        }

        [Fact]
        public void A_run_rate_saved_and_read_back_keeps_its_times_days_and_exceptions()
        {
            var oee = new DbOeeService();
            var runRate = new RunRateViewModel
            {
                AarShopCode = "ABCD", Name = "Day", Machine = new Machine("ABCD", "Shop", 5, "Press 5", "Press"),
                StartTime = TimeSpan.FromHours(6), EndTime = TimeSpan.FromHours(14), UnitTime = TimeSpan.FromSeconds(90), Days = FlaggableDays.Monday | FlaggableDays.Friday,
                Exceptions = { new RunRateExceptionViewModel { StartTime = TimeSpan.FromHours(10), Duration = TimeSpan.FromMinutes(30), Days = FlaggableDays.Friday, Description = "Break" } }
            };
            var stored = new RunRate { Machine = new BRIRAVIK.Data.Machine { MachineName = "Press 5", ApplicationType = "Press" } };

            ViewModelTests.Invoke(oee, "ConvertRunRateViewModel", runRate, stored);
            var back = (RunRateViewModel)ViewModelTests.Invoke(oee, "ConvertRunRateEntity", stored);

            // Stored as milliseconds and a day flag set.
            Assert.Equal((21600000, 50400000, 90000, (short)34), (stored.RunRateStart, stored.RunRateEnd, stored.UnitTime, stored.Days));
            // 6 h is 21,600,000 ms, 14 h is 50,400,000 and 90 s is 90,000. 34 is Monday's flag 2
            // plus Friday's 32.
            Assert.Equal(("Day", (short)5, runRate.StartTime, runRate.EndTime, runRate.UnitTime, runRate.Days), (back.Name, back.Machine.MachineNumber, back.StartTime, back.EndTime, back.UnitTime, back.Days));
            var exception = Assert.Single(back.Exceptions);
            Assert.Equal((TimeSpan.FromHours(10), TimeSpan.FromMinutes(30), FlaggableDays.Friday, "Break"), (exception.StartTime, exception.Duration, exception.Days, exception.Description));
        }

        [Fact]
        public void A_demount_search_offers_the_elements_of_each_assembly_type_asked_for_by_its_name()
        {
            var wheelset = new ComponentTypeViewModel { Name = "WHEELSET", Description = "Wheelset", SubComponentTypes = { "WHEEL" } };
            var diameter = new ComponentElementViewModel { ElementId = "C101", PropertyName = "Diameter", DisplayName = "Diameter" };

            With(Fake<IComponentService>.Of(call => new List<ComponentTypeViewModel> { wheelset }), () =>
            With(Fake<IElementDescriptionService>.Of(call =>
                new List<ComponentElementViewModel>((string)call.Args[0] == "WHEELSET" ? new[] { diameter } : new ComponentElementViewModel[0])), () =>
            {
                var demounts = new DbDemountSearchService("ABCD");

                // The selector is keyed by the element id (C101).
                Assert.Equal("Assembly.Component.ComponentElements.FirstOrDefault(ElementId == \"C101\").Value", demounts.GetFieldSelector("ElementsC101", "WHEELSET"));
                // The field is keyed by the property name, and its description is prefixed with
                // the assembly type.
                Assert.Equal("WHEELSET Diameter", demounts.GetField("ElementsDiameter", "WHEELSET").Description);
            }));
        }

        [Fact]
        public void A_queues_fields_are_its_assemblies_or_its_components_by_the_type_queued()
        {
            var wheelset = new ComponentTypeViewModel { Name = "WHEELSET", SubComponentTypes = { "WHEEL" } };
            var queue = new DbQueueService();

            // WHEELSET has subcomponent types and goes to the assembly service. AXLE is unknown
            // here (null) and goes to the component service.
            With(Fake<IComponentService>.Of(call => call.MethodName == "GetComponentType" ? (object)((string)call.Args[0] == "WHEELSET" ? wheelset : null) : "Component." + call.Args[0]), () =>
            With(Fake<IAssemblyService>.Of(call => "Assembly." + call.Args[0]), () =>
            {
                Assert.Equal("Assembly.cid", queue.GetFieldSelector("cid", "WHEELSET"));
                Assert.Equal("Component.cid", queue.GetFieldSelector("cid", "AXLE"));
            }));
        }

        [Fact]
        public void A_machine_inspection_saves_the_values_given_and_drops_the_cleared_ones()
        {
            var inspection = new MachineInspection { AarShopCode = "ABCD" };
            foreach (var id in new[] { "M1", "M2" })
                inspection.Elements.Add(new MachineInspectionElement { ElementId = id, Value = "old", InspectionElementDescription = new InspectionElementDescription { ElementID = id } });
            var answers = new MachineInspectionViewModel("ABCD", 1, "op", Guid.NewGuid())
            {
                Elements = new ObservableCollection<ElementViewModel> { Element("M1", "new"), Element("M2", ""), Element("M3", "added") }
            };

            ViewModelTests.Invoke(new DbMachineInspectionService("ABCD"), "UpdateInspectionElements", inspection, answers);

            // M1 is overwritten, M2 is cleared and dropped, and M3 is added.
            Assert.Equal(new[] { "M1=new", "M3=added" }, inspection.Elements.Select(e => e.ElementId + "=" + e.Value).OrderBy(e => e));
            // A new element takes the inspection's shop code.
            Assert.Equal("ABCD", inspection.Elements.Single(e => e.ElementId == "M3").AarShopCode);
        }

        [Fact]
        public void A_quotas_overnight_shift_starts_the_day_before()
        {
            var service = new DbShiftSchedulingService();
            var night = (ShiftSchedulingViewModel)ViewModelTests.Invoke(service, "ConvertShift", new Shift { DayOfWeek = 2, Shift1 = 3, StartTime = TimeSpan.FromHours(22), EndTime = TimeSpan.FromHours(6) });
            var day = (ShiftSchedulingViewModel)ViewModelTests.Invoke(service, "ConvertShift", new Shift { DayOfWeek = 2, Shift1 = 1, StartTime = TimeSpan.FromHours(6), EndTime = TimeSpan.FromHours(14) });

            // DayOfWeek 2 maps to Monday. The shift starts at 22:00 on the day before: 22 h − 24 h
            // = −2 h, ending at 06:00.
            Assert.Equal((FlaggableDays.Monday, 3, TimeSpan.FromHours(-2), TimeSpan.FromHours(6)), (night.DayOfWeek, night.Shift, night.StartTime, night.EndTime));
            Assert.Equal(TimeSpan.FromHours(6), day.StartTime);
        }

        [Fact]
        public void A_shop_sees_as_many_documents_as_its_licences_allow_and_at_least_the_minimum()
        {
            // The fake reads this local variable on each call, so changing it changes what the
            // licence service returns.
            var licences = 0;
            var documents = new DbDocumentService("ABCD");

            With(Fake<ILicenseService>.Of(call => licences), () =>
            {
                licences = -1;
                // -1 means unlimited.
                Assert.Equal(int.MaxValue, documents.GetMaxDocumentLicenses());
                licences = 1;
                // A single licence is raised to the minimum.
                Assert.Equal(DbDocumentService.MinimumLicenseCount, documents.GetMaxDocumentLicenses());
                licences = 10;
                // 10 is at least the minimum, so it stands.
                Assert.Equal(10, documents.GetMaxDocumentLicenses());
            });
        }

        [Fact]
        public void A_machine_lists_the_locations_that_serve_a_component_type()
        {
            var press = new Machine("ABCD", "Shop", 5, "Press 5", "Press");
            var service = new DbLocationService
            {
                LocationStore = new List<LocationViewModel>
                {
                    new LocationViewModel { Name = "Yard", ComponentTypeName = "WHEEL,AXLE", Machines = { press } },
                    new LocationViewModel { Name = "Rack", ComponentTypeName = "AXLE" },
                    new LocationViewModel { Name = "Bay", Machines = { press } }
                }
            };

            // The types are a comma-separated list. Results come back ordered by name, and Bay has
            // no type to match.
            Assert.Equal(new[] { "Rack", "Yard" }, service.GetLocations("AXLE").Select(l => l.Name));
            // A null type does not filter by type; only machine 5 is matched.
            Assert.Equal(new[] { "Bay", "Yard" }, service.GetLocations(null, 5).Select(l => l.Name));
            // Both the type and the machine must match.
            Assert.Equal(new[] { "Yard" }, service.GetLocations("WHEEL", 5).Select(l => l.Name));
        }

        [Fact]
        public void An_enabled_assembly_configuration_is_found_by_a_components_default_value()
        {
            AssemblyConfiguration Configuration(string name, bool enabled)
            {
                var configuration = new AssemblyConfiguration { Name = name, Enabled = enabled };
                var wheel = new ComponentConfiguration { ComponentType = "WHEEL", Index = 1 };
                wheel.DefaultValues.Add(Element("Size", "36"));
                configuration.ComponentConfigurations.Add(wheel);
                return configuration;
            }
            var service = new DbAssemblyConfigurationService { ConfigurationRepository = { Configuration("Retired", false), Configuration("Standard", true) } };

            // Retired has the same default but is disabled, so Standard is found.
            Assert.Equal("Standard", service.GetAssemblyConfigurationByDefaultValue("ABCD", 1, "WHEEL", "Size", "36").Name);
        }
    }
}

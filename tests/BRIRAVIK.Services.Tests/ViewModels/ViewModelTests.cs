using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;
using Xunit;
using AssemblyConfiguration = BRIRAVIK.Services.ViewModels.AssemblyConfiguration;

namespace BRIRAVIK.Services.Tests.ViewModels
{
    /// <summary>
    /// The rules of the component, assembly and inspection view models; the services are not
    /// registered, so the view models work on what the test gives them.
    /// </summary>
    public class ViewModelTests
    {
        // Port 1 of the loopback has no server: the context builds its model and opens nothing.
        private const string NoServer = "Data Source=127.0.0.1,1;Initial Catalog=LORRANIA6;User ID=u;Password=p;Connect Timeout=2";

        private static ElementViewModel Element(string id, string value = null) => new ElementViewModel { ElementId = id, DisplayName = id, Value = value };

        [Fact]
        public void A_component_saved_back_keeps_its_values()
        {
            System.Data.Entity.Database.SetInitializer<LORRANIA6Entities>(null);
            var component = new ComponentViewModel
            {
                AarShopCode = "ABCD", ComponentType = "WHEEL", Cid = "ABCD12345678", Disposition = -1,
                ComponentScrapValue = 7, ScrapComment = "Flat spot", NewWipId = "W2",
                WipIds = new ObservableCollection<string> { "W1" },
                Elements = new ElementCollection { Element("C111", "S-1"), Element("C112", "") },
                Notes = new ObservableCollection<NoteViewModel> { new NoteViewModel { Note = "Checked", Username = "op", Timestamp = DateTimeOffset.Now } }
            };

            using (var db = new LORRANIA6Entities(NoServer))
            {
                // Behind the database's licence check: the service's own mapping into the context.
                // (Its constructor reads the component types through that check, so it is not run.)
                var service = (DbComponentService)FormatterServices.GetUninitializedObject(typeof(DbComponentService));
                var saved = (Component)Invoke(service, "SaveComponent", component, db);
                Invoke(service, "SaveComponentScrap", component, saved);

                Assert.Equal("ABCD12345678", saved.CID);
                Assert.Equal("WHEEL", saved.ComponentTypeName);
                Assert.Equal(new[] { "W1", "W2" }, saved.WipIds.Select(w => w.WipId).OrderBy(w => w));
                Assert.Equal("S-1", saved.ComponentElements.Single().Value);
                Assert.Equal("Checked", saved.Notes.Single().Note);
                Assert.Equal(7, saved.Scrap.Single().ReasonCode);
                Assert.Equal(-1, saved.DispositionId);
            }
        }

        /// <summary>
        /// A wheelset of an axle and two mountable wheels, laid out from its configuration.
        /// </summary>
        internal static AssemblyViewModel Wheelset()
        {
            var configuration = new AssemblyConfiguration { ComponentType = "WHEELSET" };
            configuration.ComponentConfigurations.Add(new ComponentConfiguration { ComponentType = "AXLE", Index = 1 });
            configuration.ComponentConfigurations.Add(new ComponentConfiguration { ComponentType = "WHEEL", Index = 1, IsMountable = true });
            configuration.ComponentConfigurations.Add(new ComponentConfiguration { ComponentType = "WHEEL", Index = 2, IsMountable = true });
            return new AssemblyViewModel("ABCD", 1, "WHEELSET", configuration);
        }

        [Fact]
        public void An_assembly_lays_out_its_positions_and_its_rules_read_them()
        {
            var assembly = Wheelset();

            var wheel = assembly.SubComponents.GetComponent("WHEEL", 2);
            Assert.IsType<MountedComponentViewModel>(wheel);
            Assert.Same(assembly, wheel.ParentAssembly);
            Assert.Equal(2, assembly.MountedComponents.Count());
            Assert.IsType<ComponentViewModel>(assembly.SubComponents.GetComponent("AXLE", 1));

            // A rule of the assembly reads a value of its second wheel.
            wheel.Elements.Add(Element("Diameter", "37"));
            assembly.BusinessRules.Add(new BusinessRule { ErrorMessage = "Wheel too small", ErrorCondition = ConditionParser.Parse(assembly, "Int32($WHEEL[2].Diameter) < 36") });
            assembly.RefreshBusinessRuleDependancies();
            Assert.False(assembly.HasErrors);
            wheel.Elements.Single().Value = "35";
            Assert.Equal(new[] { "Wheel too small" }, assembly.Errors);
        }

        [Fact]
        public void A_subcomponent_entered_in_an_empty_position_is_saved_with_its_assembly()
        {
            var assembly = Wheelset();

            assembly.SubComponents.GetComponent("WHEEL", 2).Cid = "ABCD12345678";

            // The service saves only the subcomponents that hold data.
            Assert.Equal(new[] { ("WHEEL", 2) }, assembly.SubComponents.Where(s => s.HasData).Select(s => (s.ComponentType, s.ComponentIndex)));
        }

        [Fact]
        public void A_required_element_without_a_value_keeps_the_component_from_saving()
        {
            // The rule names the second element by its property, as a component type's rules do.
            var condition = new ComponentElementViewModel { ElementId = "C112", DisplayName = "C112", PropertyName = "condition" };
            var component = new ComponentViewModel { Elements = new ElementCollection { Element("C111"), condition } };
            component.Elements[0].Requirement = ConditionParser.Parse(component, "$condition != \"N/A\"");
            component.RefreshBusinessRuleDependancies();

            Assert.Equal(new[] { "C111 is required" }, component.Errors);
            component.Elements[1].Value = "N/A";
            Assert.False(component.HasErrors);

            // A hidden element is not asked for, and a value must keep to its validation.
            component.Elements[1].Value = null;
            component.Elements[0].Hidden = ConditionParser.Parse(component, "true");
            Assert.False(component.HasErrors);
            component.Elements[1].Validations = new ElementValidationViewModel { MaxLength = 3 };
            component.Elements[1].Value = "ABCD";
            Assert.True(component.HasErrors);
        }

        [Fact]
        public void A_mounting_charts_default_title_reads_the_serial_number_element()
        {
            var wheel = new MountedComponentViewModel
            {
                Name = "WHEEL",
                Elements = new ElementCollection { Element("C111", "x"), new ComponentElementViewModel { ElementId = "C112", PropertyName = "SerialNumber", Value = "S-1" } },
                MountData = new BRIRAVIK.Services.ViewModels.MountData { MountingForce = 101.6m }
            };

            // The title format the mounting charts fall back to; the expression editor names an
            // element by its id instead.
            Assert.Equal("WHEEL-S-1 (102)", ConditionParser.Parse(wheel, "Format(\"{0}-{1} ({2:#})\", Name, Elements[SerialNumber].Value, MountData.MountingForce)").Value);
            Assert.Equal("S-1", ConditionParser.Parse(wheel, "Elements[C112].Value").Value);
        }

        internal static object Invoke(object target, string method, params object[] arguments)
        {
            var types = arguments.Select(a => a.GetType()).ToArray();
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, types, null).Invoke(target, arguments);
        }
    }
}

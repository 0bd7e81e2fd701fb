using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;
using Xunit;

namespace BRIRAVIK.Services.Tests
{
    /// <summary>
    /// How the assembly service lays the rows it has read onto an assembly's view model; the reads
    /// themselves sit behind the database's licence.
    /// </summary>
    public class AssemblyServiceTests
    {
        /// <summary>
        /// A list of one of the service's private row holders, each row given by property name.
        /// </summary>
        private static IList Rows(string holder, params Dictionary<string, object>[] rows)
        {
            // The holder name must match the private nested type exactly. Otherwise this returns
            // null and MakeGenericType throws on the next line.
            var type = typeof(DbAssemblyService).GetNestedType(holder, BindingFlags.NonPublic);
            // A List of the holder type is built because a list of object wouldn't match the
            // private method's parameter.
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
            foreach (var row in rows)
            {
                var item = Activator.CreateInstance(type);
                foreach (var value in row)
                    type.GetProperty(value.Key).SetValue(item, value.Value);
                list.Add(item);
            }
            return list;
        }

        [Fact]
        public void A_subcomponent_read_into_its_assembly_gets_its_own_notes()
        {
            Guid assemblyId = Guid.NewGuid(), wheelId = Guid.NewGuid();
            var assembly = new AssemblyViewModel("ABCD", 1, "WHEELSET", null) { Id = assemblyId };
            var wheel = new Dictionary<string, object>
            {
                ["id"] = wheelId, ["AssemblyID"] = assemblyId, ["type"] = "WHEEL", ["position"] = (short)1, ["cid"] = "ABCD12345678", ["wipids"] = new List<string>()
            };
            // Both notes share Id 1, so only ComponentId can keep the assembly's own note off the
            // wheel.
            var notes = new List<NoteViewModel>
            {
                new NoteViewModel { Id = 1, ComponentId = wheelId, Note = "Flange checked" },
                new NoteViewModel { Id = 1, ComponentId = assemblyId, Note = "Set on hold" }
            };

            // The arguments must follow the private method's parameter order exactly.
            typeof(DbAssemblyService).GetMethod("LoadSubcomponents", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[]
            {
                assembly, assemblyId, false, Rows("tempSubcompnent", wheel), Rows("tempElement"), notes, Rows("tempShipments"), Rows("tempMountData"), null
            });

            var loaded = assembly.SubComponents.GetComponent("WHEEL", 1);
            Assert.Equal(new[] { "Flange checked" }, loaded.Notes.Select(n => n.Note));
            Assert.True(loaded.HasData);
        }

        [Fact]
        public void A_typed_in_wip_id_is_saved_on_an_assembly_without_a_wip_id_list()
        {
            // A null initializer stops Entity Framework from checking or creating the database
            // when the context is first used.
            System.Data.Entity.Database.SetInitializer<LORRANIA6Entities>(null);
            var assembly = new AssemblyViewModel("ABCD", 1, "WHEELSET", null) { WipIds = null, NewWipId = "W9" };

            // Port 1 of the loopback has no server: the service maps onto the context and saves nothing.
            using (var db = new LORRANIA6Entities("Data Source=127.0.0.1,1;Initial Catalog=LORRANIA6;User ID=u;Password=p;Connect Timeout=2"))
            {
                // No constructor runs, so SaveAssembly works with every field at its default.
                var service = (DbAssemblyService)FormatterServices.GetUninitializedObject(typeof(DbAssemblyService));
                var saved = (BRIRAVIK.Data.Assembly)typeof(DbAssemblyService).GetMethod("SaveAssembly", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(service, new object[] { assembly, null, db });

                // With no WipIds list, the typed-in id alone becomes the saved list.
                Assert.Equal(new[] { "W9" }, saved.Component.WipIds.Select(w => w.WipId));
            }
        }
    }
}

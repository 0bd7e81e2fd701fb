using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
            var type = typeof(DbAssemblyService).GetNestedType(holder, BindingFlags.NonPublic);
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
            var notes = new List<NoteViewModel>
            {
                new NoteViewModel { Id = 1, ComponentId = wheelId, Note = "Flange checked" },
                new NoteViewModel { Id = 1, ComponentId = assemblyId, Note = "Set on hold" }
            };

            typeof(DbAssemblyService).GetMethod("LoadSubcomponents", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[]
            {
                assembly, assemblyId, false, Rows("tempSubcompnent", wheel), Rows("tempElement"), notes, Rows("tempShipments"), Rows("tempMountData"), null
            });

            var loaded = assembly.SubComponents.GetComponent("WHEEL", 1);
            Assert.Equal(new[] { "Flange checked" }, loaded.Notes.Select(n => n.Note));
            Assert.True(loaded.HasData);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Mono.Cecil;
using Mono.Cecil.Cil;
using ShopManager.Service;
using ShopManager.ViewModel.ImportExport;
using SystemManager;
using Xunit;

namespace ShopManager.Tests
{
    /// <summary>
    /// The System Manager's Tools menu: the Excel template, the component and wheelset imports,
    /// the report import and the licence request.
    /// </summary>
    public class SystemManagerToolsTests
    {
        /// <summary>
        /// What one fake worksheet received: its name, its proxy, and each cell written through the
        /// range's default setter, keyed by the row and column as passed.
        /// </summary>
        private class Sheet
        {
            public string Name;
            public object Proxy;
            public readonly Dictionary<(object Row, object Column), object> Cells = new Dictionary<(object, object), object>();
        }

        /// <summary>
        /// A stand-in for an Excel interop type (embedded in the program, so named here by text).
        /// </summary>
        private static object Stub(string type, Func<IMethodCallMessage, object> answer) =>
            Stub(typeof(ImportExportHelper).Assembly.GetType("Microsoft.Office.Interop.Excel." + type), call =>
            {
                var result = answer(call);
                // Void calls give null. Any other call the test leaves unanswered gets Default.
                return ((MethodInfo)call.MethodBase).ReturnType == typeof(void) ? null : result ?? Default(call);
            });

        /// <summary>
        /// Fake&lt;T&gt;.Of, called for a type that is known only at run time.
        /// </summary>
        private static object Stub(Type type, Func<IMethodCallMessage, object> answer) =>
            typeof(Fake<>).MakeGenericType(type).GetMethod("Of").Invoke(null, new object[] { answer });

        /// <summary>
        /// What an Excel call gives when the test sets nothing: another stand-in (a range for the
        /// untyped results), or the type's default.
        /// </summary>
        private static object Default(IMethodCallMessage call)
        {
            var type = ((MethodInfo)call.MethodBase).ReturnType;
            // Interface results are faked again, and their calls fall back to Default in turn. For
            // example, get_Workbooks on an unset application gives a Workbooks fake whose calls
            // give more fakes. Value types give their zero value.
            return type == typeof(object) ? Stub("Range", c => null)
                : type.IsInterface ? Stub(type, Default)
                : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// An Excel whose one workbook keeps the names and cells of its sheets, handed to the
        /// template as the one it starts.
        /// </summary>
        private static void Excel(List<Sheet> sheets, Action shown)
        {
            object NewSheet()
            {
                var sheet = new Sheet();
                // set__Default(row, column, value) stores the value under (row, column). Reads
                // return null, and the wrapper turns that into a fresh range.
                var cells = Stub("Range", call => call.MethodName == "set__Default" ? sheet.Cells[(call.Args[0], call.Args[1])] = call.Args[2] : null);
                // set_Name records the sheet name, which is how the asserts find each sheet.
                sheet.Proxy = Stub("_Worksheet", call => call.MethodName == "set_Name" ? sheet.Name = (string)call.Args[0] : call.MethodName == "get_Cells" ? cells : null);
                sheets.Add(sheet);
                return sheet.Proxy;
            }

            // The first sheet exists before any Add because it is the workbook's ActiveSheet. The
            // template names it rather than adding it.
            var first = NewSheet();
            // Add creates and records a new sheet. Every other call is taken as a lookup by the
            // name in its first argument.
            var worksheets = Stub("Sheets", call => call.MethodName == "Add" ? NewSheet() : sheets.FirstOrDefault(s => s.Name == (string)call.Args[0])?.Proxy);
            var workbook = Stub("Workbook", call => call.MethodName == "get_ActiveSheet" ? first : call.MethodName == "get_Worksheets" ? worksheets : null);
            // Every Workbooks call, whether Add or any other, returns the same single workbook.
            var workbooks = Stub("Workbooks", call => workbook);
            var excel = Stub("Application", call =>
            {
                // Making Excel visible is what counts as the template being shown.
                if (call.MethodName == "set_Visible")
                    shown();
                return call.MethodName == "get_Workbooks" ? workbooks : null;
            });
            // CreateExcel is a static delegate field taking no arguments. It is replaced by a
            // lambda that returns this fake cast to the delegate's result type. Because the field
            // is static, the fake stays in place after this test.
            var create = typeof(ImportExportHelper).GetField("CreateExcel");
            create.SetValue(null, Expression.Lambda(create.FieldType, Expression.Convert(Expression.Constant(excel), create.FieldType.GetGenericArguments()[0])).Compile());
        }

        [Fact]
        public void TheTemplateHoldsTheSheetsWithTheComponentTypesAndElementsPicked()
        {
            // AXLE is Components[0] and WHEEL is Components[1]; only WHEEL has a job code.
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call => new List<ComponentTypeViewModel> { new ComponentTypeViewModel { Name = "AXLE" }, new ComponentTypeViewModel { Name = "WHEEL", JobCode = "W" } }));
            // Component elements are built per type from the second argument: AXLE gets AXLE_SN.
            // RIM, InspectionElements[1], is the only status element.
            ServiceLocator.Instance.AddService(Fake<IElementDescriptionService>.Of(call => call.MethodName == nameof(IElementDescriptionService.GetEditableInspectionElementDescriptions)
                ? new List<ElementDescriptionViewModel> { new InspectionElementDescriptionViewModel { ElementId = "FLANGE" }, new InspectionElementDescriptionViewModel { ElementId = "RIM", IsStatusElement = true } }
                : new List<ElementDescriptionViewModel> { new ComponentElementDescriptionViewModel { ElementId = call.Args[1] + "_SN", ComponentType = (string)call.Args[1], DisplayName = "Serial" } }));
            var sheets = new List<Sheet>();
            var shown = false;
            Excel(sheets, () => shown = true);
            var template = new TemplateGeneratorViewModel();
            bool? closed = null;
            template.CloseWindow += (s, result) => closed = result;

            // Picks WHEEL, the first component detail (AXLE_SN) and RIM. Only these should reach
            // the sheets.
            template.Components[1].IsChecked = true;
            template.ComponentDetails[0].IsChecked = true;
            template.InspectionElements[1].IsChecked = true;
            template.OkCommand.Execute(null);

            // Seven sheets, in the order the template names them; the first is the active sheet.
            Assert.Equal(new[] { "ComponentTypes", "ScrapReasons", "ComponentElements", "Inspections", "InspectionElements", "Lookups", "Requirements" }, sheets.Select(s => s.Name));
            // The values written to one row of a sheet, in column order.
            object[] Row(string sheet, int row) => sheets.Single(s => s.Name == sheet).Cells.Where(c => (int)c.Key.Row == row).OrderBy(c => (int)c.Key.Column).Select(c => c.Value).ToArray();
            Assert.Equal(new object[] { "WHEEL", null, "W", null, false, null, null }, Row("ComponentTypes", 2));
            Assert.Equal(new object[] { "AXLE_SN", "AXLE", "Serial" }, Row("ComponentElements", 2).Take(3));
            // Column 0 holds the element id and column 15 holds its status flag.
            Assert.Equal(new object[] { "RIM", true }, Row("InspectionElements", 2).Where((v, i) => i == 0 || i == 15));
            // Nothing below row 2 means each sheet has at most one data row: the picked item
            // alone.
            Assert.Empty(sheets.SelectMany(s => s.Cells.Keys).Where(k => (int)k.Row > 2));
            // Excel is shown and the dialog closes with true.
            Assert.True(shown && closed == true);
        }

        /// <summary>
        /// Records whatever is saved: the argument of IComponentService.Save, and the first
        /// argument of any IAssemblyService call. cidExists answers CidExists, and Save always
        /// reports success.
        /// </summary>
        private static List<object> Saved(Func<IMethodCallMessage, bool> cidExists)
        {
            var saved = new List<object>();
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call =>
            {
                if (call.MethodName == nameof(IComponentService.Save))
                    saved.Add(call.Args[0]);
                return call.MethodName == nameof(IComponentService.CidExists) ? cidExists(call) : call.MethodName == nameof(IComponentService.Save) ? (object)true : null;
            }));
            ServiceLocator.Instance.AddService(Fake<IAssemblyService>.Of(call =>
            {
                saved.Add(call.Args[0]);
                return true;
            }));
            // AXLE has the elements SN and AXLE_SN, and WHEEL has HeatNumber. These are the only
            // elements a file's elements can map to.
            ServiceLocator.Instance.AddService(Fake<IElementDescriptionService>.Of(call => call.MethodName == nameof(IElementDescriptionService.GetEditableComponentElementDescriptions)
                ? new List<ElementDescriptionViewModel>
                {
                    new ComponentElementDescriptionViewModel { ElementId = "SN", DisplayName = "Serial", ComponentType = "AXLE" },
                    new ComponentElementDescriptionViewModel { ElementId = "AXLE_SN", DisplayName = "Axle serial", ComponentType = "AXLE" },
                    new ComponentElementDescriptionViewModel { ElementId = "HeatNumber", DisplayName = "Heat", ComponentType = "WHEEL" }
                }
                : null));
            ServiceLocator.Instance.AddService(Fake<ILocationService>.Of(call => null));
            return saved;
        }

        private static string ImportFile(string text)
        {
            // GetTempFileName creates an empty file, which is then overwritten with the text.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// An element of the file keeps the shop's element of its type and id; one with no such
        /// element is left out; a component whose CID is stored already is refused and told so. A
        /// component exported by another shop, with its id and customer, is saved as a new one of
        /// this shop.
        /// </summary>
        [Fact]
        public void TheComponentsOfAFileAreSavedWithTheirElementsMappedAndAStoredCidIsRefused()
        {
            // The second argument of CidExists is the CID; only ABCD00000002 counts as stored.
            var saved = Saved(call => (string)call.Args[1] == "ABCD00000002");
            // The importing shop is ABCD, while the first component of the file belongs to WXYZ.
            BRIRAVIK.Security.CurrentUser.AARShopCode = "ABCD";
            var import = new ImportComponentsViewModel();

            import.Read(ImportFile("[{\"Id\":\"" + Guid.NewGuid() + "\",\"AarShopCode\":\"WXYZ\",\"Customer\":{\"Id\":\"" + Guid.NewGuid() + "\"},\"Cid\":\"ABCD00000001\",\"ComponentType\":\"AXLE\",\"Elements\":[{\"ElementId\":\"SN\",\"Value\":\"A-1\"},{\"ElementId\":\"OLD\",\"Value\":\"x\"}]}," +
                             "{\"Cid\":\"ABCD00000002\",\"ComponentType\":\"AXLE\",\"Elements\":[{\"ElementId\":\"SN\",\"Value\":\"A-2\"}]}]"));
            import.ImportCommand.Execute(null);

            // SN finds its element by id. OLD has none, so it pairs with the entry whose display
            // name is UNMAPPED.
            Assert.Equal(new[] { "SN", "UNMAPPED" }, import.ElementPairs.Select(p => p.Value.ElementId ?? p.Value.DisplayName));
            var component = Assert.IsType<ComponentViewModel>(saved.Single());
            Assert.Equal(("ABCD00000001", "SN", "A-1", "Serial"), (component.Cid, component.Elements.Single().ElementId, component.Elements.Single().Value, component.Elements.Single().DisplayName));
            // The file's id, shop and customer are dropped, so the component is saved new under
            // the user's shop.
            Assert.Equal(((Guid?)null, "ABCD", (Customer)null), (component.Id, component.AarShopCode, component.Customer));
            // One message per component, in file order.
            Assert.Equal(new[] { "Imported", "CID ABCD00000002 already exists" }, import.Components.Select(c => c.Message));
        }

        [Fact]
        public void AWheelsetOfAVersion5FileIsSavedWithItsAxleAndWheelsAsMapped()
        {
            var saved = Saved(call => false);
            var import = new ImportAssemblyViewModel();

            import.Read(ImportFile("<Wheelsets><Wheelset><ComponentID value=\"ABCD00000010\" /><WIPID value=\"W-7\" /><MachineNo value=\"3\" /><Customer value=\"RR\" />" +
                             "<Axle><ComponentID value=\"AX1\" /><SerialNumber value=\"S-1\" /></Axle>" +
                             "<Wheel><ComponentID value=\"WH1\" /><HeatNumber value=\"H1\" /><WheelNo value=\"1\" /></Wheel>" +
                             "<Wheel><ComponentID value=\"WH2\" /><HeatNumber value=\"H2\" /><WheelNo value=\"2\" /></Wheel></Wheelset></Wheelsets>"));
            import.ElementPairs.Single(p => p.Key.ElementId == "SerialNumber").Value = import.AllElements.Single(e => e.ElementId == "AXLE_SN");
            import.ImportCommand.Execute(null);

            var wheelset = Assert.IsType<UPR5AssemblyViewModel>(saved.Single());
            // MachineNo "3" is read as a short.
            Assert.Equal(("ABCD00000010", "W-7", (short)3, "WHEELSET"), (wheelset.Cid, wheelset.LastWipId, wheelset.MachineNumber, wheelset.ComponentType));
            Assert.Empty(wheelset.Elements);
            // The axle is index 1; the wheels take their WheelNo. Each sub-component keeps only
            // its mapped elements.
            Assert.Equal(new[] { "AXLE 1 AX1 AXLE_SN=S-1", "WHEEL 1 WH1 HeatNumber=H1", "WHEEL 2 WH2 HeatNumber=H2" },
                wheelset.SubComponents.Select(c => $"{c.ComponentType} {c.ComponentIndex} {c.Cid} {string.Join(",", c.Elements.Select(e => e.ElementId + "=" + e.Value))}"));
            Assert.Equal("Imported", import.Assemblies.Single().Message);
        }

        /// <summary>
        /// Each command of the Tools menu creates the view model of its dialog, which
        /// ConfigureDialogServices maps to its window (the dialog service shows WPF windows, which
        /// Mono lacks, so the compiled code is read); the report import's own work is tested in
        /// BRIRAVIK.Services.Tests.
        /// </summary>
        [Fact]
        public void EachToolOfTheSystemManagerOpensADialogMappedToItsWindow()
        {
            // Reads the program's own assembly from disk, without loading its WPF windows.
            using (var module = ModuleDefinition.ReadModule(typeof(SystemManagerViewModel).Assembly.Location))
            {
                // A method's instructions together with those of the lambdas and local functions
                // named after it, which may sit in nested types.
                IEnumerable<Instruction> Body(TypeDefinition type, string method) =>
                    type.NestedTypes.Concat(new[] { type }).SelectMany(t => t.Methods).Where(m => m.Name == method || m.Name.StartsWith("<" + method + ">")).SelectMany(m => m.Body.Instructions);
                // Every type loaded by ldtoken in ConfigureDialogServices.
                var tokens = Body(module.GetType(typeof(ServiceInjector).FullName), nameof(ServiceInjector.ConfigureDialogServices))
                    .Where(i => i.OpCode == OpCodes.Ldtoken).Select(i => ((TypeReference)i.Operand).FullName).ToList();
                // The tokens come in pairs, view model then window, so every even position holds a
                // mapped view model.
                var mapped = tokens.Where((t, i) => i % 2 == 0).ToList();

                // Each command's getter must create exactly one mapped view model; Single throws
                // on none or on two.
                var opened = new[] { "GenerateTemplateCommand", "ImportComponentsCommand", "ImportWheelsetsCommand", "ImportReportsCommand", "RequestLicenseCommand" }
                    .Select(c => Body(module.GetType(typeof(SystemManagerViewModel).FullName), "get_" + c)
                        .Where(i => i.OpCode == OpCodes.Newobj).Select(i => ((MethodReference)i.Operand).DeclaringType.FullName).Single(mapped.Contains));

                Assert.Equal(new[] { typeof(TemplateGeneratorViewModel), typeof(ImportComponentsViewModel), typeof(ImportAssemblyViewModel), typeof(ImportReportsViewModel), typeof(RequestLicenseViewModel) }.Select(t => t.FullName), opened);
            }
        }
    }
}

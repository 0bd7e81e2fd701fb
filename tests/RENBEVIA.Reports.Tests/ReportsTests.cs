/*
 * Tests the report layer against an inline report definition with four parameters. One test builds
 * an RDLViewer over it and finds the parameter prompt in the control tree. It then checks that
 * choices made in the prompt's combo box, checked list and radio buttons reach the report's
 * parameters. The other tests check ReportFactory's local version lookup, and that a download from
 * an unreachable database leaves the local file alone. ReportFactory's static Parameters are
 * restored after use, and its ConnectionString is left null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Reporting.WinForms;
using Xunit;

// The viewer test runs a WinForms message loop; nothing else may drive WinForms beside it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENBEVIA.Reports.Tests
{
    public class ReportsTests
    {
        /// <summary>
        /// Shop is single-valued with two labelled values, Axles is multi-valued with A as default,
        /// Final is a Boolean defaulting to false, and ID is a hidden integer with no default.
        /// </summary>
        private const string Rdl = @"<Report xmlns=""http://schemas.microsoft.com/sqlserver/reporting/2008/01/reportdefinition"">
  <ReportParameters>
    <ReportParameter Name=""Shop"">
      <DataType>String</DataType>
      <Prompt>Shop</Prompt>
      <ValidValues><ParameterValues>
        <ParameterValue><Value>1</Value><Label>North</Label></ParameterValue>
        <ParameterValue><Value>2</Value><Label>South</Label></ParameterValue>
      </ParameterValues></ValidValues>
    </ReportParameter>
    <ReportParameter Name=""Axles"">
      <DataType>String</DataType>
      <MultiValue>true</MultiValue>
      <Prompt>Axles</Prompt>
      <DefaultValue><Values><Value>A</Value></Values></DefaultValue>
      <ValidValues><ParameterValues>
        <ParameterValue><Value>A</Value></ParameterValue>
        <ParameterValue><Value>B</Value></ParameterValue>
        <ParameterValue><Value>C</Value></ParameterValue>
      </ParameterValues></ValidValues>
    </ReportParameter>
    <ReportParameter Name=""Final"">
      <DataType>Boolean</DataType>
      <Prompt>Final only</Prompt>
      <DefaultValue><Values><Value>false</Value></Values></DefaultValue>
    </ReportParameter>
    <ReportParameter Name=""ID"">
      <DataType>Integer</DataType>
      <Hidden>true</Hidden>
      <Prompt>ID</Prompt>
    </ReportParameter>
  </ReportParameters>
</Report>";

        private static IEnumerable<Control> All(Control parent)
        {
            // Every descendant of parent, each control before its own children, depth first.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        [Fact]
        public void The_prompt_shows_the_definitions_parameters_and_hands_the_chosen_values_to_the_report()
        {
            var report = new Report { Name = "Wheelsets", Engine = ReportEngines.RDL, Data = Encoding.UTF8.GetBytes(Rdl) };
            var oldParameters = ReportFactory.Parameters;
            ReportFactory.ConnectionString = null;
            // The hidden ID parameter is filled from here; the case-insensitive comparer lets the
            // key id match ID, giving 42.
            ReportFactory.Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "id", 42 } };
            // The Reports database is not here: each data refresh fails and shows a message box,
            // which this timer closes.
            var closer = new Timer { Interval = 50 };
            closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close());
            closer.Start();
            try
            {
                var viewer = new RDLViewer(report);
                var prompt = All(viewer).OfType<RDLParameterPrompt>().Single();

                // ID is hidden, so only three prompts get labels, in definition order.
                Assert.Equal(new[] { "Shop", "Axles", "Final only" }, All(prompt).OfType<Label>().Select(l => l.Text));
                Assert.Equal(new[] { "42" }, prompt.Report.GetParameters()["ID"].Values);

                var shop = All(prompt).OfType<ComboBox>().Single();
                shop.SelectedItem = shop.Items.Cast<ValidValue>().Single(v => v.Label == "South");
                var axles = All(prompt).OfType<CheckedListBox>().Single();
                // Index 3 is C, because the list starts with an entry standing for all values,
                // followed by A, B and C; with the default A still checked, the values become A
                // and C.
                axles.SetItemChecked(3, true);
                All(prompt).OfType<RadioButton>().Single(r => r.Text == "True").Checked = true;

                ReportParameterInfoCollection values = prompt.Report.GetParameters();
                Assert.Equal(new[] { "2" }, values["Shop"].Values);
                Assert.Equal(new[] { "A", "C" }, values["Axles"].Values);
                Assert.Equal(new[] { "True" }, values["Final"].Values);

                // Checking the first entry selects all three values; unchecking it clears them
                // all.
                axles.SetItemChecked(0, true);
                Assert.Equal(new[] { "A", "B", "C" }, prompt.Report.GetParameters()["Axles"].Values);
                axles.SetItemChecked(0, false);
                Assert.Empty(prompt.Report.GetParameters()["Axles"].Values);
            }
            finally
            {
                closer.Dispose();
                ReportFactory.Parameters = oldParameters;
            }
        }

        [Fact]
        public void The_local_version_is_the_assembly_version_else_the_file_version_else_none()
        {
            string assembly = typeof(Xunit.FactAttribute).Assembly.Location;
            // A managed assembly reports its assembly version.
            Assert.Equal(System.Reflection.AssemblyName.GetAssemblyName(assembly).Version, ReportFactory.GetLocalFileVersion(assembly));

            string rdl = Path.GetTempFileName();
            try
            {
                File.WriteAllText(rdl, Rdl);
                // A file with no version information still exists and gives 0.0.0.0.
                Assert.Equal(new Version(0, 0, 0, 0), ReportFactory.GetLocalFileVersion(rdl));
            }
            finally
            {
                File.Delete(rdl);
            }

            // Once the file is deleted there is no version at all, so the result is null.
            Assert.Null(ReportFactory.GetLocalFileVersion(rdl));
        }

        [Fact]
        public void A_failed_download_returns_false_and_leaves_the_local_report_as_it_was()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string report = Path.Combine(Directory.CreateDirectory(folder).FullName, "Shop.rdl");
            // Port 1 on the loopback address with a one-second timeout, so the connection fails
            // quickly and the download fails with it.
            ReportFactory.ConnectionString = "Server=127.0.0.1,1;Connect Timeout=1";
            try
            {
                // With no local file, the failed download returns false and creates none.
                Assert.False(ReportFactory.DownloadFileAndSave(report));
                Assert.False(File.Exists(report));

                File.WriteAllText(report, Rdl);
                // An existing local file keeps its exact text after the failure.
                Assert.False(ReportFactory.DownloadFileAndSave(report));
                Assert.Equal(Rdl, File.ReadAllText(report));
            }
            finally
            {
                ReportFactory.ConnectionString = null;
                Directory.Delete(folder, true);
            }
        }
    }
}

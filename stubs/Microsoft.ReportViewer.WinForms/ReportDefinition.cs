// Part of the stand-in for Microsoft.Reporting.WinForms (not served here): reads what LocalReport
// needs from an RDL or RDLC definition, namely its parameters and its subreport references. No
// expression is evaluated: a value that starts with '=' counts as no value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    internal class ReportDefinition
    {
        private static readonly Regex ParameterReference = new Regex(@"Parameters!(\w+)");

        internal class Parameter
        {
            public string Name;
            public ParameterDataType DataType;
            public bool Nullable, AllowBlank, MultiValue, PromptUser, Visible;
            public bool DefaultValuesQueryBased, ValidValuesQueryBased;
            public string Prompt;
            public List<string> DefaultValues;
            public List<ValidValue> ValidValues;
            public List<string> DependsOn;
        }

        internal class SubreportReference
        {
            public string ReportName;
            public Dictionary<string, string> ParameterValues;
        }

        public List<Parameter> Parameters { get; private set; }

        public List<SubreportReference> Subreports { get; private set; }

        public static ReportDefinition Load(Stream stream)
        {
            XElement root = XDocument.Load(stream).Root;
            XNamespace ns = root.Name.Namespace;
            var dataSets = root.Descendants(ns + "DataSet").ToDictionary(d => (string)d.Attribute("Name"), d => d);

            var definition = new ReportDefinition();
            definition.Parameters = root.Descendants(ns + "ReportParameter").Select(p =>
            {
                XElement defaultValue = p.Element(ns + "DefaultValue");
                XElement validValues = p.Element(ns + "ValidValues");
                // A parameter depends on the parameters named in its defaults and valid values,
                // and in the queries of the datasets that these read.
                var sources = new List<XElement> { defaultValue, validValues };
                sources.AddRange(new[] { defaultValue, validValues }
                    .Select(e => (string)e?.Element(ns + "DataSetReference")?.Element(ns + "DataSetName"))
                    .Where(name => name != null && dataSets.ContainsKey(name))
                    .Select(name => dataSets[name]));
                string prompt = (string)p.Element(ns + "Prompt");
                // In this stub, query-based default and valid values get no values, while
                // ReportViewer runs the dataset query to fill them.
                return new Parameter
                {
                    Name = (string)p.Attribute("Name"),
                    DataType = (ParameterDataType)Enum.Parse(typeof(ParameterDataType), (string)p.Element(ns + "DataType") ?? "String", true),
                    Nullable = Flag(p, ns + "Nullable"),
                    AllowBlank = Flag(p, ns + "AllowBlank"),
                    MultiValue = Flag(p, ns + "MultiValue"),
                    Prompt = prompt,
                    PromptUser = prompt != null,
                    Visible = !Flag(p, ns + "Hidden"),
                    DefaultValuesQueryBased = defaultValue?.Element(ns + "DataSetReference") != null,
                    ValidValuesQueryBased = validValues?.Element(ns + "DataSetReference") != null,
                    DefaultValues = Literals(defaultValue?.Element(ns + "Values")?.Elements(ns + "Value")).ToList(),
                    ValidValues = validValues?.Element(ns + "ParameterValues") == null ? null :
                        validValues.Element(ns + "ParameterValues").Elements(ns + "ParameterValue")
                            .Select(v => new ValidValue((string)v.Element(ns + "Label") ?? (string)v.Element(ns + "Value"), (string)v.Element(ns + "Value")))
                            .ToList(),
                    DependsOn = sources.Where(e => e != null)
                        .SelectMany(e => ParameterReference.Matches(e.ToString()).Cast<Match>().Select(m => m.Groups[1].Value))
                        .Distinct().ToList()
                };
            }).ToList();

            definition.Subreports = root.Descendants(ns + "Subreport").Select(s => new SubreportReference
            {
                ReportName = (string)s.Element(ns + "ReportName"),
                ParameterValues = (s.Element(ns + "Parameters")?.Elements(ns + "Parameter") ?? Enumerable.Empty<XElement>())
                    .ToDictionary(x => (string)x.Attribute("Name"), x => (string)x.Element(ns + "Value"))
            }).ToList();
            return definition;
        }

        /// <summary>
        /// Snapshots of the parameters holding the given values, with their dependencies joined.
        /// </summary>
        public ReportParameterInfoCollection CreateInfos(IDictionary<string, List<string>> values)
        {
            var infos = Parameters.Select(p => new ReportParameterInfo
            {
                Name = p.Name,
                DataType = p.DataType,
                Nullable = p.Nullable,
                AllowBlank = p.AllowBlank,
                MultiValue = p.MultiValue,
                Prompt = p.Prompt,
                PromptUser = p.PromptUser,
                Visible = p.Visible,
                AreDefaultValuesQueryBased = p.DefaultValuesQueryBased,
                AreValidValuesQueryBased = p.ValidValuesQueryBased,
                ValidValues = p.ValidValues,
                Values = new List<string>(values.ContainsKey(p.Name) ? values[p.Name] : p.DefaultValues).AsReadOnly()
            }).ToList();

            foreach (ReportParameterInfo info in infos)
            {
                Parameter parameter = Parameters.First(p => p.Name == info.Name);
                info.Dependencies = new ReportParameterInfoCollection(
                    infos.Where(i => i != info && parameter.DependsOn.Contains(i.Name)).ToList());
                info.Dependents = new ReportParameterInfoCollection(
                    infos.Where(i => i != info && Parameters.First(p => p.Name == i.Name).DependsOn.Contains(info.Name)).ToList());
            }
            return new ReportParameterInfoCollection(infos);
        }

        /// <summary>
        /// The values that are not expressions.
        /// </summary>
        private static IEnumerable<string> Literals(IEnumerable<XElement> values)
        {
            return (values ?? Enumerable.Empty<XElement>()).Select(v => v.Value).Where(v => !v.StartsWith("="));
        }

        private static bool Flag(XElement parameter, XName name)
        {
            return string.Equals((string)parameter.Element(name), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}

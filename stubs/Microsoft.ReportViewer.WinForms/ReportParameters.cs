// Stand-in for the report parameter types of Microsoft.Reporting.WinForms (ReportParameter,
// ReportParameterInfo and its collection, ParameterDataType, ValidValue), which are not served
// here. ReportParameterInfo is a snapshot that LocalReport.GetParameters builds from the RDL.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Reporting.WinForms
{
    public enum ParameterDataType
    {
        Boolean,
        DateTime,
        Integer,
        Float,
        String
    }

    /// <summary>
    /// A value handed to LocalReport.SetParameters.
    /// </summary>
    public class ReportParameter
    {
        public string Name { get; set; }

        public List<string> Values { get; private set; }

        public ReportParameter(string name, string value)
            : this(name, new[] { value })
        {
        }

        public ReportParameter(string name, string[] values)
        {
            Name = name;
            Values = new List<string>(values);
        }
    }

    /// <summary>
    /// One entry of a parameter's list of valid values.
    /// </summary>
    public class ValidValue
    {
        public string Label { get; private set; }

        public string Value { get; private set; }

        public ValidValue(string label, string value)
        {
            Label = label;
            Value = value;
        }
    }

    /// <summary>
    /// A report parameter as defined in the RDL, with its values at the time GetParameters was
    /// called. Dependencies are the parameters that its defaults or valid values refer to.
    /// </summary>
    public class ReportParameterInfo
    {
        internal ReportParameterInfo()
        {
        }

        public string Name { get; internal set; }
        public ParameterDataType DataType { get; internal set; }
        public bool Nullable { get; internal set; }
        public bool AllowBlank { get; internal set; }
        public bool MultiValue { get; internal set; }
        public string Prompt { get; internal set; }
        public bool PromptUser { get; internal set; }
        public bool Visible { get; internal set; }
        public bool AreDefaultValuesQueryBased { get; internal set; }
        public bool AreValidValuesQueryBased { get; internal set; }

        /// <summary>
        /// Null when the RDL gives no literal list of valid values.
        /// </summary>
        public IList<ValidValue> ValidValues { get; internal set; }

        public IList<string> Values { get; internal set; }
        public ReportParameterInfoCollection Dependencies { get; internal set; }
        public ReportParameterInfoCollection Dependents { get; internal set; }
    }

    public class ReportParameterInfoCollection : ReadOnlyCollection<ReportParameterInfo>
    {
        internal ReportParameterInfoCollection(IList<ReportParameterInfo> list)
            : base(list)
        {
        }

        /// <summary>
        /// The parameter of that name, or null.
        /// </summary>
        public ReportParameterInfo this[string name]
        {
            get { return this.FirstOrDefault(p => p.Name == name); }
        }
    }
}

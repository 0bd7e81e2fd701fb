// Stand-in for Microsoft.Reporting.WinForms' ReportDataSource and ReportDataSourceCollection,
// which are not served here: the named data (a DataTable) a report's dataset is bound to.
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Reporting.WinForms
{
    public class ReportDataSource
    {
        public string Name { get; set; }

        public object Value { get; set; }

        public ReportDataSource(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class ReportDataSourceCollection : Collection<ReportDataSource>
    {
        /// <summary>
        /// The data source of that name, or null.
        /// </summary>
        public ReportDataSource this[string name]
        {
            get { return this.FirstOrDefault(d => d.Name == name); }
        }
    }
}

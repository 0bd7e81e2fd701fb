using System.Collections.ObjectModel;

namespace BRIRAVIK.Services.Query
{
    /// <summary>
    /// The saved queries of one kind, such as "Assemblies" or "Work Orders".
    /// </summary>
    public class PocoQueryGroup
    {
        public string Name { get; set; }

        public QueryType Type { get; set; }

        public ObservableCollection<PocoQuery> Queries { get; set; } = new ObservableCollection<PocoQuery>();

        public override string ToString()
        {
            return Name;
        }
    }
}

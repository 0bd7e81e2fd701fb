/*
 * Holds an inspection type name and raises a property-changed notification only when the assigned
 * value actually differs.
 */
namespace SystemManager
{

    public class PocoInspectionType : PocoElementTypeItem
    {
		private string _inspectionTypeName;
		public string InspectionTypeName
		{
			get { return _inspectionTypeName; }
			set
			{
                if (_inspectionTypeName != value)
                {
                    _inspectionTypeName = value;
                    OnPropertyChanged("InspectionTypeName");
                }
			}
		}
	}
}

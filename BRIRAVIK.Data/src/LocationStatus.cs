/*
 * One status string recorded for a location, referenced by LocationId.
 */
namespace BRIRAVIK.Data
{
    public class LocationStatus
    {
        public int LocationId { get; set; }
        public string Status { get; set; }

        public virtual Location Location { get; set; }
       
    }
}

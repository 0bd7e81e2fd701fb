/*
 * A location's numeric identifier paired with its display name.
 */
namespace BRIRAVIK.Dashboard
{
    public class Location
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}

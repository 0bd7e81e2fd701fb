/*
 * Result row naming a diagram with its database, integer id, owner name and owner id.
 */
namespace BRIRAVIK.Data
{
    public partial class sp_helpdiagrams_Result
    {
        public string Database { get; set; }
        public string Name { get; set; }
        public int ID { get; set; }
        public string Owner { get; set; }
        public int OwnerID { get; set; }
    }
}

/*
 * A default value for one element on one machine, identified by shop code, machine number and
 * element ID, and linked to the element's description.
 */
namespace BRIRAVIK.Data
{
    public class ElementDefault
    {
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public string ElementID { get; set; }
        public string Value { get; set; }

        public virtual Machine Machine { get; set; }
        public virtual ElementDescription ElementDescription { get; set; }
       
    }
}

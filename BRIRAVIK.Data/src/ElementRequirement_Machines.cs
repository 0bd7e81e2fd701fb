/*
 * Link row joining one element requirement to one machine, carrying the shop code, element ID and
 * machine number that identify both sides.
 */
namespace BRIRAVIK.Data
{
    public class ElementRequirement_Machines
    {
        public string AARShopCode { get; set; }
        public string ElementID { get; set; }
        public short MachineNumber { get; set; }

        public virtual ElementRequirement ElementRequirement { get; set; }
        public virtual Machine Machine { get; set; }
        public virtual Shop Shop { get; set; }
       
    }
}

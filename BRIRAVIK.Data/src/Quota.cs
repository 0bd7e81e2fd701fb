/*
 * Sets an integer goal for a machine and shift, naming a stored procedure as text.
 */
namespace BRIRAVIK.Data
{
    public partial class Quota
    {
        public int ShiftId { get; set; }
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Only the procedure's name is held; nothing in this class runs it.
        /// </summary>
        public string StoredProcedure { get; set; }
        public int Goal { get; set; }
    
        public virtual Machine Machine { get; set; }
        public virtual Shift Shift { get; set; }
    }
}

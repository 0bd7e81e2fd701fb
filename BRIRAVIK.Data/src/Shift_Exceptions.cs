/*
 * Marks a period within a shift by integer start and duration, with a description; ShiftId links
 * it to the Shift.
 */
namespace BRIRAVIK.Data
{
    public partial class Shift_Exceptions
    {
        public int Id { get; set; }
        public int ShiftId { get; set; }
        public int ExceptionStart { get; set; }
        public int Duration { get; set; }
        public string Description { get; set; }
    
        public virtual Shift Shift { get; set; }
    }
}

namespace BRIRAVIK.Services
{
    /// <summary>
    /// One setting of a shop (machine 0) or of one of its machines, as Settings reads and saves it
    /// (the Settings table of BRIRAVIK.Data).
    /// </summary>
    public class Setting
    {
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        public Setting(string aarShopCode, short machineNumber, string name, string value)
        {
            AARShopCode = aarShopCode;
            MachineNumber = machineNumber;
            Name = name;
            Value = value;
        }
    }
}

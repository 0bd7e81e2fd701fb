/*
 * Stores one named string setting for a machine at a shop.
 */
namespace BRIRAVIK.Data
{
    public partial class Setting
    {
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public string SettingName { get; set; }
        public string SettingValue { get; set; }
    
        public virtual Machine Machine { get; set; }

        /// <summary>
        /// Copies its four arguments unchecked; the Machine navigation is left null.
        /// </summary>
        public Setting(string aarShopCode, short machineNumber, string settingName, string settingValue)
        {
            this.AARShopCode = aarShopCode;
            this.MachineNumber = machineNumber;
            this.SettingName = settingName;
            this.SettingValue = settingValue;
        }

        /// <summary>
        /// Lets properties be filled after creation.
        /// </summary>
        public Setting()
        {
        }
    }
}

/*
 * A shop machine, named and typed by application, that serves as the hub for the records kept per
 * machine, from inspections and calibrations to mount history, production figures and licences.
 * Shop is its only single reference; every other navigation is a collection. Other entities point
 * at a machine by carrying both AARShopCode and MachineNumber, as DemountData, Downtime and
 * ElementDefault do.
 */
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
   public class Machine
    {

        /// <summary>
        /// Every collection property is created empty here, so code can add related records to a
        /// new machine without null checks. Shop is left null until it is set or loaded.
        /// </summary>
        public Machine()
        {
            BarcodeScanners = new HashSet<BarcodeScanner>();
            Calibrations = new HashSet<Calibration>();
         
            this.ElementRequirement_Machines = new HashSet<ElementRequirement_Machines>();
            AssemblyConfigurations = new HashSet<AssemblyConfiguration>();
            Settings = new HashSet<Setting>();
            AssemblyInspections = new HashSet<AssemblyInspection>();
            ComponentInspections = new HashSet<ComponentInspection>();
            DemountDatas = new HashSet<DemountData>();
            MountDatas = new HashSet<MountData>();
            MachineInspections = new HashSet<MachineInspection>();
            RunRates = new HashSet<RunRate>();
            Quotas = new HashSet<Quota>();
            Documents = new HashSet<Document>();
            DowntimeReasons = new HashSet<DowntimeReason>();
            this.Location = new HashSet<Location>();
            Licences = new HashSet<Licence>();
            
        }

        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public string MachineName { get; set; }
        public string ApplicationType { get; set; }

        public virtual ICollection<BarcodeScanner> BarcodeScanners { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ICollection<Calibration> Calibrations { get; set; }
      
        public virtual ICollection<ElementRequirement_Machines> ElementRequirement_Machines { get; set; }
        public virtual ICollection<AssemblyConfiguration> AssemblyConfigurations { get; set; }
        public virtual ICollection<Setting> Settings { get; set; }
        public virtual ICollection<AssemblyInspection> AssemblyInspections { get; set; }
        public virtual ICollection<ComponentInspection> ComponentInspections { get; set; }
        public virtual ICollection<DemountData> DemountDatas { get; set; }
        public virtual ICollection<MountData> MountDatas { get; set; }
        public virtual ICollection<MachineInspection> MachineInspections { get; set; }
        public virtual ICollection<RunRate> RunRates { get; set; }
        public virtual ICollection<Quota> Quotas { get; set; }


        /// <summary>
        /// Document and Location each keep a Machines collection, so these two relations can be
        /// walked from either end.
        /// </summary>
        public virtual ICollection<Document> Documents { get; set; }

        public virtual ICollection<DowntimeReason> DowntimeReasons { get; set; }

        public virtual ICollection<Location> Location { get; set; }
        public virtual ICollection<Licence> Licences { get; set; }
    }
}

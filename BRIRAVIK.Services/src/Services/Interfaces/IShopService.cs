using System;
using System.Collections.Generic;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// Shops and their machines.
    /// </summary>
    public interface IShopService
    {
        IEnumerable<BRIRAVIK.Services.ViewModels.Machine> GetMachines();
        IEnumerable<BRIRAVIK.Services.ViewModels.Machine> GetMachines(string aarshopcode);
        /// <summary>
        /// A machine is addressed by shop code and machine number together.
        /// </summary>
        bool MachineInUse(string aarshopcode, Int16 machineNumber);
        bool ShopInUse(string aarshopcode);
        BRIRAVIK.Services.ViewModels.Machine GetMachine(string aarshopcode, Int16 machineNumber);
        IEnumerable<string> GetShopCodes();
        IEnumerable<PocoShop> GetShops();
        PocoShop GetShop(String shopCode);
        void RemoveMachine(String aarshopcode, Int16 machineNumber);
        /// <summary>
        /// Shops are removed as objects but looked up by code.
        /// </summary>
        void RemoveShop(PocoShop shopToRemove);
        void SaveShop(PocoShop shop);
        void SaveMachineInspection(MachineInspectionViewModel vm);
        void SaveMachine(BRIRAVIK.Services.ViewModels.Machine machine);
        /// <summary>
        /// Copies a machine, by its number, from one shop code to another.
        /// </summary>
        void CopyMachineToShop(Int16 machineNumber, String originalShopCode, String newShopCode);
    }
}

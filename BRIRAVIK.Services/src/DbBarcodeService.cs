using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Security;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Implements IBarcodeService against the database; each method opens its own context from
    /// Database.getEntities and disposes it before returning, so no state is kept between calls.
    /// </summary>
    public class DbBarcodeService : IBarcodeService
    {
        public IEnumerable<PocoBarcodeDefinition> BarcodeDefinitions()
        {
            using (var db = Database.getEntities())
            {
                // ToList runs the query while the context is still open; the Select to
                // PocoBarcodeDefinition then runs lazily over that in-memory list, so enumerating
                // the result later does not need the disposed context.
                return db.BarcodeDefinitions.ToList().Select(b => new PocoBarcodeDefinition { ID = b.ID, Definition = b.Definition, Name = b.Name, Type = b.Type });
            }
        }

        public IEnumerable<PocoBarcodeScanner> BarcodeScanners(string aarShopCode, short machineNumber)
        {
            using (var db = Database.getEntities())
            {

                // The shop code and machine number filter runs in the query before ToList, so only
                // matching scanners are loaded and then copied into PocoBarcodeScanner objects.
                return db.BarcodeScanners.Where(b => b.AARShopCode == aarShopCode && b.MachineNumber == machineNumber).ToList().Select(b => new PocoBarcodeScanner { AARShopCode = b.AARShopCode, MachineNumber = b.MachineNumber, Name = b.Name, Parameters = b.Parameters, InterfaceType = b.InterfaceType });
            }
        }

        public bool RemoveBarcodeScanner(string shopCode, short machineNumber, string name)
        {
            using (var db = Database.getEntities())
            {
                // First throws when no scanner matches the shop code, machine number and name, so
                // the method returns true only after a row was removed and saved.
                BarcodeScanner sc = db.BarcodeScanners.Where(ss => ss.AARShopCode == shopCode && ss.MachineNumber == machineNumber && ss.Name == name).First();
                db.BarcodeScanners.Remove(sc);
                db.SaveChanges(CurrentUser.Username);
            }
            return true;
        }

        public bool AddBarcodeScanner(string shopCode, short machineNumber, string name, string interfaceType, string parameters)
        {
            using (var db = Database.getEntities())
            {
                try
                {
                    // A scanner is identified by shop code, machine number and name together, so
                    // calling this again with the same three values updates the existing row
                    // instead of adding a second one.
                    BarcodeScanner sc = db.BarcodeScanners.Where(bs => bs.AARShopCode == shopCode && bs.MachineNumber == machineNumber && bs.Name == name).FirstOrDefault();
                    if (sc == null)
                    {
                        sc = new BarcodeScanner();
                        sc.AARShopCode = shopCode;
                        sc.InterfaceType = interfaceType;
                        sc.MachineNumber = machineNumber;
                        sc.Name = name;
                        sc.Parameters = parameters;

                        db.BarcodeScanners.Add(sc);
                    }
                    else
                    {
                        // Only interface type and parameters change for an existing scanner,
                        // because the other three fields are the lookup key.
                        sc.InterfaceType = interfaceType;
                        sc.Parameters = parameters;
                    }

                    db.SaveChanges(CurrentUser.Username);
                }
                catch
                {
                    // Any exception from the lookup, the add or the save is reported as false
                    // instead of being thrown to the caller.
                    return false;
                }
            }
            return true;
        }

        public void SaveBarcodeDefinition(string name, string type, string definition, Guid? id)
        {
            using (var db = Database.getEntities())
            {
                Guid? currentId = id;
                BarcodeDefinition bd = db.BarcodeDefinitions.Where(bs => bs.ID == currentId).FirstOrDefault();
                // When no stored definition has the given id, a new one is added; the fields are
                // set afterwards so the same assignments serve both insert and update.
                if (bd == null)
                {
                    bd = new BarcodeDefinition();
                    db.BarcodeDefinitions.Add(bd);
                }
                bd.Name = name;
                bd.Type = type;
                bd.Definition = definition;

                db.SaveChanges(CurrentUser.Username);

                if (id != bd.ID)
                {
                    id = bd.ID;
                }
            }
        }

        public bool RemoveBarcodeDefinition(Guid id)
        {
            using (var db = Database.getEntities())
            {
                BarcodeDefinition bd = db.BarcodeDefinitions.Where(bs => bs.ID == id).FirstOrDefault();
                // An id that matches nothing returns false without throwing, unlike
                // RemoveBarcodeScanner.
                if (bd != null)
                {
                    db.BarcodeDefinitions.Remove(bd);
                    db.SaveChanges(CurrentUser.Username);
                    return true;
                }
            }
            return false;
        }
    }
}

/*
 * Reads and writes license quantities in the Licences table. Rows are matched by a license id
 * (obtained from LicenseType through LicenseIdAttribute), a shop code and a machine number. Each
 * row holds its count in Metadata, run through CryptoEngine.Encrypt on write and
 * CryptoEngine.Decrypt plus int.TryParse on read. Every method opens and disposes its own database
 * context. The two write methods upsert: a matching row gets new Metadata, otherwise a new row is
 * added.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    public class DbLicenseService : ILicenseService
    {
        /// <summary>
        /// Returns the rows for the given shop together with shared rows whose shop code is empty.
        /// A row whose id maps to no LicenseType gets the default LicenseType, and a null machine
        /// number becomes 0. Any exception is logged and null is returned, not an empty list.
        /// </summary>
        public List<LicenseViewModel> GetAllLicenses(string shopCode)
        {
            using (var db = Database.getEntities())
            {
                try
                {
                    // The rows are materialized here so that decryption and parsing run in memory
                    // rather than inside the query.
                    var licenses = db.Licences.Where(l=>l.AARShopCode == shopCode || l.AARShopCode == string.Empty).ToList();
                    var licenseViewModels = new List<LicenseViewModel>();
                    foreach (var license in licenses)
                    {
                        // A row whose decrypted Metadata is not an integer is skipped without any
                        // log entry.
                        if (int.TryParse(CryptoEngine.Decrypt(license.Metadata), out var licenseQty))
                        {
                            licenseViewModels.Add(new LicenseViewModel { 
                                                                        LicenseType = LicenseIdAttribute.GetLicenseType(license.Id).GetValueOrDefault(),
                                                                        ShopCode = license.AARShopCode,
                                                                        MachineId = license.MachineNumber.GetValueOrDefault(),
                                                                        LicenseQuantity = licenseQty
                    });
                }
                }

                    return licenseViewModels;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }

                return null;
            }
        }

        public int MaxLicensesAvailable(LicenseType licenseType, string shopCode, short machineNumber)
        {
            using (var db = Database.getEntities())
            {
                try
                {
                    var id = LicenseIdAttribute.GetId(licenseType);

                    // A row whose Id is Guid.Empty satisfies this filter on its own, whatever its
                    // type, machine or shop. Otherwise the id and shop must match, and so must
                    // either machine 0 or the given machine. Example: asking for machine 3 accepts
                    // rows with MachineNumber 0 or 3. No row, an unparsable value or an exception
                    // all yield 0.
                    var license = db.Licences.FirstOrDefault(l => l.Id == (Guid.Empty) ||
                                                                 ((l.Id == id) &&
                                                                 ((l.MachineNumber == 0) ||
                                                                  (l.MachineNumber == machineNumber)) &&
                                                                  l.AARShopCode == shopCode));

                    if (null == license)
                        return 0;
                    int licenseQty;
                    return int.TryParse(CryptoEngine.Decrypt(license.Metadata), out licenseQty) ?
                        licenseQty : 0;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }

                return 0;
            }
        }

        /// <summary>
        /// Same lookup as the overload above, but the machine is matched by name through the
        /// Machine navigation property. A null shopCode drops the shop condition, so a row for any
        /// shop can match.
        /// </summary>
        public int MaxLicensesAvailable(LicenseType licenseType, string shopCode, string machineName)
        {
            using (var db = Database.getEntities())
            {
                try
                {
                    var id = LicenseIdAttribute.GetId(licenseType);

                    var license = db.Licences.FirstOrDefault(l => l.Id == (Guid.Empty) ||
                                                                  ((l.Id == id) &&
                                                                  ((l.MachineNumber == 0) ||
                                                                   (l.Machine.MachineName == machineName)) &&
                                                                   (l.AARShopCode == shopCode || shopCode == null)));

                    if (null == license)
                        return 0;
                    int licenseQty;
                    return int.TryParse(CryptoEngine.Decrypt(license.Metadata), out licenseQty) ?
                        licenseQty : 0;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }

                return 0;
            }
        }

        /// <summary>
        /// Upserts the row keyed exactly by type, machine number and shop, with no machine-0
        /// fallback. Example: quantity 5 is stored as the result of Encrypt("5"). Exceptions are
        /// logged and swallowed, so the caller cannot tell whether the save happened.
        /// </summary>
        public void SetLicenseCount(LicenseType licenseType, int quantity, string shopCode, short machineNumber)
        {
            try
            {
                using (var db = Database.getEntities())
                {
                    var license = CryptoEngine.Encrypt(quantity.ToString());
                    var id = LicenseIdAttribute.GetId(licenseType);

                    var licenseEntry = db.Licences.FirstOrDefault(l => l.Id == id && l.MachineNumber == machineNumber &&
                                                                 l.AARShopCode == shopCode);

                    if (licenseEntry == null)
                    {
                        licenseEntry = new Licence()
                        {
                            Id = id,
                            AARShopCode = shopCode,
                            MachineNumber = machineNumber,
                            Metadata = license
                        };

                        db.Licences.Add(licenseEntry);
                    }


                    // Needed for the existing-row path; for a newly added row it repeats the value
                    // already set.
                    licenseEntry.Metadata = license;

                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Same upsert as SetLicenseCount, driven by a view model. It has no try/catch, so database
        /// and encryption errors reach the caller.
        /// </summary>
        public void SaveLicense(LicenseViewModel licenseVm)
        {
            using (var db = Database.getEntities())
            {
                var license = CryptoEngine.Encrypt(licenseVm.LicenseQuantity.ToString());
                var id = LicenseIdAttribute.GetId(licenseVm.LicenseType);

                var licenseEntry = db.Licences.FirstOrDefault(l => l.Id == id && l.MachineNumber == licenseVm.MachineId &&
                                                             l.AARShopCode == licenseVm.ShopCode);

                if (licenseEntry == null)
                {
                    licenseEntry = new Licence()
                    {
                        Id = id,
                        AARShopCode = licenseVm.ShopCode,
                        MachineNumber = licenseVm.MachineId,
                        Metadata = license
                    };

                    db.Licences.Add(licenseEntry);
                }


                licenseEntry.Metadata = license;

                db.SaveChanges();
            }
        }
    }
}

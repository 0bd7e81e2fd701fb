using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.ViewModels;
using Calibration = BRIRAVIK.Services.ViewModels.Calibration;
using CalibrationInstruction = BRIRAVIK.Services.ViewModels.CalibrationInstruction;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Converts calibration rows between the data entities and the view models; each method opens
    /// its own context through Database.getEntities and disposes it before returning, so callers
    /// only ever get view-model objects.
    /// </summary>
    public class DbCalibrationService : ICalibrationService
    {
        public Calibration GetLastCalibration(string tagName, string shopCode, short machineNumber)
        {
            using (var entities = Database.getEntities())
            {
                // Sorting newest first before FirstOrDefault picks the matching row with the
                // latest Timestamp for this device, shop and machine; if none match, the method
                // returns null.
                var calibration = entities.Calibrations.OrderByDescending(c => c.Timestamp)
                    .FirstOrDefault(c => c.DeviceName == tagName && c.AARShopCode == shopCode && c.MachineNumber == machineNumber);
                return calibration == null ? null : new Calibration
                {
                    Id = calibration.Id,
                    AARShopCode = calibration.AARShopCode,
                    MachineNumber = calibration.MachineNumber,
                    Coefficients = calibration.Coefficients,
                    DeviceName = calibration.DeviceName,
                    Operator = calibration.Operator,
                    Timestamp = calibration.Timestamp,
                    Units = calibration.Units
                };
            }
        }
        public IEnumerable<Calibration> GetCalibrations(string tagName, string shopCode, short machineNumber)
        {
            using (var entities = Database.getEntities())
            {
                // ToList runs the query while the context is still open; the Select after it is
                // deferred but works only on the loaded list, so enumerating the result later does
                // not touch the disposed context, and each enumeration builds new Calibration
                // objects.
                return entities.Calibrations.Where(c => c.DeviceName == tagName && c.AARShopCode == shopCode && c.MachineNumber == machineNumber).ToList()
                    .Select(cal => new Calibration{ Id = cal.Id, AARShopCode = cal.AARShopCode, MachineNumber = cal.MachineNumber, Coefficients = cal.Coefficients, DeviceName = cal.DeviceName, Operator = cal.Operator, Timestamp = cal.Timestamp, Units = cal.Units });
            }
        }

        /// <summary>
        /// Copies every field, Id included, from the view model into a new entity, so whatever Id
        /// the caller set is the one that gets stored.
        /// </summary>
        public void SaveNewCalibration(Calibration calibration)
        {
            using (var entities = Database.getEntities())
            {
                entities.Calibrations.Add(new Data.Calibration
                {
                    Id = calibration.Id,
                    AARShopCode = calibration.AARShopCode,
                    MachineNumber = calibration.MachineNumber,
                    Coefficients = calibration.Coefficients,
                    DeviceName = calibration.DeviceName,
                    Operator = calibration.Operator,
                    Timestamp = calibration.Timestamp,
                    Units = calibration.Units
                });
                // Commits the added row, passing the current user's name; without this call the
                // Add is discarded when the context is disposed.
                entities.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        /// Gets the names of each CalibrationInstruction in the data store. 
        /// This is used to pick an instruction file to use in calibration.
        /// </summary>
        /// <returns>the names ['1b Version2','2b Version 1']</returns>
        public IEnumerable<string> GetCalibrationInstructionNames(short transducerType)
        {
            // Only instructions whose TransducerType matches are returned, and ToList loads the
            // names before the context is disposed.
            using (var entities = Database.getEntities())
                return entities.CalibrationInstructions.Where(c => c.TransducerType == transducerType).Select(cal => cal.Name).ToList();
        }

        /// <summary>
        /// Unlike the overload above, this returns the name of every instruction, whatever its
        /// transducer type.
        /// </summary>
        public IEnumerable<string> GetCalibrationInstructionNames()
        {
            using (var entities = Database.getEntities())
                return entities.CalibrationInstructions.Select(cal => cal.Name).ToList();
        }

        /// <summary>
        /// Gets the data needed to load a CalibrationInstruction from the database.
        /// </summary>
        /// <param name="name">The name of a CalibrationInstruction.</param>
        /// <param name="transducerType">The transducer type.</param>
        /// <returns>the necessary data or null if none was found</returns>
        public CalibrationInstruction GetCustomInstruction(string name, short transducerType)
        {
            using (var entities = Database.getEntities())
            {
                // Name and transducer type together select the row; with no ordering, if several
                // rows share both values, this code does not fix which one is returned.
                var calibrationInstruction = entities.CalibrationInstructions.FirstOrDefault(x => x.Name == name && x.TransducerType == transducerType);
                // XamlData becomes CustomView, and an attached file's blob is wrapped in a new
                // MemoryStream that the caller owns; an instruction with no File gets a null
                // Attachment.
                return calibrationInstruction == null ? null : new CalibrationInstruction()
                {
                    Name = calibrationInstruction.Name,
                    TransducerType=calibrationInstruction.TransducerType,
                    CustomView = calibrationInstruction.XamlData,
                    Attachment = calibrationInstruction.File == null ? null : new System.IO.MemoryStream(calibrationInstruction.File.Blob)
                };
            }
        }
    }
}

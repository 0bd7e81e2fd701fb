/*
 * Keeps the update station list in memory, loads it from UpdateStations.xml beside the entry
 * assembly and writes it back there. Load must run before the other members use the list, and
 * until then Get returns null. AddOrUpdate replaces a matching entry but keeps its old timestamps
 * when the new ones are null. Save writes the file and, outside developer mode, uploads it by FTP.
 */
using ALRATRA;
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;

namespace NorraZo
{
    public class UpdateStationManager
    {
        private const string SaveFileName = "UpdateStations.xml";

        private UpdateStationList _stations;
        public UpdateStationList Stations {
            get {
                // Builds a new list with only stations whose LastStartup falls within the last 30
                // days, leaving out stations with no startup time; the station objects are shared
                // with the stored list.
                var stations = new UpdateStationList(_stations.Where(s => s.LastStartup.HasValue && s.LastStartup.Value > DateTimeOffset.Now.AddDays(-30)));
                return stations;
            }
        }

        /// <summary>
        /// Set when AddOrUpdate adds a station with no existing match, and cleared only after a
        /// successful upload in Save.
        /// </summary>
        private bool _upload = false;

        /// <summary>
        /// Uses the first usable key in this order: application plus computer name or IP, then
        /// machine number, machine name, computer name or IP within the shop code; returns null if
        /// no key is given or nothing matches, and the first match wins on duplicates.
        /// </summary>
        public UpdateStation Get(
            string aarShopCode,
            short? machineNumber,
            string machineName,
            string computerName,
            string ipAddress,
            string application)
        {
            Logger.LogInfo(string.Format("Finding UpdateStation by Application={0}, Shop Code={1}, Machine Name={2}, MachineNumber={3}, ComputerName={4}, IP={5}",
                application, aarShopCode, machineName, machineNumber, computerName, ipAddress));

            UpdateStation station = null;

            // Null only while Load has not yet run.
            if (_stations == null)
                return null;

            // Example: application "X" with computerName "A" matches a station with ComputerName
            // "A" and Application "X" in any shop, because the shop code is not compared here, and
            // a blank stored ComputerName never matches.
            if (!string.IsNullOrWhiteSpace(application))
                station = _stations.FirstOrDefault(
                                    s => ((!string.IsNullOrWhiteSpace(s.ComputerName) && s.ComputerName == computerName) ||
                                         (!string.IsNullOrWhiteSpace(s.IpAddress) && s.IpAddress == ipAddress)) && 
                                          s.Application == application);
            else if (machineNumber != null)
                station = _stations.FirstOrDefault(s => s.AarShopCode == aarShopCode && s.MachineNumber == machineNumber);
            else if (!string.IsNullOrWhiteSpace(machineName))
                station = _stations.FirstOrDefault(s => s.AarShopCode == aarShopCode && s.MachineName == machineName);
            else if (!string.IsNullOrWhiteSpace(computerName))
                station = _stations.FirstOrDefault(s => s.AarShopCode == aarShopCode && s.ComputerName == computerName);
            else if (!string.IsNullOrWhiteSpace(ipAddress))
                station = _stations.FirstOrDefault(s => s.AarShopCode == aarShopCode && s.IpAddress == ipAddress);

            Logger.LogInfo("Station " + (station == null ? "not " : "") + "found");

            return station;
        }

        public void AddOrUpdate(UpdateStation station)
        {
            var existing = Get(
                station.AarShopCode, 
                station.MachineNumber, 
                station.MachineName, 
                station.ComputerName, 
                station.IpAddress, 
                station.Application);

            if (existing != null)
            {
                // Copy over last login, startup and update times.
                if (station.LastLogin == null)
                    station.LastLogin = existing.LastLogin;
                if (station.LastStartup == null)
                    station.LastStartup = existing.LastStartup;
                if (station.LastUpdated == null)
                    station.LastUpdated = existing.LastUpdated;

                // The old entry is removed and the new one appended, so an updated station moves
                // to the end, away from the MachineNumber order Load set.
                _stations.Remove(existing);
            }
            else
            {
                _upload = true;
            }

            _stations.Add(station);
        }

        public void Delete(UpdateStation station)
        {
            // UpdateStation does not override Equals, so Contains and Remove compare references
            // and only the exact stored instance is removed.
            if (station != null && _stations.Contains(station))
                _stations.Remove(station);
        }

        public void Delete(
            string aarShopCode,
            short? machineNumber,
            string machineName,
            string computerName,
            string ipAddress,
            string application)
        {
            Delete(Get(aarShopCode, machineNumber, machineName, computerName, ipAddress, application));
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var fileName = Path.Combine(dir, SaveFileName);

            var xml = _stations.ToXML();
            File.WriteAllText(fileName, xml);

            // The local file is always written, but the FTP upload is skipped in developer mode.
            if (!MachineSettings.DeveloperMode)
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Credentials = UpdateSettings.Credentials;

                        // The remote file name is the shop code followed by "-Stations.xml".
                        var path = "ftp://" + UpdateSettings.FtpServer + "/Updater/Station Manager/" + UpdateSettings.AarShopCode + "-Stations.xml";
                        client.UploadFile(path, fileName);
                    }

                    // Reached only after a successful upload; any exception is logged and Save
                    // returns without rethrowing.
                    _upload = false;
                }
                catch (Exception e)
                {
                    Logger.LogError("Unable to upload StationManager file.");
                    Logger.LogException(e);
                }
            }
        }

        public void Load()
        {
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                var fileName = Path.Combine(dir, SaveFileName);

                if (File.Exists(fileName))
                {
                    var xml = File.ReadAllText(fileName);
                    // Sorted by MachineNumber, and OrderBy puts stations with a null machine
                    // number first.
                    _stations = new UpdateStationList(UpdateStationList.FromXML(xml).OrderBy(s => s.MachineNumber).ToList());
                }
                else
                {
                    _stations = new UpdateStationList();
                }
            }
            catch (Exception ex)
            {
                // On failure _stations keeps its previous value, or starts empty if there was none.
                Logger.LogError("Failed to load update station list.");
                Logger.LogException(ex);
                if (_stations == null)
                    _stations = new UpdateStationList();
            }
        }
    }
}

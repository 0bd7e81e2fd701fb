/*
 * Connects to an update service and, when a newer build exists and the user or settings allow it,
 * installs it and restarts the application. It also sends feature and help requests and saves a
 * zip of logs. The update address comes from settings and falls back to a path under the service
 * address. CheckForUpdate asks ShouldUpdate whether to go ahead. It then runs the download on a
 * worker thread while a progress dialog is open, and restarts or reports failure. The three
 * command handlers share the Updater connection and identify the station the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

using ALRATRA;
using ALRATRA.Logging;
using ALRATRA.UpdateClient;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

using Form = System.Windows.Forms;
using Cursors = System.Windows.Input.Cursors;
using Mouse = System.Windows.Input.Mouse;
using NorraZo.Models;
using NorraZo;

namespace BRIRAVIK.Common
{
    /// <summary>
    /// Static helpers whose methods all go through the shared Updater. That means CheckForUpdate's
    /// Connect call sets the endpoint that the later requests use.
    /// </summary>
    public static class UpdateHelper
    {
        /// <summary>
        /// Checks for any updates for this application and returns true if an update was performed.  In this case, the application should terminate and relaunch. 
        /// </summary>
        public static async Task<bool> CheckForUpdate(bool unattended = false)
        {
            // Every failure in the check, including a bad address or an unreachable server, falls
            // to the outer catch and yields false. The application then keeps running on its
            // current version.
            try
            {
                // ..Try to get updater address from settings
                string updateAddress = Settings.GetString("UpdateService\\EndpointAddress");

                // ..Default to the same url as the lorrania services 
                if (updateAddress == null)
                {
                    var lorrania6ServiceUrl = Settings.GetString("Lorrania6ServiceAddress");
                    if (!string.IsNullOrEmpty(lorrania6ServiceUrl))
                    {
                        // Any trailing slashes or backslashes on the service address are stripped
                        // before the fixed path is appended. For example, "base//" becomes
                        // "base/ALRATRA/UpdateService/Update".
                        updateAddress = lorrania6ServiceUrl.TrimEnd(new char[] { '\\', '/' }) + "/ALRATRA/UpdateService/Update";
                    }
                }
                // Only a missing setting triggers the fallback. An empty endpoint string is kept
                // and passed to Connect, while a null address after the fallback ends the check.
                if (updateAddress == null)
                {
                    return false;
                }

                Updater.Connect(updateAddress);
                // The logging hooks are set on every call, so Updater messages go to this
                // application's Logger.
                Updater.LogInfo = s => Logger.LogInfo(s);
                Updater.LogException = ex => Logger.LogException(ex);

                // The application name and shop code identify which build the server should
                // compare against. The same three arguments are passed to the version query and to
                // DoUpdate.
                if (!Updater.UpdateIsAvailable(MachineSettings.ApplicationName, null, CurrentUser.AARShopCode))
                {
                    Logger.LogInfo("No update available.");
                    return false;
                }

                Updater.GetCurrentVersionNumber(MachineSettings.ApplicationName, null, CurrentUser.AARShopCode);
                // Vos is read after GetCurrentVersionNumber, so it holds the server version just
                // fetched. That version is used for logging, the skip check and the prompt.
                string vos = Updater.Vos;
                Logger.LogInfo($"Version {vos} found on server.");

                if (!string.IsNullOrEmpty(MachineSettings.GetString("UpdateService\\SkipVersion")))
                {
                    // The skip rule is exact string equality. A skipped version stops suppressing
                    // the update as soon as the server offers any other version string.
                    if (MachineSettings.GetString("UpdateService\\SkipVersion") == vos)
                    {
                        Logger.LogInfo("Skip Version matched Server Version: " + vos);
                        return false;
                    }
                }

                if (ShouldUpdate(vos, unattended))
                {
                    // The progress range is 0 to 100 with a step of 1, matching the percent values
                    // the update callback writes into Value.
                    ProgressViewModel progress = new ProgressViewModel("Updating. Please Wait...", 0, 100, 1);

                    try
                    {
                        ServiceLocator.Instance.GetService<IDialogService>().ShowProgressDialog(progress);
                        string errorMessage = null;
                        // DoUpdate runs on a thread-pool task so the UI thread stays free to show
                        // the progress dialog while it awaits.
                        var updateSuccessful = await Task.Run(() =>
                        {
                            try
                            {
                                // The callback copies each percent and message into the view model
                                // and returns true every time.
                                return Updater.DoUpdate(MachineSettings.ApplicationName, null, CurrentUser.AARShopCode,
                                    (double percent, string msg) =>
                                    {
                                        progress.Value = percent;
                                        progress.Message = msg;
                                        return true;
                                    });
                            }
                            catch (Exception ex)
                            {
                                // The exception text is captured in the closure and shown in the
                                // failure message after the await. Here, a thrown update is
                                // treated the same as DoUpdate returning false.
                                errorMessage = ex.Message;

                                return false;
                            }
                        });
                        progress.Close();

                        bool result;

                        if (updateSuccessful)
                        {
                            // Clearing the skipped version after a successful install means a
                            // later version is offered again instead of being matched against an
                            // old skip.
                            MachineSettings.Set("UpdateService\\SkipVersion", "");
                            Settings.Save();

                            if (!unattended)
                            {
                                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.ApplicationWillRestart,
                                ResourceStrings.UpdateSuccessful);
                            }
                            // Restart starts a new instance, and InvokeShutdown then stops this
                            // instance's WPF dispatcher so the two do not run side by side.
                            Form.Application.Restart();


                            System.Windows.Application.Current.Dispatcher.InvokeShutdown();
                            result = true;
                        }
                        else
                        {
                            // In unattended mode a failed update just returns false with no dialog
                            // and no restart.
                            if (!unattended)
                            {
                                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.UpdateFailed + ".\n" + errorMessage,
                                ResourceStrings.UpdateFailed, MessageDialogIcon.Information);

                                Form.Application.Restart();
                                System.Windows.Application.Current.Shutdown();
                            }

                            result = false;
                        }
                        // Nulling the reference makes the finally block's Close a no-op on the
                        // normal path. If an exception is thrown before this line, the finally
                        // block still closes the dialog.
                        progress = null;
                        return result;
                    }

                    catch (Exception ex)
                    {
                        if (!unattended)
                        {
                            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.UpdateFailed + ".\n" + ex.Message,
                            ResourceStrings.UpdateFailed, MessageDialogIcon.Information);

                            Form.Application.Restart();
                            System.Windows.Application.Current.Shutdown();
                        }
                        return false;
                    }
                    finally
                    {
                        progress?.Close();
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // The exception is unwrapped to its innermost cause, so only the root error
                // reaches the log. That matters for faults wrapped by a task or service call.
                Logger.LogError("Failed to check for updates.");

                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                Logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Returns true to proceed with the update. It returns false when the user defers the
        /// update or skips the version, and a skip is recorded in MachineSettings.
        /// </summary>
        private static bool ShouldUpdate(string vos, bool unattended=false)
        {
            // AutoUpdate bypasses every prompt. Without it, only the Minor components are
            // compared: local 1.4.0 against server 1.5.2 gives 4 < 5, so the update is forced
            // without asking. Version.Parse throws on a malformed string, and CheckForUpdate's
            // outer catch handles that.
            if (Settings.GetBool("UpdateService\\AutoUpdate"))
                return true;

            else if (Version.Parse(Updater.GetLocalVersion()).Minor < Version.Parse(vos).Minor)
                return true;

            else
            {
                // When unattended, a same-minor update goes ahead without asking, because the code
                // falls through to return true.
                if (!unattended)
                {
                    var result = ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
                    $"Version {vos} is available.  Do you want to proceed with this update?\n\n", "Update",
                    new string[] {"OK","Later","Skip this version"});

                    // The button text returned by the dialog decides the outcome. Any result other
                    // than "Later" or "Skip this version", including "OK", proceeds.
                    if (result == "Later")
                    {
                        Logger.LogInfo("User chose not to update.");
                        return false;
                    }

                    if (result == "Skip this version")
                    {
                        // Stores the server version so that the check in CheckForUpdate returns
                        // false on later runs until a different version appears.
                        MachineSettings.Set("UpdateService\\SkipVersion", vos);
                        Logger.LogInfo("User chose to skip version " + vos + ".");
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Collects station and user information for a feature request, asks the user for the
        /// request and sends it.
        /// </summary>
        /// <param name="obj"></param>
        public static void RequestFeatureCommandExecute(object obj)
        {
            // Any failure while collecting information or sending the request is logged, and the
            // user gets no error dialog.
            try
            {
                Logger.LogInfo("Feature request button clicked.");

                List<string> stationInfo = new List<string>();

                // ..Get the machine info
                var machine = ServiceLocator.Instance.GetService<IShopService>()?
                    .GetMachines().FirstOrDefault(m => m.MachineNumber == MachineSettings.MachineNumber);

                // Uses the shop service's record for this machine number when there is one.
                // Otherwise it builds the same shop, application and machine line from local
                // settings, which also happens when the service is unregistered and the
                // null-conditional yields null.
                if (machine != null)
                    stationInfo.Add(machine.ShopName + "(" + machine.ShopCode + ") - " + machine.ApplicationType + ":" + machine.MachineName);
                else
                    stationInfo.Add($"{MachineSettings.AARShopCode} - {MachineSettings.ApplicationName}:{MachineSettings.MachineNumber}");

                // ..Get the user info
                stationInfo.Add("Current User: " + CurrentUser.Username);
                stationInfo.Add("Full Name: " + CurrentUser.FullName);
                stationInfo.Add("User Group: " + CurrentUser.GroupName);
                // The format gives a 12-hour time with AM/PM and a two-digit UTC offset, for
                // example 02:15:07 PM -05. No date is included.
                stationInfo.Add($"Time Submitted: {DateTimeOffset.Now:hh:mm:ss tt zz}");

                var feature = new RequestFeatureViewModel { Name = CurrentUser.FullName, Email = CurrentUser.Email };
                // Only an explicit true from the dialog continues. A false or null result, such as
                // Cancel or a closed window, sends nothing.
                if (ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(feature) != true) return;
                stationInfo.Add("Request: " + feature.Description);

                // Name and email come from the dialog, so the user's edits replace the pre-filled
                // current-user values.
                Updater.RequestFeature(new GetRequestFeature { Name = feature.Name, UserEmail = feature.Email, Phone = feature.Phone, StationInfo = stationInfo.ToArray() });
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to execute RequestFeatureCommand");
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// EXecutes the GetHelpCommand
        /// </summary>
        /// <param name="obj"></param>
        public static void GetHelpCommandExecute(object obj)
        {
            try
            {
                Logger.LogInfo("GetHelp button clicked.");

                List<string> stationInfo = new List<string>();

                // ..Get the machine info
                var machine = ServiceLocator.Instance.GetService<IShopService>()?
                    .GetMachines().FirstOrDefault(m => m.MachineNumber == MachineSettings.MachineNumber);

                if (machine != null)
                    stationInfo.Add(machine.ShopName + "(" + machine.ShopCode + ") - " + machine.ApplicationType + ":" + machine.MachineName);
                else
                    stationInfo.Add($"{MachineSettings.AARShopCode} - {MachineSettings.ApplicationName}:{MachineSettings.MachineNumber}");

                // ..Get the user info
                stationInfo.Add("Current User: " + CurrentUser.Username);
                stationInfo.Add("Full Name: " + CurrentUser.FullName);
                stationInfo.Add("User Group: " + CurrentUser.GroupName);
                stationInfo.Add($"Time Submitted: {DateTimeOffset.Now:hh:mm:ss tt zz}");

                GetHelpRequest request = new GetHelpRequest() { StationInfo = stationInfo.ToArray() };

                // Unlike the feature request, no dialog is shown first. The station lines and the
                // current user's name and email are passed straight to GetHelp.
                Updater.GetHelp(request, true, false, null, null, CurrentUser.FullName, CurrentUser.Email);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to execute GetHelpCommand");
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Executes the GetLogsCommand to gather logs and to save them locally.
        /// </summary>
        /// <param name="obj"></param>
        public static void GetLogsCommandExecute(object obj)
        {
            // A caller may pass a specific UpdateStation whose logs should be saved. Any other
            // argument, including null, falls back to describing this machine.
            if (!(obj is UpdateStation machine))
            {
                try
                {
                    // If the shop service returns no matching machine, MachineName is null and the
                    // default file name just lacks that part.
                    machine = new UpdateStation
                    {
                        AarShopCode = MachineSettings.AARShopCode,
                        MachineNumber = MachineSettings.MachineNumber,
                        MachineName = ServiceLocator.Instance.GetService<IShopService>().GetMachine(MachineSettings.AARShopCode, MachineSettings.MachineNumber)?.MachineName,
                        ComputerName = Environment.MachineName
                    };
                }
                catch (Exception ex)
                {
                    Logger.LogError("Unable to set station info for log files.");
                    Logger.LogException(ex);
                    // The placeholder station lets the save dialog and error messages still work
                    // when the local lookup throws.
                    machine = new UpdateStation
                    {
                        AarShopCode = "UNKNOWN",
                        MachineName = "UNKNOWN",
                        MachineNumber = 0,
                        ComputerName = "UNKNOWN"
                    };
                }
            }

            
            // The nested try blocks separate three failure stages. The outermost catches any
            // failure while building the default file name, the middle one covers the save dialog,
            // and the innermost covers fetching and writing the logs.
            try
        {
                Logger.LogInfo("GetLogs button clicked.");

                try
                {
                    // The timestamp avoids colons, which Windows does not allow in file names. The
                    // name starts with the shop code and machine name, followed by the machine
                    // number in parentheses.
                    SaveFileDialog saveFileDialog = new SaveFileDialog
                    {
                        Filter = "Zip files (*.zip)|*.zip",
                        Title = "Select a location to save logs",
                        FileName = string.Format("{0} {1}({2}) {3:yyyy-MM-ddTHHmmss}", machine.AarShopCode, machine.MachineName,
                        machine.MachineNumber, DateTime.Now)
                    };

                    // Cancelling the dialog ends the command silently.
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        if (!string.IsNullOrWhiteSpace(saveFileDialog.FileName))
                        {
                            try
                            {
                                // The wait cursor is reset to the arrow on both the success and
                                // the error path. Without that, the override would stay in place
                                // after a failure.
                                Mouse.OverrideCursor = Cursors.Wait;

                                // The whole support file is held in memory as a byte array before
                                // anything is written.
                                SupportFile supportFile = Updater.GetLogs(true);

                                // FileMode.Create overwrites an existing file of the same name.
                                // The save dialog is the user's only chance to avoid that.
                                using (var fs = new FileStream(saveFileDialog.FileName, FileMode.Create,
                                    FileAccess.Write))
                                {
                                    using (var bw = new BinaryWriter(fs))
                                    {
                                        bw.Write(supportFile.Data, 0, supportFile.Data.Length);
                                        fs.Close();
                                    }
                                }

                                Mouse.OverrideCursor = Cursors.Arrow;
                                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Logs successfully saved.", ResourceStrings.SaveCompleted);
                            }
                            catch (Exception ex)
                            {
                                Mouse.OverrideCursor = Cursors.Arrow;
                                Logger.LogError("Unable to get Logs " + machine.MachineName + " at " + machine.ComputerName);
                                Logger.LogException(ex);
                                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Failed to save log files." + Environment.NewLine + "Please contact a supervisor.", "Error");

                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Unable to getLogs " + machine.MachineName + " at " + machine.ComputerName);
                    Logger.LogException(ex);
                    // This catch shows the WinForms MessageBox directly instead of going through
                    // the dialog service used elsewhere.
                    System.Windows.Forms.MessageBox.Show("GetLogs failed.", ResourceStrings.FailedToLoad);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to execute GetLogsCommand");
                Logger.LogException(ex);
            }
        }
    }
}

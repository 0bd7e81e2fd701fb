/*
 * Stores shop-scoped timer and message widgets as XML text in one shared widget table, and reads
 * and writes each user's dashboard preference row. Every method opens its own entities context
 * from Database.getEntities and disposes it before returning, so no state is shared between calls.
 * The save methods insert or update by Id and then write the row's Id back onto the caller's
 * object. Timer rows and message rows are told apart only by the WidgetType string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Xml.Serialization;
using RENBEVIA.Reports;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    public class DbDashboardService : IDashboardService
    {
        public List<SharedCountUpDownTimer> GetSharedTimers(string shopCode)
        {
            using (var entities = Database.getEntities())
            {
                // The projection is materialized with ToList first because FromXml cannot be
                // translated into the database query, so deserialization happens in memory
                // afterwards.
                var widgets = entities.SharedWidgets.Where(w => w.AARShopCode == shopCode && w.WidgetType == "Timer")
                    .Select(s => new { s.Id, s.AARShopCode, s.Description, s.Value }).ToList();

                return widgets.Select(s =>
                {
                    // Id, shop code and description are stored in their own columns, so they
                    // overwrite whatever the XML value produced.
                    var timer = SharedCountUpDownTimer.FromXml(s.Value);
                    timer.Id = s.Id;
                    timer.AARShopCode = s.AARShopCode;
                    timer.Description = s.Description;

                    return timer;
                }).ToList();
            }
        }

        public void SaveSharedTimer(SharedCountUpDownTimer timer)
        {
            using (var entities = Database.getEntities())
            {
                // An Id that matches no row, such as a new timer's default 0, falls through to the
                // insert branch below.
                var dbTimer = entities.SharedWidgets.FirstOrDefault(w => w.Id == timer.Id);

                if (dbTimer == null)
                {
                    dbTimer = new SharedWidget();
                    entities.SharedWidgets.Add(dbTimer);
                }

                dbTimer.AARShopCode = timer.AARShopCode;
                // This is set on every save so that the row matches the "Timer" filter in
                // GetSharedTimers.
                dbTimer.WidgetType = "Timer";
                dbTimer.Description = timer.Description;
                dbTimer.Value = timer.ToXml();
                entities.SaveChanges();

                // After SaveChanges the entity carries the database-assigned Id. Copying it back
                // lets a later save or delete of the same object reach this row instead of
                // inserting another one.
                timer.Id = dbTimer.Id;
            }
        }

        public void DeleteSharedTimer(SharedCountUpDownTimer timer)
        {
            using (var entities = Database.getEntities())
            {
                var dbTimer = entities.SharedWidgets.FirstOrDefault(w => w.Id == timer.Id);
                // If no row has this Id, the method returns without changing anything.
                if (dbTimer == null) return;

                entities.SharedWidgets.Remove(dbTimer);
                entities.SaveChanges();
            }
        }

        public List<SharedMessage> GetSharedMessages(string shopCode)
        {
            using (var entities = Database.getEntities())
            {
                var widgets = entities.SharedWidgets.Where(w => w.AARShopCode == shopCode && w.WidgetType == "Message")
                    .Select(s => new { s.Id, s.AARShopCode, s.Description, s.Value }).ToList();

                return widgets.Select(s =>
                {
                    // This follows the same in-memory mapping as GetSharedTimers, applied to rows
                    // of type "Message".
                    var timer = SharedMessage.FromXml(s.Value);
                    timer.Id = s.Id;
                    timer.AARShopCode = s.AARShopCode;
                    timer.Description = s.Description;

                    return timer;
                }).ToList();
            }
        }

        /// <summary>
        /// This is the same insert-or-update flow as SaveSharedTimer, with rows tagged "Message".
        /// </summary>
        public void SaveSharedMessage(SharedMessage message)
        {
            using (var entities = Database.getEntities())
            {
                var dbMessage = entities.SharedWidgets.FirstOrDefault(w => w.Id == message.Id);

                if (dbMessage == null)
                {
                    dbMessage = new SharedWidget();
                    entities.SharedWidgets.Add(dbMessage);
                }

                dbMessage.AARShopCode = message.AARShopCode;
                dbMessage.WidgetType = "Message";
                dbMessage.Description = message.Description;
                dbMessage.Value = message.ToXml();
                entities.SaveChanges();

                message.Id = dbMessage.Id;
            }
        }

        public void DeleteSharedMessage(SharedMessage message)
        {
            using (var entities = Database.getEntities())
            {
                var dbMessage = entities.SharedWidgets.FirstOrDefault(w => w.Id == message.Id);
                if (dbMessage == null) return;

                entities.SharedWidgets.Remove(dbMessage);
                entities.SaveChanges();
            }
        }


        public List<string> GetGroupsWithDashboards()
        {
            using (var entities = Database.getEntities())
            {
                var dashSettings = new List<String>();
                try
                {
                    // Union merges setting names from the global and per-setting tables and drops
                    // duplicates. If this combined query throws, the catch block below reads only
                    // the Settings table.
                    dashSettings = entities.GlobalSettings.Where(s => s.Name.StartsWith("DefaultDashboard/")).Select(s => s.Name).Union(entities.Settings.Where(s => s.SettingName.StartsWith("DefaultDashboard/")).Select(s => s.SettingName)).ToList();
                }
                catch
                {
                    dashSettings = entities.Settings.Where(s => s.SettingName.StartsWith("DefaultDashboard/")).Select(s => s.SettingName).ToList();
                }

                // Strips the prefix, so "DefaultDashboard/Admins" yields "Admins". A bare
                // "DefaultDashboard/" does not match because .+ needs at least one character; its
                // group value is then empty and the Where clause removes it.
                return dashSettings.Select(s => System.Text.RegularExpressions.Regex.Match(s, @"DefaultDashboard/(.+)").Groups[1].Value)
                    .Where(s => !String.IsNullOrEmpty(s)).ToList();
            }
        }


        public List<string> GetUsersWithDashboards()
        {
            using (var entities = Database.getEntities())
            {
                // The user names are loaded into memory first, and Contains then becomes a list
                // filter in the next query. That query drops preference rows whose user is not
                // present in Users.
                var dashUsers = entities.Preferences.Where(p => p.PrefName == "Dashboard Settings").Select(p => p.UserName).ToList();

                var users = entities.Users.Where(u => dashUsers.Contains(u.Name)).Select(u => u.Name).ToList();

                return users;
            }
        }


        public string GetUserDashboardSetting(string userName)
        {
            using (var entities = Database.getEntities())
            {
                // Returns null when the user has no "Dashboard Settings" preference row.
                return entities.Preferences.FirstOrDefault(p => p.UserName == userName && p.PrefName == "Dashboard Settings")?.PrefValue;
            }
        }

        public void SetUserDashboard(string aarshopcode, string userName, string dashboardSetting)
        {
            using (var entities = Database.getEntities())
            {
                var dbPreference = entities.Preferences.FirstOrDefault(p => p.UserName == userName && p.PrefName == "Dashboard Settings");

                if (dbPreference == null)
                {
                    // aarshopcode is used only when a row is created; an existing row keeps its
                    // stored shop code.
                    dbPreference = new Preference { AARShopCode = aarshopcode, PrefName = "Dashboard Settings", UserName = userName };
                    entities.Preferences.Add(dbPreference);
                }

                dbPreference.PrefValue = dashboardSetting;
                entities.SaveChanges();

            }
        }

        public void DeleteUserDashboard(string userName)
        {
            using (var entities = Database.getEntities())
            {
                var dbPreference = entities.Preferences.FirstOrDefault(p => p.UserName == userName && p.PrefName == "Dashboard Settings");

                if (dbPreference != null)
                {
                    entities.Preferences.Remove(dbPreference);
                }

                // SaveChanges runs whether or not a row was removed.
                entities.SaveChanges();

                // When the deleted dashboard belongs to the signed-in user, Preferences.Load is
                // called for that user's shop code and name, so that user's preferences are read
                // again after the delete.
                if (BRIRAVIK.Security.CurrentUser.Username == userName) Preferences.Load(CurrentUser.AARShopCode, CurrentUser.Username);
            }
        }
    }
}

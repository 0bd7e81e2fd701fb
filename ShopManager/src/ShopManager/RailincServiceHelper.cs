/*
 * Builds registration and association proxy clients from the selected server's service address,
 * falling back to a setting, and returns null after logging a warning when no address is available
 * or the constructor throws. It also works out a component's association position: it climbs to
 * the topmost assembly, ranks every same-type component under it, and looks that rank up in a
 * position list that is loaded once and cached.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShopManager
{
    public static class RailincServiceHelper
    {
        private static List<BRIRAVIK.Services.ViewModels.AssociationPosition> _associationPositions;

        public static BRIRAVIK.RailincProxy.Clients.RegistrationClientV2 GetRegistrationClient()
        {
            BRIRAVIK.RailincProxy.Clients.RegistrationClientV2 client;
            // Only a null server address falls back to the setting. An empty one is not replaced,
            // so it ends in the "not set" branch and returns null.
            string baseAddress = ServerManager.SelectedServer.Lorrania6ServiceAddress ?? BRIRAVIK.Services.Settings.GetString("Lorrania6ServiceAddress");
            if (!string.IsNullOrEmpty(baseAddress))
            {
                try
                {
                    // Trailing slashes and backslashes are trimmed before the service path is
                    // appended, so the joined address never gets a doubled separator.
                    client = new BRIRAVIK.RailincProxy.Clients.RegistrationClientV2(
                        baseAddress.TrimEnd(new char[] { '\\', '/' }) + "/BRIRAVIK/RegistrationService/Registration2018");
                }
                catch (Exception ex)
                {
                    Logger.LogWarn("Cannot connect to registration server", "GetRegistrationClient");
                    Logger.LogException(ex);
                    return null;
                }
            }
            else
            {
                Logger.LogWarn("Registration server base address not set.", "GetRegistrationClient");
                return null;
            }
            return client;
        }

        public static BRIRAVIK.RailincProxy.Clients.AssociationClient GetAssociationClient()
        {
            BRIRAVIK.RailincProxy.Clients.AssociationClient client;
            string baseAddress = ServerManager.SelectedServer.Lorrania6ServiceAddress ?? BRIRAVIK.Services.Settings.GetString("Lorrania6ServiceAddress");
            if (!string.IsNullOrEmpty(baseAddress))
            {
                try
                {
                    client = new BRIRAVIK.RailincProxy.Clients.AssociationClient(
                        baseAddress.TrimEnd(new char[] { '\\', '/' }) + "/BRIRAVIK/AssociationService/Association");
                }
                catch (Exception ex)
                {
                    Logger.LogWarn("Cannot connect to association server", "GetAssociationClient");
                    Logger.LogException(ex);
                    return null;
                }
            }
            else
            {
                Logger.LogWarn("Association server base address not set.", "GetAssociationClient");
                return null;
            }
            return client;
        }

        public static List<BRIRAVIK.Services.ViewModels.AssociationPosition> AssociationPositions
        {
            // Filled from the assembly service on first read and reused after that. Nothing here
            // clears it, so later changes on the service side are not seen.
            get { return _associationPositions ?? (_associationPositions = BRIRAVIK.Services.ServiceLocator.Instance.GetService<BRIRAVIK.Services.IAssemblyService>().GetAssociationPositions()); }
        }

        private static IEnumerable<BRIRAVIK.Services.ViewModels.ComponentViewModel> GetSubComponents(BRIRAVIK.Services.ViewModels.AssemblyViewModel assembly)
        {
            // Returns the direct children plus, recursively, every descendant of the child
            // assemblies. Union also drops repeats by the element type's equality.
            return assembly.SubComponents
                .Union(assembly.SubComponents.OfType<BRIRAVIK.Services.ViewModels.AssemblyViewModel>()
                    .SelectMany(x => GetSubComponents(x)));
        }

        public static string GetAssociationPosition(BRIRAVIK.Services.ViewModels.ComponentViewModel component)
        {
            var root = component.ParentAssembly;
            while (root?.ParentAssembly != null)
                root = root.ParentAssembly;

            var all = GetSubComponents(root);
            int total = all.Count(s => s.ComponentType == component.ComponentType);

            // Same-type components are ordered by their parent's index, then by their own index,
            // so a component in parent 0, slot 1, comes before one in parent 1, slot 0.
            var toFind =
                all.Where(s => s.ComponentType == component.ComponentType)
                    .OrderBy(c => c.ParentAssembly?.ComponentIndex)
                    .ThenBy(c => c.ComponentIndex)
                    .ToList();

            int myIndex = toFind.IndexOf(component);

            // A negative Index counts from the end. With total 4, the last component (myIndex 3)
            // matches Index -1 and the first matches -4. The zero-based front index is tried only
            // when no such entry exists, and null is returned if neither matches.
            var pos = AssociationPositions.FirstOrDefault(l => l.ComponentType == component.ComponentType && l.Index == myIndex - total);
            if (pos != null)
                return pos.Position;
            pos = AssociationPositions.FirstOrDefault(l => l.ComponentType == component.ComponentType && l.Index == myIndex);

            return pos?.Position;
        }
    }
}

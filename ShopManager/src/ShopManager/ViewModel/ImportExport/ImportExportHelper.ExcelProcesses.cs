/*
 * Returns the ids of running processes named Excel, skipping ids already in the given list, which
 * lets a caller compare against an earlier snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ShopManager.ViewModel.ImportExport
{
    public static partial class ImportExportHelper
    {
        private static List<int> GetExcelProcesses(List<int> existing)
        {
            var toBeReturn = new List<int>();

            foreach (var whichProcess in Process.GetProcessesByName("Excel"))
            {
                if (string.IsNullOrEmpty(whichProcess.ProcessName)) continue;
                // If reading or checking a process's id throws, that process is left out and the
                // loop continues.
                try
                {
                    // A null list excludes nothing, so every Excel id is returned.
                    if (existing != null)
                        if (existing.Contains(whichProcess.Id))
                            continue;

                    toBeReturn.Add(whichProcess.Id);
                }
                catch (Exception)
                {
                }
            }
            return toBeReturn;
        }
    }
}

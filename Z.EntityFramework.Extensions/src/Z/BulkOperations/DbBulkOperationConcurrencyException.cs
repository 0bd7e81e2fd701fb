/*
 * Builds a concurrency exception that works out which operations in a batch the database did not
 * confirm, and exposes them. The constructor collects the returned indexes into a set, lists every
 * index in the range that is missing from it, and maps each one to its item through
 * source.GetItemAt. For DataRow items it either pulls the stored entity from each row or re-runs a
 * translator's row check by reflection to capture its error. Any other items become Entries
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
namespace Z.BulkOperations
{
    /// <summary>Exception raised if bulk concurrency check failed detected.</summary>
    public class DbBulkOperationConcurrencyException : Exception
    {
    #region Attributes
        
        /// <summary>An Enumerable list of entries that failed the concurrency check.</summary>
        public IEnumerable<object> Entries;
        internal object InnerError; 
    #endregion

    #region Core
        
        /// <summary>
        /// The first and last operation indexes are inclusive. Rows in dataTable carry the
        /// DRALAVEL_Index of each operation that succeeded, and every index in that range that is absent
        /// there is reported as failed.
        /// </summary>
        internal DbBulkOperationConcurrencyException(DataTable dataTable, EntityBatch source, int firstOperationIndex, int lastOperationIndex) 
            : base("A concurrency exception has occured. Entities may have been modified or deleted since entities were loaded.")
        {
            // A Count of -1 skips all of this work, leaving Entries and InnerError null.
            if (source.Count != -1)
            {
                var affectedIndexes = new HashSet<int>();

                for (int i = 0; i < dataTable.Rows.Count; ++i)
                {
                    affectedIndexes.Add(Convert.ToInt32(dataTable.Rows[i]["DRALAVEL_Index"]));
                }

                // Example: a range of 3..6 with returned indexes 3 and 5 yields failed indexes 4
                // and 6.
                var failedIndexes = new List<int>();
                for (int i = firstOperationIndex; i <= lastOperationIndex; ++i)
                {
                    if (affectedIndexes.Contains(i) == false)
                    {
                        failedIndexes.Add(i);
                    }
                }

                List<object> dataRows = failedIndexes.Select<int, object>(source.GetItemAt).ToList();

                // Only the first item's type and its table's columns choose the branch for the
                // whole list.
                if (dataRows[0] is DataRow)
                {
                    var tempDataRow = (DataRow)dataRows[0];
                    DataTable tempDataTable = tempDataRow.Table;

                    // Entries
                    if (tempDataTable.Columns.Contains("dralavel_entity") == true)
                    {
                        // Select is deferred, so the rows are read only when Entries is
                        // enumerated.
                        Entries = Enumerable.Cast<DataRow>(dataRows).Select(t => t["dralavel_entity"]);
                    }
                    // Exception
                    else if (tempDataTable.Columns.Contains("zzz_UpdateCommand") == true)
                    {
                        object tempUpdateCommand = tempDataRow["zzz_UpdateCommand"];
                        object tempUpdateTranslator = tempUpdateCommand.GetType().GetProperty("Translator", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tempUpdateCommand, null);
                        MethodInfo tempMethodInfo = tempUpdateTranslator.GetType().GetMethod("ValidateRowsAffected", BindingFlags.NonPublic | BindingFlags.Instance);
                        try
                        {
                            // Reports 0 rows affected to the translator's check. MethodInfo.Invoke
                            // wraps any exception the check throws in a TargetInvocationException,
                            // so InnerException holds the original error.
                            tempMethodInfo.Invoke(tempUpdateTranslator, new object[] { 0, tempUpdateCommand });
                        }
                        catch (Exception e)
                        {
                            InnerError = e.InnerException;
                        }
                    }
                }
                else
                {
                    Entries = dataRows;
                }
            }
        }
    #endregion
    }
}

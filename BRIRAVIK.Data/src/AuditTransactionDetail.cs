/*
 * Holds the old and new string values of one named field within a single audit transaction.
 */
using System;
namespace BRIRAVIK.Data
{
    public class AuditTransactionDetail
    {
        public System.Guid ID { get; set; }
        public System.Guid AuditTransactionID { get; set; }
        public string FieldName { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }

        public virtual AuditTransaction AuditTransaction { get; set; }
    }
}

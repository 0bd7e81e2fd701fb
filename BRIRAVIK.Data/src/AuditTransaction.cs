/*
 * Records one change event against an object identified by ObjectID and ObjectTypeName, including
 * who made it, when, and the kind of transaction. Field-level old and new values live in
 * AuditTransactionDetails, which starts empty.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class AuditTransaction
    {
        public AuditTransaction()
        {
            AuditTransactionDetails = new HashSet<AuditTransactionDetail>();
        }

        public System.Guid ID { get; set; }
        public string UserName { get; set; }
        public System.DateTimeOffset Timestamp { get; set; }
        public System.Guid ObjectID { get; set; }
        public string ObjectTypeName { get; set; }
        public AuditTransactionType TransactionType { get; set; }

        public virtual ICollection<AuditTransactionDetail> AuditTransactionDetails { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A recorded change of an assembly or component: who, when, and the values changed.
    /// </summary>
    [ExpressionBuilderIncludeToken]
    public class AuditTransaction
    {
        public Guid ObjectId { get; set; }

        /// <summary>
        /// The name the screen shows for the object.
        /// </summary>
        [ExpressionBuilderIncludeToken]
        public string Name { get; set; }

        public string ObjectType { get; set; }

        [ExpressionBuilderIncludeToken]
        public DateTimeOffset TimeStamp { get; set; }

        [ExpressionBuilderIncludeToken]
        public string UserName { get; set; }

        public string TransactionType { get; set; }

        public List<Change> Changes { get; set; }
    }

    /// <summary>
    /// One value of an audit transaction, before and after.
    /// </summary>
    public class Change
    {
        public string FieldName { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }
    }
}

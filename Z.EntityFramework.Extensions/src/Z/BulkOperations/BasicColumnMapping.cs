using System;
using System.Linq.Expressions;

namespace Z.BulkOperations
{
    /// <summary>A column mapping added through the list extensions; it maps like ColumnMapping.</summary>
    public class BasicColumnMapping : ColumnMapping
    {
        /// <summary>
        /// Every constructor passes its arguments unchanged to the ColumnMapping constructor of the
        /// same signature and adds no state, so both types map identically.
        /// </summary>
        public BasicColumnMapping(string columnName) : base(columnName) { }
        public BasicColumnMapping(string columnName, bool isPrimaryKey) : base(columnName, isPrimaryKey) { }
        public BasicColumnMapping(string columnName, ColumnMappingDirectionType direction) : base(columnName, direction) { }
        public BasicColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction) : base(columnName, isPrimaryKey, direction) { }
        /// <summary>
        /// Source and destination are named separately here; the overloads that follow mix names
        /// and ordinals on either side.
        /// </summary>
        public BasicColumnMapping(string sourceName, string destinationName) : base(sourceName, destinationName) { }
        /// <summary>
        /// Destination ordinals are later checked against the table's column count; anything
        /// outside 0 to count - 1 is rejected.
        /// </summary>
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal) : base(sourceOrdinal, destinationOrdinal) { }
        public BasicColumnMapping(int sourceOrdinal, string destinationName) : base(sourceOrdinal, destinationName) { }
        public BasicColumnMapping(string sourceName, int destinationOrdinal) : base(sourceName, destinationOrdinal) { }
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey) : base(sourceName, destinationName, isPrimaryKey) { }
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey) : base(sourceOrdinal, destinationOrdinal, isPrimaryKey) { }
        public BasicColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction) : base(sourceName, destinationName, direction) { }
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction) : base(sourceOrdinal, destinationOrdinal, direction) { }
        /// <summary>
        /// Widest untyped overload: source, destination, key flag and direction set together.
        /// </summary>
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction) : base(sourceName, destinationName, isPrimaryKey, direction) { }
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction) : base(sourceOrdinal, destinationOrdinal, isPrimaryKey, direction) { }
    }

    /// <summary>A typed column mapping added through the list extensions; it maps like ColumnMapping&lt;TEntity&gt;.</summary>
    public class BasicColumnMapping<TEntity> : ColumnMapping<TEntity>
    {
        /// <summary>
        /// The same overloads as the untyped class, forwarded to ColumnMapping&lt;TEntity&gt;, plus
        /// the lambda forms below.
        /// </summary>
        public BasicColumnMapping(string columnName) : base(columnName) { }
        public BasicColumnMapping(string columnName, bool isPrimaryKey) : base(columnName, isPrimaryKey) { }
        public BasicColumnMapping(string columnName, ColumnMappingDirectionType direction) : base(columnName, direction) { }
        public BasicColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction) : base(columnName, isPrimaryKey, direction) { }
        public BasicColumnMapping(string sourceName, string destinationName) : base(sourceName, destinationName) { }
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal) : base(sourceOrdinal, destinationOrdinal) { }
        public BasicColumnMapping(int sourceOrdinal, string destinationName) : base(sourceOrdinal, destinationName) { }
        public BasicColumnMapping(string sourceName, int destinationOrdinal) : base(sourceName, destinationOrdinal) { }
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey) : base(sourceName, destinationName, isPrimaryKey) { }
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey) : base(sourceOrdinal, destinationOrdinal, isPrimaryKey) { }
        public BasicColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction) : base(sourceName, destinationName, direction) { }
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction) : base(sourceOrdinal, destinationOrdinal, direction) { }
        public BasicColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction) : base(sourceName, destinationName, isPrimaryKey, direction) { }
        public BasicColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction) : base(sourceOrdinal, destinationOrdinal, isPrimaryKey, direction) { }
        /// <summary>
        /// The lambda returns object, so a value-type member appears in the expression tree wrapped
        /// in a Convert node.
        /// </summary>
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression) : base(columnExpression) { }
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey) : base(columnExpression, isPrimaryKey) { }
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, ColumnMappingDirectionType direction) : base(columnExpression, direction) { }
        public BasicColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction) : base(columnExpression, isPrimaryKey, direction) { }
        /// <summary>
        /// Lambda as the source with the destination given by ordinal; the key and direction
        /// variants follow.
        /// </summary>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal) : base(sourceExpression, destinationOrdinal) { }
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey) : base(sourceExpression, destinationOrdinal, isPrimaryKey) { }
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction) : base(sourceExpression, destinationOrdinal, direction) { }
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction) : base(sourceExpression, destinationOrdinal, isPrimaryKey, direction) { }
        /// <summary>
        /// Lambda as the source with the destination given by name.
        /// </summary>
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName) : base(sourceExpression, destinationName) { }
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey) : base(sourceExpression, destinationName, isPrimaryKey) { }
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction) : base(sourceExpression, destinationName, direction) { }
        public BasicColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction) : base(sourceExpression, destinationName, isPrimaryKey, direction) { }
    }
}

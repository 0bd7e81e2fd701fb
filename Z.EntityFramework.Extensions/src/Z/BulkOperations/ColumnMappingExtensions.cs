using System;
using System.Collections.Generic;
using System.Linq.Expressions;
namespace Z.BulkOperations
{

    /// <summary>An extensions class from ColumnMapping.</summary>
    public static class ColumnMappingExtensions
    {
    #region Methods

        #region BasicColumnMapping
        #region ColumnName

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        public static void Add(this List<BasicColumnMapping> list, String columnName)
        {
            // Each Add overload only forwards its arguments to the matching BasicColumnMapping
            // constructor and appends the result. List.Add does no duplicate check, so mapping the
            // same column twice gives two entries.
            list.Add(new BasicColumnMapping(columnName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add(this List<BasicColumnMapping> list, String columnName, bool isPrimaryKey)
        {
            // The same name is used for both the source and the destination column.
            list.Add(new BasicColumnMapping(columnName, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<BasicColumnMapping> list, String columnName, ColumnMappingDirectionType direction)
        {
            // The direction is forwarded as given, with no check here against the key flag or the
            // column.
            list.Add(new BasicColumnMapping(columnName, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<BasicColumnMapping> list, String columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // Both the primary-key flag and the direction are set in one entry.
            list.Add(new BasicColumnMapping(columnName, isPrimaryKey, direction));
        }

        #endregion
        #region SourceName/DestinationName

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        public static void Add(this List<BasicColumnMapping> list, String sourceName, String destinationName)
        {
            // Names and ordinals can be mixed in any pairing. Each overload picks the matching
            // constructor, and any validation happens there.
            list.Add(new BasicColumnMapping(sourceName, destinationName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        public static void Add(this List<BasicColumnMapping> list, int sourceOrdinal, int destinationOrdinal)
        {
            // Ordinals are passed through without a range check against either table.
            list.Add(new BasicColumnMapping(sourceOrdinal, destinationOrdinal));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        public static void Add(this List<BasicColumnMapping> list, int sourceOrdinal, String destinationName)
        {
            list.Add(new BasicColumnMapping(sourceOrdinal, destinationName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        public static void Add(this List<BasicColumnMapping> list, String sourceName, int destinationOrdinal)
        {
            list.Add(new BasicColumnMapping(sourceName, destinationOrdinal));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add(this List<BasicColumnMapping> list, String sourceName, String destinationName, bool isPrimaryKey)
        {
            // The primary-key flag applies to the destination column.
            list.Add(new BasicColumnMapping(sourceName, destinationName, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add(this List<BasicColumnMapping> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping(sourceOrdinal, destinationOrdinal, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<BasicColumnMapping> list, String sourceName, String destinationName, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping(sourceName, destinationName, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<BasicColumnMapping> list, int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping(sourceOrdinal, destinationOrdinal, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<BasicColumnMapping> list, String sourceName, String destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping(sourceName, destinationName, isPrimaryKey, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<BasicColumnMapping> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // This is the fullest ordinal form: both ordinals plus the key flag and the direction.
            list.Add(new BasicColumnMapping(sourceOrdinal, destinationOrdinal, isPrimaryKey, direction));
        }
        #endregion
        #endregion

        #region BasicColumnMapping<>
        #region ColumnName

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, String columnName)
        {
            // The generic overloads mirror the non-generic ones but build a BasicColumnMapping of
            // T, so expression forms become available.
            list.Add(new BasicColumnMapping<T>(columnName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, String columnName, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(columnName, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, String columnName, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(columnName, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, String columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(columnName, isPrimaryKey, direction));
        }

        #endregion
        #region SourceName/DestinationName

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, String sourceName, String destinationName)
        {
            list.Add(new BasicColumnMapping<T>(sourceName, destinationName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal)
        {
            list.Add(new BasicColumnMapping<T>(sourceOrdinal, destinationOrdinal));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, int sourceOrdinal, String destinationName)
        {
            list.Add(new BasicColumnMapping<T>(sourceOrdinal, destinationName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, String sourceName, int destinationOrdinal)
        {
            list.Add(new BasicColumnMapping<T>(sourceName, destinationOrdinal));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, String sourceName, String destinationName, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(sourceName, destinationName, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(sourceOrdinal, destinationOrdinal, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, String sourceName, String destinationName, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceName, destinationName, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceOrdinal, destinationOrdinal, direction));
        }
        
        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, String sourceName, String destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceName, destinationName, isPrimaryKey, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceOrdinal, destinationOrdinal, isPrimaryKey, direction));
        }
        #endregion
        #region ColumnExpression
        
        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnExpression">The name of the column from the source and destination referenced by column expression.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> columnExpression)
        {
            // The expression names one member of T, used as both source and destination. Any
            // parsing of the expression is left to the constructor.
            list.Add(new BasicColumnMapping<T>(columnExpression));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnExpression">The name of the column from the source and destination referenced by column expression.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(columnExpression, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnExpression">The name of the column from the source and destination referenced by column expression.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(columnExpression, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnExpression">The name of the column from the source and destination referenced by column expression.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(columnExpression, isPrimaryKey, direction));
        }

        #endregion
        #region SourceExpression/DestinationExpression

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression,
                                  int destinationOrdinal)
        {
            // A source expression can be paired with a destination given either by ordinal or by
            // name.
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationOrdinal));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">True if destination column as part of a primary key.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression,
                                  int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationOrdinal, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression,
                                  int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationOrdinal, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">True if destination column as part of a primary key.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression,
                                  int destinationOrdinal, bool isPrimaryKey,
                                  ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationOrdinal, isPrimaryKey, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, 
                                  String destinationName)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">True if destination column as part of a primary key.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, 
                                  String destinationName, bool isPrimaryKey)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationName, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, 
                                  String destinationName, 
                                  ColumnMappingDirectionType direction)
        {
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationName, direction));
        }
                
        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">True if destination column as part of a primary key.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<BasicColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, 
                                  String destinationName, bool isPrimaryKey,
                                  ColumnMappingDirectionType direction)
        {
            // This is the fullest expression form: the destination name, the key flag and the
            // direction.
            list.Add(new BasicColumnMapping<T>(sourceExpression, destinationName, isPrimaryKey, direction));
        }
        #endregion
        #endregion

        #region ColumnMapping
        #region ColumnName

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        public static void Add(this List<ColumnMapping> list, String columnName)
        {
            // These overloads do the same for the ColumnMapping type. Entries are appended in call
            // order, and order is the only thing this list keeps.
            list.Add(new ColumnMapping(columnName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add(this List<ColumnMapping> list, String columnName, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping(columnName, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<ColumnMapping> list, String columnName, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping(columnName, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<ColumnMapping> list, String columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping(columnName, isPrimaryKey, direction));
        }
        #endregion
        #region SourceName/DestinationName

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        public static void Add(this List<ColumnMapping> list, String sourceName, String destinationName)
        {
            list.Add(new ColumnMapping(sourceName, destinationName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, int destinationOrdinal)
        {
            // Ordinals are not range-checked here.
            list.Add(new ColumnMapping(sourceOrdinal, destinationOrdinal));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, String destinationName)
        {
            list.Add(new ColumnMapping(sourceOrdinal, destinationName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        public static void Add(this List<ColumnMapping> list, String sourceName, int destinationOrdinal)
        {
            list.Add(new ColumnMapping(sourceName, destinationOrdinal));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add(this List<ColumnMapping> list, String sourceName, String destinationName, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping(sourceName, destinationName, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping(sourceOrdinal, destinationOrdinal, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<ColumnMapping> list, String sourceName, String destinationName, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping(sourceName, destinationName, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping(sourceOrdinal, destinationOrdinal, direction));
        }
        
        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<ColumnMapping> list, String sourceName, String destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping(sourceName, destinationName, isPrimaryKey, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add(this List<ColumnMapping> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // This is the fullest ordinal form for ColumnMapping.
            list.Add(new ColumnMapping(sourceOrdinal, destinationOrdinal, isPrimaryKey, direction));
        }
        #endregion
        #endregion

        #region ColumnMapping<>
        #region ColumnName

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, String columnName)
        {
            // The generic ColumnMapping overloads follow the same pattern, building a
            // ColumnMapping of T.
            list.Add(new ColumnMapping<T>(columnName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, String columnName, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(columnName, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, String columnName, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(columnName, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnName">The name of the column from the source and destination referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, String columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(columnName, isPrimaryKey, direction));
        }
        #endregion
        #region SourceName/DestinationName

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, String sourceName, String destinationName)
        {
            list.Add(new ColumnMapping<T>(sourceName, destinationName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal)
        {
            list.Add(new ColumnMapping<T>(sourceOrdinal, destinationOrdinal));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, int sourceOrdinal, String destinationName)
        {
            list.Add(new ColumnMapping<T>(sourceOrdinal, destinationName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, String sourceName, int destinationOrdinal)
        {
            list.Add(new ColumnMapping<T>(sourceName, destinationOrdinal));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, String sourceName, String destinationName, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(sourceName, destinationName, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(sourceOrdinal, destinationOrdinal, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, String sourceName, String destinationName, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceName, destinationName, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceOrdinal, destinationOrdinal, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceName">The source column to map referenced by column name.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, String sourceName, String destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceName, destinationName, isPrimaryKey, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceOrdinal">The source column to map referenced by column ordinal position.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceOrdinal, destinationOrdinal, isPrimaryKey, direction));
        }
        #endregion
        #region ColumnExpression
        
        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnExpression">The name of the column from the source and destination referenced by column expression.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> columnExpression)
        {
            // The column is named by an expression over T for both sides.
            list.Add(new ColumnMapping<T>(columnExpression));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnExpression">The name of the column from the source and destination referenced by column expression.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(columnExpression, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnExpression">The name of the column from the source and destination referenced by column expression.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(columnExpression, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="columnExpression">The name of the column from the source and destination referenced by column expression.</param>
        /// <param name="isPrimaryKey">The column is part of a primary.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(columnExpression, isPrimaryKey, direction));
        }

        #endregion
        #region SourceExpression/DestinationExpression

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression,
                                  int destinationOrdinal)
        {
            // This pairs a source expression with a destination ordinal.
            list.Add(new ColumnMapping<T>(sourceExpression, destinationOrdinal));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">True if destination column as part of a primary key.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression,
                                  int destinationOrdinal, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationOrdinal, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression,
                                  int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationOrdinal, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationOrdinal">The destination table column to map referenced by column ordinal position.</param>
        /// <param name="isPrimaryKey">True if destination column as part of a primary key.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression,
                                  int destinationOrdinal, bool isPrimaryKey,
                                  ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationOrdinal, isPrimaryKey, direction));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, 
                                  String destinationName)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationName));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">True if destination column as part of a primary key.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, 
                                  String destinationName, bool isPrimaryKey)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationName, isPrimaryKey));
        }

        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, 
                                  String destinationName, 
                                  ColumnMappingDirectionType direction)
        {
            list.Add(new ColumnMapping<T>(sourceExpression, destinationName, direction));
        }
                
        /// <param name="list">The current ColumnMapping list.</param>
        /// <param name="sourceExpression">The source column to map referenced by source column expression.</param>
        /// <param name="destinationName">The destination table column to map referenced by column name.</param>
        /// <param name="isPrimaryKey">True if destination column as part of a primary key.</param>
        /// <param name="direction">The direction of the column.</param>
        public static void Add<T>(this List<ColumnMapping<T>> list, Expression<Func<T, object>> sourceExpression, 
                                  String destinationName, bool isPrimaryKey,
                                  ColumnMappingDirectionType direction)
        {
            // This is the fullest expression form for ColumnMapping of T.
            list.Add(new ColumnMapping<T>(sourceExpression, destinationName, isPrimaryKey, direction));
        }
        #endregion
        #endregion
    #endregion
    }
}

using System;
using System.Linq.Expressions;

namespace Z.BulkOperations
{
    /// <summary>
    /// Represents the configuration information used for the column mapping.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity for bulk operation.</typeparam>
    public class ColumnMapping<TEntity> : ColumnMapping
    {
        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        public ColumnMapping()
        {
            // The hook runs before any constructor argument is stored, so it can set defaults, and
            // the arguments then overwrite any field they share with it.
            if (BulkOperationManager.ColumnMappingBuilder is null)
                return;

            // This constructor sets nothing of its own, so whatever the hook assigns is the final
            // configuration.
            BulkOperationManager.ColumnMappingBuilder(this);
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        public ColumnMapping(string columnName)
        {
            // The hook runs first, so the column name assigned below always wins over a name the
            // hook set.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // One name is used for both sides, so the member and the table column must share that
            // name.
            DestinationName = columnName;
            SourceName = columnName;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        public ColumnMapping(string columnName, bool isPrimaryKey)
        {
            // The hook runs first, so the name and key flag given here override anything it set.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // The same name is used for the source member and the destination column.
            DestinationName = columnName;
            IsPrimaryKey = isPrimaryKey;
            SourceName = columnName;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so the name and direction given here override anything it set.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationName = columnName;
            Direction = direction;
            SourceName = columnName;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so every argument here overrides the matching value it set.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationName = columnName;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceName = columnName;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceName">Name of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        public ColumnMapping(string sourceName, string destinationName)
        {
            // The hook runs first, so the two names given here replace any names it assigned.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationName = destinationName;
            SourceName = sourceName;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceOrdinal">Ordinal of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            // The hook runs first, so the ordinals given here replace any ordinals it assigned.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // This maps by position on both sides, for example source ordinal 0 to destination
            // ordinal 2.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceOrdinal">Ordinal of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        public ColumnMapping(int sourceOrdinal, string destinationName)
        {
            // The hook runs first, so the ordinal and name given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // Position is used on the source side and a name on the destination side.
            DestinationName = destinationName;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceName">Name of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        public ColumnMapping(string sourceName, int destinationOrdinal)
        {
            // The hook runs first, so the name and ordinal given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // A name is used on the source side and position on the destination side.
            DestinationOrdinal = destinationOrdinal;
            SourceName = sourceName;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceName">Name of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            // The hook runs first, so the names and key flag given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            SourceName = sourceName;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceOrdinal">Ordinal of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            // The hook runs first, so the ordinals and key flag given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceName">Name of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so the names and direction given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationName = destinationName;
            Direction = direction;
            SourceName = sourceName;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceOrdinal">Ordinal of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so the ordinals and direction given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceName">Name of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so all four arguments override what it set.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationName = destinationName;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceName = sourceName;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceOrdinal">Ordinal of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so all four arguments override what it set.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="columnExpression">Name of the column.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression)
        {
            // The hook runs first. Assigning an expression below also clears any name or ordinal
            // the hook set on that side.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // The same expression serves both sides, so the member it selects names both the
            // source value and the target column.
            DestinationExpression = columnExpression;
            SourceExpression = columnExpression;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="columnExpression">Name of the column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey)
        {
            // The hook runs first, and the expression setters below discard any name or ordinal it
            // set.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationExpression = columnExpression;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = columnExpression;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="columnExpression">Name of the column.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, ColumnMappingDirectionType direction)
        {
            // The hook runs first, and the expression setters below discard any name or ordinal it
            // set.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationExpression = columnExpression;
            Direction = direction;
            SourceExpression = columnExpression;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="columnExpression">Name of the column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> columnExpression, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The hook runs first, and the expression setters below discard any name or ordinal it
            // set.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationExpression = columnExpression;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = columnExpression;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceExpression">Name of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal)
        {
            // The hook runs first, so the ordinal and expression given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // The ordinal is assigned before the source expression. The source setter only clears
            // source-side values, so this destination ordinal survives.
            DestinationOrdinal = destinationOrdinal;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceExpression">Name of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey)
        {
            // The hook runs first, so the arguments given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceExpression">Name of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so the arguments given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceExpression">Name of the source column.</param>
        /// <param name="destinationOrdinal">Ordinal of the destination column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, int destinationOrdinal, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so the arguments given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceExpression">Name of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName)
        {
            // The hook runs first, so the expression and destination name given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            // The destination name is kept, because the source expression setter touches only the
            // source side.
            DestinationName = destinationName;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceExpression">Name of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey)
        {
            // The hook runs first, so the arguments given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceExpression">Name of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so the arguments given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationName = destinationName;
            Direction = direction;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Represents the configuration information used for the column mapping.
        /// </summary>
        /// <param name="sourceExpression">Name of the source column.</param>
        /// <param name="destinationName">Name of the destination column.</param>
        /// <param name="isPrimaryKey">True if this member represents the primary key; otherwise, false.</param>
        /// <param name="direction">The direction of the column.</param>
        public ColumnMapping(Expression<Func<TEntity, object>> sourceExpression, string destinationName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            // The hook runs first, so the arguments given here win.
            if (!(BulkOperationManager.ColumnMappingBuilder is null))
            {
                BulkOperationManager.ColumnMappingBuilder(this);
            }

            DestinationName = destinationName;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceExpression = sourceExpression;
        }

        /// <summary>
        /// Gets or sets the source expression to map into the destination column.
        /// </summary>
        public new Expression<Func<TEntity, object>> SourceExpression
        {
            // The getter casts the untyped base lambda back. It returns null when no expression
            // was set.
            get => (Expression<Func<TEntity, object>>)SourceLambda;
            set
            {
                // An expression excludes the other source forms. The name is reset to null and the
                // ordinal to -1, which marks it as unset, so only the expression identifies the
                // source.
                SourceLambda = value;
                SourceNameValue = null;
                SourceOrdinalValue = -1;
            }
        }

        /// <summary>
        /// Gets or sets the destination expression to map into the source column.
        /// </summary>
        public new Expression<Func<TEntity, object>> DestinationExpression
        {
            // The getter casts the untyped base lambda back. It returns null when no expression
            // was set.
            get => (Expression<Func<TEntity, object>>)DestinationLambda;
            set
            {
                // An expression excludes the other destination forms. The name is reset to null
                // and the ordinal to -1, so only the expression identifies the destination.
                DestinationLambda = value;
                DestinationNameValue = null;
                DestinationOrdinalValue = -1;
            }
        }
    }

    /// <summary>
    /// Represents a custom provider.
    /// </summary>
    public class CustomProvider
    {
        /// <summary>
        /// This holds the provider kind chosen at construction. Nothing shown here changes it
        /// afterwards.
        /// </summary>
        internal ProviderType provider;

        /// <summary>
        /// Represents a custom provider.
        /// </summary>
        /// <param name="provider">The provider.</param>
        public CustomProvider(ProviderType provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Gets or sets an action for the SetBindByName method.
        /// </summary>
        public Action<System.Data.Common.DbCommand, bool> SetBindByName
        {
            get => _setBindByName;
            set => _setBindByName = value;
        }
        /// <summary>
        /// This is null until a caller assigns it. Code that invokes the hook must handle the unset
        /// case.
        /// </summary>
        private Action<System.Data.Common.DbCommand, bool> _setBindByName;

        /// <summary>
        /// Gets or sets a function for the ExecuteArray method.
        /// </summary>
        public Func<System.Data.Common.DbCommand, int, int> ExecuteArray
        {
            get => _executeArray;
            set => _executeArray = value;
        }
        /// <summary>
        /// This is null until a caller assigns it. It takes the command and an int, and returns an
        /// int result.
        /// </summary>
        private Func<System.Data.Common.DbCommand, int, int> _executeArray;

        /// <summary>
        /// Gets or sets an action for the SetArrayBindCount method.
        /// </summary>
        public Action<System.Data.Common.DbCommand, int> SetArrayBindCount
        {
            get => _setArrayBindCount;
            set => _setArrayBindCount = value;
        }
        /// <summary>
        /// This is null until a caller assigns it.
        /// </summary>
        private Action<System.Data.Common.DbCommand, int> _setArrayBindCount;
    }
}

using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Z.BulkOperations
{
    /// <summary>A column mapping.</summary>
    public class ColumnMapping
    {
        /// <summary>
        /// Fields are internal so the operation reads them directly; the public properties below
        /// wrap them.
        /// </summary>
        internal bool OptionalFlag;

        internal ColumnMappingAuditModeType AuditModeValue;
        internal ColumnMappingCaseSensitiveType CaseSensitiveValue;
        internal bool ConcurrencyFlag;

        /// <summary>
        /// -1 means no ordinal is set; only one of lambda, name and ordinal is kept for a
        /// destination at a time.
        /// </summary>
        internal int DestinationOrdinalValue = -1;
        internal string DestinationAliasValue;
        internal LambdaExpression DestinationLambda;
        internal string DestinationNameValue;

        /// <summary>
        /// Input is the default direction for every constructor that takes no direction argument.
        /// </summary>
        internal ColumnMappingDirectionType DirectionValue = ColumnMappingDirectionType.Input;

        internal string FormulaInsertValue;
        internal string FormulaPrimaryKeyDeleteValue;
        internal string FormulaPrimaryKeyMergeValue;
        internal string FormulaPrimaryKeySynchronizeValue;
        internal string FormulaPrimaryKeyUpdateValue;
        internal ColumnMappingFormulaType FormulaTypeValue;

        internal string FormulaUpdateValue;

        internal bool IdentityFlag;

        internal bool PrimaryKeyFlag;

        internal bool IgnoreOnInsertFlag;

        internal bool IgnoreOnUpdateFlag;

        internal bool IgnoreOnMergeInsertFlag;

        internal bool IgnoreOnMergeUpdateFlag;

        internal bool IgnoreOnSynchronizeInsertFlag;

        internal bool IgnoreOnSynchronizeUpdateFlag;

        internal LambdaExpression SourceLambda;
        internal string SourceNameValue;
        /// <summary>
        /// -1 means no source ordinal; as with the destination, lambda, name and ordinal exclude
        /// each other.
        /// </summary>
        internal int SourceOrdinalValue = -1;
        internal object SourceValueObject;
        internal Func<object, object> SourceValueFactoryDelegate;

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        public ColumnMapping()
        {
            // The builder hook runs before any constructor argument is applied, so arguments win
            // over values the hook sets.
            BulkOperationManager.ColumnMappingBuilder?.Invoke(this);
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        public ColumnMapping(string columnName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationName = columnName;
            // SourceName is set last, so for the single-name form source and destination carry the
            // same name.
            SourceName = columnName;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="columnName">    Name of the column.</param>
        /// <param name="isPrimaryKey">  is primary key.</param>
        public ColumnMapping(string columnName, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationName = columnName;
            IsPrimaryKey = isPrimaryKey;
            // Each setter here touches a different field, so the order of these assignments does
            // not matter.
            SourceName = columnName;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="direction"> The direction.</param>
        public ColumnMapping(string columnName, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationName = columnName;
            Direction = direction;
            SourceName = columnName;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="columnName">    Name of the column.</param>
        /// <param name="isPrimaryKey">  is primary key.</param>
        /// <param name="direction">     The direction.</param>
        public ColumnMapping(string columnName, bool isPrimaryKey, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationName = columnName;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceName = columnName;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="sourceName">     Name of the source.</param>
        /// <param name="destinationName">Name of the destination.</param>
        public ColumnMapping(string sourceName, string destinationName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationName = destinationName;
            SourceName = sourceName;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="sourceOrdinal">     Source Ordinal.</param>
        /// <param name="destinationOrdinal">Destination Ordinal.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            // Setting an ordinal clears any name or lambda the builder hook may have set on the
            // same side.
            DestinationOrdinal = destinationOrdinal;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="sourceOrdinal"> Source ordinal.</param>
        /// <param name="destinationName">Name of the destination.</param>
        public ColumnMapping(int sourceOrdinal, string destinationName)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationName = destinationName;
            // Mixed form: the source is matched by position while the destination is matched by
            // name.
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="sourceName">     Name of the source.</param>
        /// <param name="destinationOrdinal">Destination ordinal.</param>
        public ColumnMapping(string sourceName, int destinationOrdinal)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationOrdinal = destinationOrdinal;
            // Mixed form: the source is matched by name while the destination is matched by
            // position.
            SourceName = sourceName;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="sourceName">     Name of the source.</param>
        /// <param name="destinationName">Name of the destination.</param>
        /// <param name="isPrimaryKey">   is primary key.</param>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationName = destinationName;
            IsPrimaryKey = isPrimaryKey;
            SourceName = sourceName;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="sourceOrdinal">     Source Ordinal.</param>
        /// <param name="destinationOrdinal">Destination Ordinal.</param>
        /// <param name="isPrimaryKey">      is primary key.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationOrdinal = destinationOrdinal;
            IsPrimaryKey = isPrimaryKey;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="sourceName">     Name of the source.</param>
        /// <param name="destinationName">Name of the destination.</param>
        /// <param name="direction">      The direction.</param>
        public ColumnMapping(string sourceName, string destinationName, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationName = destinationName;
            Direction = direction;
            SourceName = sourceName;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="sourceOrdinal">     Source Ordinal.</param>
        /// <param name="destinationOrdinal">Destination Ordinal.</param>
        /// <param name="direction">         The direction.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="sourceName">     Name of the source.</param>
        /// <param name="destinationName">Name of the destination.</param>
        /// <param name="isPrimaryKey">   is primary key.</param>
        /// <param name="direction">      The direction.</param>
        public ColumnMapping(string sourceName, string destinationName, bool isPrimaryKey,
            ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationName = destinationName;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceName = sourceName;
        }

        /// <summary>
        ///     Initializes a new instance of the Z.BulkOperations.ColumnMapping class.
        /// </summary>
        /// <param name="sourceOrdinal">     Source Ordinal.</param>
        /// <param name="destinationOrdinal">Destination Ordinal.</param>
        /// <param name="isPrimaryKey">      is primary key.</param>
        /// <param name="direction">         The direction.</param>
        public ColumnMapping(int sourceOrdinal, int destinationOrdinal, bool isPrimaryKey,
            ColumnMappingDirectionType direction)
        {
            if (BulkOperationManager.ColumnMappingBuilder != null)
                BulkOperationManager.ColumnMappingBuilder.Invoke(this);

            DestinationOrdinal = destinationOrdinal;
            Direction = direction;
            IsPrimaryKey = isPrimaryKey;
            SourceOrdinal = sourceOrdinal;
        }

        /// <summary>Gets or sets the is optional.</summary>
        /// <value>The is optional.</value>
        public bool IsOptional
        {
            get => OptionalFlag;
            set => OptionalFlag = value;
        }

        /// <summary>Gets or sets the audit mode.</summary>
        public ColumnMappingAuditModeType AuditMode
        {
            get => AuditModeValue;
            set => AuditModeValue = value;
        }

        /// <summary>Gets or sets the type of the case sensitive.</summary>
        public ColumnMappingCaseSensitiveType CaseSensitive
        {
            get => CaseSensitiveValue;
            set => CaseSensitiveValue = value;
        }

        /// <summary>Gets or sets the is concurrency column.</summary>
        public bool IsConcurrencyColumn
        {
            get => ConcurrencyFlag;
            set => ConcurrencyFlag = value;
        }

        /// <summary>Gets or sets the destination alias.</summary>
        public string DestinationAlias
        {
            get => DestinationAliasValue;
            set => DestinationAliasValue = value;
        }

        /// <summary>Gets or sets the destination expression.</summary>
        public Expression<Func<object, object>> DestinationExpression
        {
            // Cast of the stored lambda; null gives null, and only a Func<object, object> lambda
            // can be read back.
            get => (Expression<Func<object, object>>) DestinationLambda;
            set
            {
                // The three destination setters each clear the other two, so the last one set
                // decides how the column is found. For example, setting DestinationName to a name
                // after DestinationOrdinal = 2 resets the ordinal to -1.
                DestinationLambda = value;
                DestinationNameValue = null;
                DestinationOrdinalValue = -1;
            }
        }

        /// <summary>Gets or sets the name of the destination.</summary>
        public string DestinationName
        {
            get => DestinationNameValue;
            set
            {
                // Assigning null here leaves the destination with no lambda, no name and ordinal
                // -1.
                DestinationLambda = null;
                DestinationNameValue = value;
                DestinationOrdinalValue = -1;
            }
        }

        /// <summary>Gets or sets the destination ordinal.</summary>
        public int DestinationOrdinal
        {
            get => DestinationOrdinalValue;
            set
            {
                // Setting an ordinal, including -1, discards any name or lambda.
                DestinationLambda = null;
                DestinationNameValue = null;
                DestinationOrdinalValue = value;
            }
        }

        /// <summary>Gets or sets the direction.</summary>
        public ColumnMappingDirectionType Direction
        {
            get => DirectionValue;
            set => DirectionValue = value;
        }

        /// <summary>Gets or sets the formula insert.</summary>
        public string FormulaInsert
        {
            get => FormulaInsertValue;
            set => FormulaInsertValue = value;
        }

        /// <summary>Gets or sets the type of the formula.</summary>
        public ColumnMappingFormulaType FormulaType
        {
            get => FormulaTypeValue;
            set => FormulaTypeValue = value;
        }

        /// <summary>Gets or sets the formula update.</summary>
        public string FormulaUpdate
        {
            get => FormulaUpdateValue;
            set => FormulaUpdateValue = value;
        }

        /// <summary>Gets or sets the formula primary key delete.</summary>
        public string FormulaPrimaryKeyDelete
        {
            get => FormulaPrimaryKeyDeleteValue;
            set => FormulaPrimaryKeyDeleteValue = value;
        }

        /// <summary>Gets or sets the formula primary key merge.</summary>
        public string FormulaPrimaryKeyMerge
        {
            get => FormulaPrimaryKeyMergeValue;
            set => FormulaPrimaryKeyMergeValue = value;
        }

        /// <summary>Gets or sets the formula primary key synchronize.</summary>
        public string FormulaPrimaryKeySynchronize
        {
            get => FormulaPrimaryKeySynchronizeValue;
            set => FormulaPrimaryKeySynchronizeValue = value;
        }

        /// <summary>Gets or sets the formula primary key update.</summary>
        public string FormulaPrimaryKeyUpdate
        {
            get => FormulaPrimaryKeyUpdateValue;
            set => FormulaPrimaryKeyUpdateValue = value;
        }

        /// <summary>Gets or sets the is identity.</summary>
        public bool IsIdentity
        {
            get => IdentityFlag;
            set => IdentityFlag = value;
        }

        /// <summary>Gets or sets the ignore on insert.</summary>
        public bool IgnoreOnInsert
        {
            get => IgnoreOnInsertFlag;
            set => IgnoreOnInsertFlag = value;
        }

        /// <summary>Gets or sets the ignore on update.</summary>
        public bool IgnoreOnUpdate
        {
            get => IgnoreOnUpdateFlag;
            set => IgnoreOnUpdateFlag = value;
        }

        /// <summary>Gets or sets the ignore on merge insert.</summary>
        public bool IgnoreOnMergeInsert
        {
            get => IgnoreOnMergeInsertFlag;
            set => IgnoreOnMergeInsertFlag = value;
        }

        /// <summary>Gets or sets the ignore on merge update.</summary>
        public bool IgnoreOnMergeUpdate
        {
            get => IgnoreOnMergeUpdateFlag;
            set => IgnoreOnMergeUpdateFlag = value;
        }

        /// <summary>Gets or sets the ignore on synchronize insert.</summary>
        public bool IgnoreOnSynchronizeInsert
        {
            get => IgnoreOnSynchronizeInsertFlag;
            set => IgnoreOnSynchronizeInsertFlag = value;
        }

        /// <summary>Gets or sets the ignore on synchronize update.</summary>
        public bool IgnoreOnSynchronizeUpdate
        {
            get => IgnoreOnSynchronizeUpdateFlag;
            set => IgnoreOnSynchronizeUpdateFlag = value;
        }

        /// <summary>Gets or sets the is primary key.</summary>
        public bool IsPrimaryKey
        {
            get => PrimaryKeyFlag;
            set => PrimaryKeyFlag = value;
        }

        /// <summary>Gets or sets the name of the source.</summary>
        public string SourceName
        {
            get => SourceNameValue;
            set
            {
                // Same exclusivity as the destination: SourceName clears the lambda and resets the
                // ordinal to -1.
                SourceLambda = null;
                SourceNameValue = value;
                SourceOrdinalValue = -1;
            }
        }

        /// <summary>Gets or sets the source ordinal.</summary>
        public int SourceOrdinal
        {
            get => SourceOrdinalValue;
            set
            {
                // Setting SourceOrdinal clears both the source name and the lambda.
                SourceLambda = null;
                SourceNameValue = null;
                SourceOrdinalValue = value;
            }
        }

        /// <summary>Gets or sets the source expression.</summary>
        public Expression<Func<object, object>> SourceExpression
        {
            get => (Expression<Func<object, object>>) SourceLambda;
            set
            {
                // Setting the expression clears the source name and resets the ordinal; assigning
                // null leaves no source locator at all.
                SourceLambda = value;
                SourceNameValue = null;
                SourceOrdinalValue = -1;
            }
        }

        /// <summary>Gets or sets the source value.</summary>
        public object SourceValue
        {
            get => SourceValueObject;
            // Stored alongside the name, ordinal and lambda; none of the source setters clears it.
            set => SourceValueObject = value;
        }

        /// <summary>Gets or sets the source value factory.</summary>
        public Func<object, object> SourceValueFactory
        {
            get => SourceValueFactoryDelegate;
            // Not cleared by any source setter; it is kept independently of the locator fields.
            set => SourceValueFactoryDelegate = value;
        }
    }
}

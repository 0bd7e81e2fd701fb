/*
 * Turns member accessors and user mappings into ColumnMapping2 entries bound to ColumnInfo objects
 * of Config.Table, and stores them in the shared Config lists AllMappings, InputMappings,
 * OutputColumns, PrimaryKeys and ColumnMappingsSynchronizeDeleteKeys. The accessor-driven
 * resolvers pick a source name for each accessor, pass it to ResolveColumn and append new
 * mappings. The key resolvers search InputMappings first, so they reuse a mapping only when an
 * input resolver has already run. MarkMatchedColumns, the Bind methods and ApplyMappingNames only
 * touch mappings already in AllMappings, so they belong after the resolvers. Most methods rethrow
 * a failure wrapped in an exception whose message names the step that failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Z.BulkOperations.Internal;

namespace Z.BulkOperations
{
    /// <summary>
    /// Represents a bulk operation.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        #region Column

        /// <summary>
        /// Sets IsMatched on the first mapping, across all mappings, that the matcher accepts for
        /// each accessor of _ignoreOnMergeUpdateExpression. An accessor with no matching mapping is ignored
        /// without error.
        /// </summary>
        private void MarkMatchedColumns()
        {
            // Only mappings already present in AllMappings can be flagged, so the resolvers that
            // fill that list must run before this method; the flag written is
            // IsIgnoredOnMergeUpdate.
            foreach (ValueAccessor accessor in ExpressionHelper2.GetAccessors(_ignoreOnMergeUpdateExpression))
            {
                // A new matcher is made for each accessor, so nothing from the previous accessor's
                // lookup carries over into the next one.
                MemberMatcher matcher = new MemberMatcher();
                matcher.Accessor = accessor;

                // FirstOrDefault stops at the first mapping the matcher accepts. When the same
                // member has both an Input and an Output mapping, only the one that comes earlier
                // in AllMappings gets the flag.
                ColumnMapping2 columnMapping = Config.AllMappings.FirstOrDefault(matcher.Matches);

                if (columnMapping != null)
                {
                    columnMapping.IsIgnoredOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Builds one mapping per accessor of _columnInputOutputExpression, first as an Input mapping and then
        /// again as an Output mapping, so each listed member appears in ColumnMappingsAll twice,
        /// once for each direction. An unresolved member that is a class property (not string) is
        /// expanded into one mapping per child property without a mapping attribute, when IsFromDbContext is
        /// set; otherwise the error is rethrown wrapped.
        /// </summary>
        private void ResolveColumnExpressions()
        {
            // The loop body runs only once. Success sets done, and any failure leaves through the
            // catch, which throws, so there is never a retry.
            for (bool done = false; !done; )
            {
                try
                {
                    // Input pass. Each accessor is one member path taken from
                    // _columnInputOutputExpression.
                    foreach (ValueAccessor info in ExpressionHelper2.GetAccessors(_columnInputOutputExpression))
                    {
                        // key is the accessor text. It serves both as the lookup key into
                        // columnNameMap and as the last-resort column name.
                        string key = info.ToString();

                        // The last member of the path is the one whose name attribute is read; for
                        // a path Address.City that is City.
                        MemberInfo memberInfoLast = info.Members.Last();

                        // Name precedence for every accessor: an explicit entry in
                        // columnNameMap wins. Next comes the member's name
                        // attribute, but only if it resolves to a column. Otherwise the accessor
                        // text itself is used, e.g. "Address.City", which ResolveColumn may also
                        // match as "Address_City".
                        string sourceName = null;
                        // A name taken from columnNameMap is not checked in advance. If it
                        // resolves to no column, ResolveColumn below throws, and then the
                        // class-property fallback or the rethrow decides what happens.
                        if (columnNameMap != null && columnNameMap.ContainsKey(key))
                        {
                            sourceName = columnNameMap[key];
                        }
                        else if (!TryGetNameAttribute(memberInfoLast, out sourceName) ||
                                 !TryResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                        {
                            // TryGetNameAttribute may already have written an attribute name into
                            // sourceName before TryResolveColumn rejected it. This assignment
                            // discards that name and uses the accessor text instead.
                            sourceName = key;
                        }

                        // This inner try lets a member whose own name matches no column be
                        // expanded into its child properties rather than failing the whole pass.
                        try
                        {
                            // The case flag is the negation of IsDestinationCaseInsensitive, and
                            // AllowFallback is passed as isPartial. In the case-sensitive path,
                            // that flag lets a miss retry through ColumnsByNameIgnoreCase.
                            ColumnInfo column = ResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false);

                            // CreateAccessor(info) builds the reader for the member path. Only the
                            // direction differs from the mapping that the output pass builds for
                            // the same accessor.
                            ColumnMapping2 columnMapping = new ColumnMapping2
                            {
                                Source = Config.DataSource.CreateAccessor(info),
                                Column = column,
                                MappingDirection = ColumnMappingDirectionType.Input
                            };

                            // The names are copied from the resolved column. ColumnName gets
                            // Column.Name, while DestinationName and StagingName both get
                            // Column.TypeName. ApplyMappingNames later replaces StagingName with
                            // the alias or with the column name.
                            columnMapping.ColumnName = columnMapping.Column.Name;
                            columnMapping.DestinationName = columnMapping.Column.TypeName;
                            columnMapping.StagingName = columnMapping.DestinationName;
                            columnMapping.UdtName = columnMapping.Column.UdtName;

                            // The mapping goes into both AllMappings and InputMappings.
                            // ResolvePrimaryKeys and ResolveSynchronizeDeleteKeys search
                            // InputMappings for this same instance before they create their own.
                            Config.AllMappings.Add(columnMapping);
                            Config.InputMappings.Add(columnMapping);
                        }
                        catch (Exception)
                        {
                            // The fallback applies only when IsFromDbContext is set and the path
                            // ends in a PropertyInfo whose type passes IsClassCore and is not
                            // string. Any other failure is rethrown here and wrapped by the outer
                            // catch. For example, a class-typed member Address with no column
                            // named Address is expanded into its child properties.
                            if (IsFromDbContext && info.Members != null && info.Members.Length != 0 && info.Members.Last() is PropertyInfo &&
                                ((PropertyInfo)info.Members.Last()).PropertyType.IsClassCore() && ((PropertyInfo)info.Members.Last()).PropertyType != typeof(string))
                            {
                                // GetProperties() with no flags returns the public instance and
                                // static properties of the type, inherited public ones included.
                                // Each one is tried as a separate column.
                                foreach (var propertyInfo in ((PropertyInfo)info.Members.Last()).PropertyType.GetProperties())
                                {
                                    // Children for which HasMappingAttribute returns true are
                                    // skipped and get no mapping from this fallback.
                                    if (!HasMappingAttribute(propertyInfo))
                                    {
                                        var sourceNameChild = "";
                                        // The child key is built by appending the property name to
                                        // the parent accessor text, e.g. "Address" plus "Zip"
                                        // gives "Address.Zip". The same string is used as the
                                        // lookup key in columnNameMap and as the
                                        // source passed to the expression factory.
                                        var keyChild = info.ToString() + "." + propertyInfo.Name;

                                        // An explicit map entry for the child is used without a
                                        // check. If it does not resolve, ResolveColumn in the
                                        // initializer throws, and because this code runs inside a
                                        // catch block, that exception goes straight to the outer
                                        // catch.
                                        if (columnNameMap != null && columnNameMap.ContainsKey(keyChild))
                                        {
                                            sourceNameChild = columnNameMap[keyChild];
                                        }
                                        else if (!TryGetNameAttribute(memberInfoLast, out sourceNameChild) || !TryResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                                        {
                                            // The dotted child text becomes the name. In the
                                            // case-sensitive path, ResolveColumn also tries it
                                            // with dots replaced, e.g. "Address.Zip" and then
                                            // "Address_Zip".
                                            sourceNameChild = info.ToString() + "." + propertyInfo.Name;

                                            // A child that resolves to no column is skipped, so a
                                            // class member yields mappings only for those child
                                            // properties that match a column.
                                            if (!TryResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                                                continue;
                                        }
                                        // Source is built from the keyChild string rather than
                                        // from a ValueAccessor, so the child value is read through
                                        // the dotted text.
                                        var columnMappingChild = new ColumnMapping2
                                        {
                                            Source = Config.DataSource.CreateAccessor(keyChild),
                                            Column = ResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false),
                                            MappingDirection = ColumnMappingDirectionType.Input
                                        };
                                        columnMappingChild.ColumnName = columnMappingChild.Column.Name;
                                        columnMappingChild.DestinationName = columnMappingChild.Column.TypeName;
                                        columnMappingChild.StagingName = columnMappingChild.DestinationName;
                                        columnMappingChild.UdtName = columnMappingChild.Column.UdtName;

                                        // Child mappings land in the same lists as direct ones, so
                                        // nothing in list membership separates an expanded child
                                        // from a directly listed member.
                                        Config.AllMappings.Add(columnMappingChild);
                                        Config.InputMappings.Add(columnMappingChild);
                                    }
                                }
                            }
                            else
                                throw;
                        }
                    }
                    // Reached only after every accessor either got a mapping or was handled by the
                    // fallback.
                    done = true;
                }
                catch (Exception e)
                {
                    // Wraps whatever escaped, including a rethrown ResolveColumn error or one
                    // raised inside the fallback, and keeps it as the inner exception.
                    throw new Exception(
                        "An error occured while resolving ColumnInput expression. " +
                        "See the inner exception for details.", e);
                }
            }

            // Second pass over the same _columnInputOutputExpression, producing Output mappings. It follows
            // the same name precedence and the same nested fallback as the input pass above.
            for (bool done = false; !done; )
            {
                // The output pass runs once as well. A member listed in the expression therefore
                // ends up with one Input mapping and one Output mapping, both in AllMappings.
                try
                {
                    // The accessors are enumerated again from the same expression, so they come
                    // out in the same order as in the input pass.
                    foreach (ValueAccessor info in ExpressionHelper2.GetAccessors(_columnInputOutputExpression))
                    {
                        string key = info.ToString();

                        MemberInfo memberInfoLast = info.Members.Last();

                        string sourceName = null;
                        if (columnNameMap != null && columnNameMap.ContainsKey(key))
                        {
                            sourceName = columnNameMap[key];
                        }
                        else if (!TryGetNameAttribute(memberInfoLast, out sourceName) ||
                                 !TryResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                        {
                            sourceName = key;
                        }

                        try
                        {
                            ColumnInfo column = ResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false);

                            // Only MappingDirection differs from the mapping built in the input
                            // pass.
                            ColumnMapping2 columnMapping = new ColumnMapping2
                            {
                                Source = Config.DataSource.CreateAccessor(info),
                                Column = column,
                                MappingDirection = ColumnMappingDirectionType.Output
                            };

                            columnMapping.ColumnName = columnMapping.Column.Name;
                            columnMapping.DestinationName = columnMapping.Column.TypeName;
                            columnMapping.StagingName = columnMapping.DestinationName;
                            columnMapping.UdtName = columnMapping.Column.UdtName;

                            Config.AllMappings.Add(columnMapping);
                            // Output mappings go to OutputColumns and not to InputMappings. The
                            // key resolvers search only InputMappings, so they never reuse these.
                            Config.OutputColumns.Add(columnMapping);
                        }
                        catch (Exception)
                        {
                            // Same class-property fallback as in the input pass. Here the child
                            // mappings get the Output direction and are added to OutputColumns.
                            if (IsFromDbContext && info.Members != null && info.Members.Length != 0 && info.Members.Last() is PropertyInfo &&
                                ((PropertyInfo)info.Members.Last()).PropertyType.IsClassCore() && ((PropertyInfo)info.Members.Last()).PropertyType != typeof(string))
                            {
                                foreach (var propertyInfo in ((PropertyInfo)info.Members.Last()).PropertyType.GetProperties())
                                {
                                    if (!HasMappingAttribute(propertyInfo))
                                    {
                                        var sourceNameChild = "";
                                        var keyChild = info.ToString() + "." + propertyInfo.Name;

                                        if (columnNameMap != null && columnNameMap.ContainsKey(keyChild))
                                        {
                                            sourceNameChild = columnNameMap[keyChild];
                                        }
                                        else if (!TryGetNameAttribute(memberInfoLast, out sourceNameChild) || !TryResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                                        {
                                            sourceNameChild = info.ToString() + "." + propertyInfo.Name;

                                            // As in the input pass, a child that resolves to no
                                            // column is skipped.
                                            if (!TryResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                                                continue;
                                        }
                                        var columnMappingChild = new ColumnMapping2
                                        {
                                            Source = Config.DataSource.CreateAccessor(keyChild),
                                            Column = ResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false),
                                            MappingDirection = ColumnMappingDirectionType.Output
                                        };
                                        columnMappingChild.ColumnName = columnMappingChild.Column.Name;
                                        columnMappingChild.DestinationName = columnMappingChild.Column.TypeName;
                                        columnMappingChild.StagingName = columnMappingChild.DestinationName;
                                        columnMappingChild.UdtName = columnMappingChild.Column.UdtName;

                                        Config.AllMappings.Add(columnMappingChild);
                                        Config.OutputColumns.Add(columnMappingChild);
                                    }
                                }
                            }
                            else
                                throw;
                        }
                    }
                    done = true;
                }
                catch (Exception e)
                {
                    // The message names ColumnOutput, so a failure here can be told apart from a
                    // failure in the input pass.
                    throw new Exception(
                        "An error occured while resolving ColumnOutput expression. " +
                        "See the inner exception for details.", e);
                }
            }
        }

        /// <summary>
        /// Resolves _columnInputExpression into Input mappings. Unlike the other resolvers, a failure
        /// that the nested fallback does not handle is swallowed when IgnoreNestedErrors is true,
        /// so the member is left unmapped instead of aborting the operation.
        /// </summary>
        private void ResolveInputColumns()
        {
            // Runs once, like the loops in ResolveColumnExpressions.
            for (bool done = false; !done;)
            {
                try
                {
                    // Each accessor of _columnInputExpression yields one Input mapping, child
                    // mappings through the fallback, or none when its error is swallowed.
                    foreach (ValueAccessor info in ExpressionHelper2.GetAccessors(_columnInputExpression))
                    {
                        string key = info.ToString();

                        MemberInfo memberInfoLast = info.Members.Last();

                        string sourceName = null;
                        if (columnNameMap != null && columnNameMap.ContainsKey(key))
                        {
                            sourceName = columnNameMap[key];
                        }
                        else if (!TryGetNameAttribute(memberInfoLast, out sourceName) ||
                                 !TryResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                        {
                            sourceName = key;
                        }

                        try
                        {
                            // Case sensitivity comes from the table configuration, not from the
                            // accessor.
                            ColumnInfo column = ResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false);

                            ColumnMapping2 columnMapping = new ColumnMapping2
                            {
                                Source = Config.DataSource.CreateAccessor(info),
                                Column = column,
                                MappingDirection = ColumnMappingDirectionType.Input
                            };

                            columnMapping.ColumnName = columnMapping.Column.Name;
                            columnMapping.DestinationName = columnMapping.Column.TypeName;
                            columnMapping.StagingName = columnMapping.DestinationName;
                            columnMapping.UdtName = columnMapping.Column.UdtName;

                            Config.AllMappings.Add(columnMapping);
                            Config.InputMappings.Add(columnMapping);
                        }
                        catch (Exception)
                        {
                                // The fallback conditions are the same as in the other resolvers:
                                // IsFromDbContext, a non-empty member path ending in a
                                // PropertyInfo, and a class type other than string.
                                if (IsFromDbContext &&
                                    info.Members != null &&
                                    info.Members.Length != 0 &&
                                    info.Members.Last() is PropertyInfo &&
                                    ((PropertyInfo)info.Members.Last()).PropertyType.IsClassCore() &&
                                    ((PropertyInfo)info.Members.Last()).PropertyType != typeof(string))
                                {
                                    // Each public property of the member's type is tried as its
                                    // own column, with the same name precedence as the parent.
                                    foreach (var propertyInfo in ((PropertyInfo) info.Members.Last()).PropertyType.GetProperties())
                                    {
                                        if (!HasMappingAttribute(propertyInfo))
                                        {
                                            var sourceNameChild = "";
                                            var keyChild = info.ToString() + "." + propertyInfo.Name;

                                            if (columnNameMap != null && columnNameMap.ContainsKey(keyChild))
                                            {
                                                sourceNameChild = columnNameMap[keyChild];
                                            }
                                            else if (!TryGetNameAttribute(memberInfoLast, out sourceNameChild) || !TryResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                                            {
                                                sourceNameChild = info.ToString() + "." + propertyInfo.Name;

                                                // A failure thrown inside this fallback itself, such
                                                // as a mapped child name that does not resolve, is
                                                // not covered by IgnoreNestedErrors and still
                                                // reaches the outer catch.
                                                if (!TryResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                                                    continue;
                                            }
                                            var columnMappingChild = new ColumnMapping2
                                            {
                                                Source = Config.DataSource.CreateAccessor(keyChild),
                                                Column = ResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false),
                                                MappingDirection = ColumnMappingDirectionType.Input
                                            };
                                            columnMappingChild.ColumnName = columnMappingChild.Column.Name;
                                            columnMappingChild.DestinationName = columnMappingChild.Column.TypeName;
                                            columnMappingChild.StagingName = columnMappingChild.DestinationName;
                                            columnMappingChild.UdtName = columnMappingChild.Column.UdtName;

                                            Config.AllMappings.Add(columnMappingChild);
                                            Config.InputMappings.Add(columnMappingChild);
                                        }
                                    }
                                }
                                else if (!IgnoreNestedErrors)
                                    throw;

                        }
                    }
                    // Reached even when errors were swallowed, so a successful return does not
                    // prove that every accessor got a mapping.
                    done = true;                    
                }
                catch (Exception e)
                {
                    // The message text matches the input pass of ResolveColumnExpressions, so the
                    // message alone does not show which of the two methods failed.
                    throw new Exception(
                        "An error occured while resolving ColumnInput expression. " +
                        "See the inner exception for details.", e);
                }
            }
        }

        /// <summary>
        /// Resolves _columnOutputExpression into Output mappings, using the same name precedence and the
        /// same nested class-property fallback as the input resolvers.
        /// </summary>
        private void ResolveOutputColumns()
        {
            // Runs once. Same structure as ResolveInputColumns, but it reads
            // _columnOutputExpression and produces Output mappings.
            for (bool done = false; !done;)
            {
                try
                {
                    // Each accessor yields one Output mapping, or child mappings through the
                    // fallback; any other failure is rethrown.
                    foreach (ValueAccessor info in ExpressionHelper2.GetAccessors(_columnOutputExpression))
                    {
                        string key = info.ToString();

                        MemberInfo memberInfoLast = info.Members.Last();

                        string sourceName = null;
                        if (columnNameMap != null && columnNameMap.ContainsKey(key))
                        {
                            sourceName = columnNameMap[key];
                        }
                        else if (!TryGetNameAttribute(memberInfoLast, out sourceName) ||
                                 !TryResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                        {
                            sourceName = key;
                        }

                        try
                        {
                            // A miss throws here, which sends control to the fallback check below.
                            ColumnInfo column = ResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false);

                            ColumnMapping2 columnMapping = new ColumnMapping2
                            {
                                Source = Config.DataSource.CreateAccessor(info),
                                Column = column,
                                MappingDirection = ColumnMappingDirectionType.Output
                            };

                            columnMapping.ColumnName = columnMapping.Column.Name;
                            columnMapping.DestinationName = columnMapping.Column.TypeName;
                            columnMapping.StagingName = columnMapping.DestinationName;
                            columnMapping.UdtName = columnMapping.Column.UdtName;

                            Config.AllMappings.Add(columnMapping);
                            // Only OutputColumns receives the mapping besides AllMappings, so the
                            // key resolvers cannot reuse it.
                            Config.OutputColumns.Add(columnMapping);
                        }
                        catch (Exception)
                        {
                                // Unlike ResolveInputColumns, there is no IgnoreNestedErrors
                                // check. Every failure outside the fallback conditions is rethrown
                                // and wrapped.
                                if (IsFromDbContext && info.Members != null && info.Members.Length != 0 && info.Members.Last() is PropertyInfo &&
                                    ((PropertyInfo)info.Members.Last()).PropertyType.IsClassCore() && ((PropertyInfo)info.Members.Last()).PropertyType != typeof(string))
                                {
                                    foreach (var propertyInfo in ((PropertyInfo)info.Members.Last()).PropertyType.GetProperties())
                                    {
                                        if (!HasMappingAttribute(propertyInfo))
                                        {
                                            var sourceNameChild = "";
                                            var keyChild = info.ToString() + "." + propertyInfo.Name;

                                            if (columnNameMap != null && columnNameMap.ContainsKey(keyChild))
                                            {
                                                sourceNameChild = columnNameMap[keyChild];
                                            }
                                            else if (!TryGetNameAttribute(memberInfoLast, out sourceNameChild) || !TryResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                                            {
                                                sourceNameChild = info.ToString() + "." + propertyInfo.Name;

                                                // A child with no matching column is skipped rather
                                                // than failing the pass.
                                                if (!TryResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                                                    continue;
                                            }
                                            var columnMappingChild = new ColumnMapping2
                                            {
                                                Source = Config.DataSource.CreateAccessor(keyChild),
                                                Column = ResolveColumn(sourceNameChild, !Config.IsDestinationCaseInsensitive, AllowFallback, false),
                                                MappingDirection = ColumnMappingDirectionType.Output
                                            };
                                            columnMappingChild.ColumnName = columnMappingChild.Column.Name;
                                            columnMappingChild.DestinationName = columnMappingChild.Column.TypeName;
                                            columnMappingChild.StagingName = columnMappingChild.DestinationName;
                                            columnMappingChild.UdtName = columnMappingChild.Column.UdtName;

                                            Config.AllMappings.Add(columnMappingChild);
                                            Config.OutputColumns.Add(columnMappingChild);
                                        }
                                    }
                                }
                                else
                                    throw;
                            }
                        }
                    done = true;
                }
                catch (Exception e)
                {
                    throw new Exception(
                        "An error occured while resolving ColumnOutput expression. " +
                        "See the inner exception for details.", e);
                }
            }
        }

        /// <summary>
        /// Marks the columns of _columnPrimaryKeyExpression as primary keys. An existing input mapping is
        /// reused when it points to the same ColumnInfo instance and has the same source text.
        /// Otherwise a new mapping with direction None is created and added to the all, input and
        /// primary-key lists, so the key value is still sent to the server.
        /// </summary>
        private void ResolvePrimaryKeys()
        {
            // There is no run-once loop here; a single try wraps the whole walk over the key
            // expression.
            try
            {
                foreach (ValueAccessor info in ExpressionHelper2.GetAccessors(_columnPrimaryKeyExpression))
                {
                    string key = info.ToString();

                    MemberInfo memberInfoLast = info.Members.Last();

                    string sourceName = null;
                    if (columnNameMap != null && columnNameMap.ContainsKey(key))
                    {
                        sourceName = columnNameMap[key];
                    }
                    else if (!TryGetNameAttribute(memberInfoLast, out sourceName) ||
                             !TryResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                    {
                        sourceName = key;
                    }

                    ColumnDbType source = Config.DataSource.CreateAccessor(info);
                    // ResolveColumn throws on a miss, and there is no class-property fallback. A
                    // key member with no column aborts with the ColumnPrimaryKey message.
                    ColumnInfo column = ResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false);

                    bool isAlreadyPresent = false;

                    // Reuse requires both the exact same ColumnInfo object and equal source text,
                    // e.g. an input mapping for Id resolved to the same column. A mapping whose
                    // Column was replaced by a Bind method no longer matches by reference.
                    foreach (ColumnMapping2 columnMapping in Config.InputMappings)
                    {
                        if (ReferenceEquals(columnMapping.Column, column) && columnMapping.Source.ToString() == source.ToString())
                        {
                            isAlreadyPresent = true;

                            // A mapping that is already flagged is left alone, so a key member
                            // listed twice does not add a duplicate entry to PrimaryKeys.
                            if (columnMapping.IsPrimaryKey) break;

                            columnMapping.IsPrimaryKey = true;
                            Config.PrimaryKeys.Add(columnMapping);
                            break;
                        }
                    }

                    // A matching column with the same name could not be found
                    if (!isAlreadyPresent)
                    {
                        // A key member with no input mapping gets its own mapping with direction
                        // None. Because it is also added to InputMappings, a later key or
                        // delete-key member with the same column and source text will find it and
                        // reuse it.
                        ColumnMapping2 columnMapping = new ColumnMapping2
                        {
                            Source = source,
                            Column = column,
                            MappingDirection = ColumnMappingDirectionType.None
                        };

                        columnMapping.ColumnName = columnMapping.Column.Name;
                        columnMapping.DestinationName = columnMapping.Column.TypeName;
                        columnMapping.StagingName = columnMapping.DestinationName;
                        columnMapping.UdtName = columnMapping.Column.UdtName;

                        Config.AllMappings.Add(columnMapping);
                        Config.InputMappings.Add(columnMapping);
                        Config.PrimaryKeys.Add(columnMapping);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(
                    "An error occured while resolving ColumnPrimaryKey expression. " +
                    "See the inner exception for details.", e);
            }
        }

        /// <summary>
        /// Same reuse-or-create rule as ResolvePrimaryKeys, applied to _columnSynchronizeDeleteKeySubsetExpression and
        /// collected into ColumnMappingsSynchronizeDeleteKeys. Membership in that list is the only
        /// marker here; no flag is set on the mapping.
        /// </summary>
        private void ResolveSynchronizeDeleteKeys()
        {
            try
            {
                // Walks the members of _columnSynchronizeDeleteKeySubsetExpression with the same
                // name precedence as the other resolvers.
                foreach (ValueAccessor info in ExpressionHelper2.GetAccessors(_columnSynchronizeDeleteKeySubsetExpression))
                {
                    string key = info.ToString();

                    MemberInfo memberInfoLast = info.Members.Last();

                    string sourceName = null;
                    if (columnNameMap != null && columnNameMap.ContainsKey(key))
                    {
                        sourceName = columnNameMap[key];
                    }
                    else if (!TryGetNameAttribute(memberInfoLast, out sourceName) ||
                             !TryResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false))
                    {
                        sourceName = key;
                    }

                    ColumnDbType source = Config.DataSource.CreateAccessor(info);
                    // A miss throws at once, with no class-property fallback, and the catch wraps
                    // it with the SynchronizeDeletekey message.
                    ColumnInfo column = ResolveColumn(sourceName, !Config.IsDestinationCaseInsensitive, AllowFallback, false);

                    bool isAlreadyPresent = false;

                    foreach (ColumnMapping2 columnMapping in Config.InputMappings)
                    {
                        if (ReferenceEquals(columnMapping.Column, column) && columnMapping.Source.ToString() == source.ToString())
                        {
                            isAlreadyPresent = true;

                            // The Contains check keeps a member listed twice from being added
                            // twice to the delete-key list.
                            if (Config.ColumnMappingsSynchronizeDeleteKeys.Contains(columnMapping)) break;

                            Config.ColumnMappingsSynchronizeDeleteKeys.Add(columnMapping);
                            break;
                        }
                    }

                    // A matching column with the same name could not be found
                    if (!isAlreadyPresent)
                    {
                        // A new mapping is created only when no input mapping shares this column
                        // object and source text. It is also added to InputMappings, so
                        // ResolvePrimaryKeys can reuse it if that method runs later.
                        ColumnMapping2 columnMapping = new ColumnMapping2
                        {
                            Source = source,
                            Column = column,
                            MappingDirection = ColumnMappingDirectionType.None
                        };

                        columnMapping.ColumnName = columnMapping.Column.Name;
                        columnMapping.DestinationName = columnMapping.Column.TypeName;
                        columnMapping.StagingName = columnMapping.DestinationName;
                        columnMapping.UdtName = columnMapping.Column.UdtName;

                        Config.AllMappings.Add(columnMapping);
                        Config.InputMappings.Add(columnMapping);
                        Config.ColumnMappingsSynchronizeDeleteKeys.Add(columnMapping);
                    }
                }
            }
            catch (Exception e)
            {
                // The original error is kept as the inner exception.
                throw new Exception(
                    "An error occured while resolving SynchronizeDeletekey expression. " +
                    "See the inner exception for details.", e);
            }
        }

        private bool HasMappingByExpressions()
        {
            return Config.ColumnMappingsByExpression.Count > 0;
        }

        private bool HasMappingByName()
        {
            return Config.ColumnMappingsAutoMatch.Count > 0;
        }

        private bool HasMappingByOrdinal()
        {
            return Config.ColumnMappingsByOrdinal.Count > 0;
        }

        /// <summary>
        /// AllMappings holds what the accessor resolvers added. The by-expression, by-name and
        /// by-ordinal resolvers in this class only fill in columns on existing entries and add
        /// nothing to it.
        /// </summary>
        private bool HasNoColumnMappings()
        {
            return Config.AllMappings.Count == 0;
        }

        /// <summary>
        /// Rebinds every mapping in AllMappings to the ColumnInfo from Config.Table.Columns whose
        /// name equals ColumnName exactly, case-sensitively. Runs once, like the resolver loops.
        /// </summary>
        private void BindColumnsBySchema()
        {
            for (bool done = false; !done; )
            {
                try
                {
                    // Table column names must be distinct. Dictionary.Add throws on a duplicate
                    // name, and that error is wrapped the same way as a missing column.
                    Dictionary<string, ColumnInfo> resolvedColumns = new Dictionary<string, ColumnInfo>();

                    foreach (ColumnInfo column in Config.Table.Columns)
                    {
                        resolvedColumns.Add(column.Name, column);
                    }

                    foreach (var columnMapping in Config.AllMappings)
                    {
                        // Matching uses ColumnName, which an earlier resolver copied from
                        // Column.Name.
                        var key = columnMapping.ColumnName;

                        if (resolvedColumns.ContainsKey(key))
                        {
                            columnMapping.Column = resolvedColumns[key];

                            continue;
                        }

                        // The first mapping with no matching column stops the bind. Mappings
                        // before it in the list have already been rebound by then.
                        throw new Exception(
                            string.Format("The following column could not be found in the table schema: '{0}'",
                                columnMapping.ColumnName));
                    }

                    done = true;
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException(
                        "An error occured while resolving a column expression. " +
                        "See the inner exception for details.", e);
                }
            }
        }

        /// <summary>
        /// Same rebinding as BindColumnsBySchema, but both sides are lowercased with the invariant
        /// culture before comparison.
        /// </summary>
        private void BindColumnsCaseInsensitive()
        {
            for (bool done = false; !done; )
            {
                try
                {
                    Dictionary<string, ColumnInfo> resolvedColumns = new Dictionary<string, ColumnInfo>();

                    // Names that collide after lowercasing, e.g. "Id" and "ID", are recorded here.
                    // The dictionary keeps only the first of them.
                    HashSet<string> duplicateColumnNames = new HashSet<string>();

                    foreach (ColumnInfo column in Config.Table.Columns)
                    {
                        var key = column.Name.ToLower_InvariantCulture_Core();

                        if (!resolvedColumns.ContainsKey(key))
                        {
                            resolvedColumns.Add(key, column);
                        }
                        else
                        {
                            // Only the second and later columns reach this branch, but the
                            // lowercased key alone marks every column of that name as ambiguous.
                            duplicateColumnNames.Add(key);
                        }
                    }

                    foreach (ColumnMapping2 columnMapping in Config.AllMappings)
                    {
                        var key = columnMapping.ColumnName.ToLower_InvariantCulture_Core();


                        // A mapping whose lowercased name is one of the collisions fails even
                        // though resolvedColumns has an entry for it, because the name matches
                        // more than one column.
                        if (duplicateColumnNames.Contains(key))
                        {
                            throw new Exception(
                                string.Format(
                                    "The following column could not be found or has been found more than once in the table schema: '{0}'",
                                    columnMapping.ColumnName));
                        }

                        if (resolvedColumns.ContainsKey(key))
                        {
                            columnMapping.Column = resolvedColumns[key];

                            continue;
                        }

                        // A name with no column at all gets the same message as an ambiguous one.
                        throw new Exception(
                            string.Format(
                                "The following column could not be found or has been found more than once in the table schema: '{0}'",
                                columnMapping.ColumnName));
                    }

                    done = true;
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException(
                        "An error occured while resolving a column expression. " +
                        "See the inner exception for details.", e);
                }
            }
        }

        /// <summary>
        /// Turns ResolveColumn into a bool: any exception, or a null result, gives false. Every
        /// caller in this class passes false for returnNullIfMissing, so a thrown miss is what
        /// produces false for them.
        /// </summary>
        private bool TryResolveColumn(string key, bool isCaseSensitive, bool isPartial, bool returnNullIfMissing)
        {
            try
            {
                return ResolveColumn(key, isCaseSensitive, isPartial, returnNullIfMissing) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the ColumnInfo for key in Config.Table. When case-sensitive, it tries the exact
        /// key, then the key with dots replaced by underscores, then, if isPartial is set, the
        /// original key through ColumnsByNameIgnoreCase. When case-insensitive, only the original
        /// key is looked up through ColumnsByNameIgnoreCase. For example, "Address.City" finds a
        /// column Address_City only in the case-sensitive path.
        /// </summary>
        private ColumnInfo ResolveColumn(string key, bool isCaseSensitive, bool isPartial, bool returnNullIfMissing)
        {
            // E.g. "Address.City" becomes "Address_City"; a key with no dot stays unchanged.
            var keyUnderscore = key.Replace(".", "_");

            if (isCaseSensitive)
            {
                if (Config.Table.ColumnsByName.ContainsKey(key))
                    return Config.Table.ColumnsByName[key];

                // Reached only when the exact key missed, so an exact name always wins over the
                // underscore form.
                if (Config.Table.ColumnsByName.ContainsKey(keyUnderscore))
                    return Config.Table.ColumnsByName[keyUnderscore];

                // With isPartial set, the underscore form found in ColumnNameSet raises the
                // missing-column error; otherwise the original dotted key, not the underscore
                // form, is retried through the case-insensitive dictionary.
                if (isPartial)
                {
                    if (Config.Table.ColumnNameSet.Contains(keyUnderscore))
                    {
                        throw new Exception(BuildMissingColumnMessage(key));
                    }

                    if (Config.Table.ColumnNameSet.Contains(keyUnderscore))
                    {
                        throw new Exception(BuildMissingColumnMessage(key));
                    }

                    if (!Config.Table.ColumnsByNameIgnoreCase.ContainsKey(key))
                    {
                        throw new Exception(BuildMissingColumnMessage(key));
                    }

                    return Config.Table.ColumnsByNameIgnoreCase[key];
                }

                // Without isPartial, the case-sensitive path throws on every miss and never
                // returns null, whatever returnNullIfMissing says.
                throw new Exception(BuildMissingColumnMessage(key));
            }

            // The underscore form is never used as a lookup key in this path. A dotted key matches
            // only if ColumnsByNameIgnoreCase has an entry for that dotted text.
            if (!Config.Table.ColumnsByNameIgnoreCase.ContainsKey(key))
            {
                // This is the only place where null is returned. ResolveMappingByName relies on it
                // for optional mappings.
                if (returnNullIfMissing)
                    return null;

                throw new Exception(BuildMissingColumnMessage(key));
            }

            if (Config.Table.ColumnNameSet.Contains(keyUnderscore))
            {
                throw new Exception(BuildMissingColumnMessage(key));
            }

            if (Config.Table.ColumnNameSet.Contains(keyUnderscore))
            {
                throw new Exception(BuildMissingColumnMessage(key));
            }

            return Config.Table.ColumnsByNameIgnoreCase[key];
        }

        /// <summary>
        /// Builds the error text: the key, then the entity type name when ElementType is set, then
        /// the destination table when its name is not empty, each part after a newline. For
        /// example, key "City" with both extras set gives three lines.
        /// </summary>
        private string BuildMissingColumnMessage(string key)
        {
            string text = "Missing Colum : " + key;

            if (ElementType != null)
                text += "\nOn entity : " + ElementType.Name;

            if (!string.IsNullOrEmpty(Config.DestinationTableName))
                text += "\nOn Table : " + Config.DestinationTableName;

            return text;
        }

        /// <summary>
        /// Recomputes StagingName and UdtName for every mapping in AllMappings from its current
        /// Column, so calling it after a Bind method picks up the rebound column.
        /// </summary>
        private void ApplyMappingNames()
        {
            try
            {
                foreach (ColumnMapping2 columnMapping in Config.AllMappings)
                {
                    // The fallback here is Column.Name, whereas the resolvers fall back to
                    // DestinationName, which holds Column.TypeName.
                    columnMapping.StagingName = !string.IsNullOrEmpty(columnMapping.Mapping.DestinationAlias)
                        ? columnMapping.Mapping.DestinationAlias
                        : columnMapping.Column.Name;

                    columnMapping.UdtName = columnMapping.Column.UdtName;
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(
                    "An error occured while resolving mapping by expression. See the inner exception for details.", e);
            }
        }

        /// <summary>
        /// Fills Column and the names for each mapping in ColumnMappingsByExpression. A name
        /// attribute read from the expression's type, or from the enum field when the type is an
        /// enum, is tried first; otherwise the column is resolved from accessor text.
        /// </summary>
        private void ResolveMappingByExpressions()
        {
            try
            {
                foreach (ColumnMapping2 columnMapping in Config.ColumnMappingsByExpression)
                {
                    // == on LambdaExpression compares references, so the source lambda is used
                    // only when both properties hold the same object. Any distinct destination
                    // lambda is preferred.
                    LambdaExpression expression = columnMapping.Mapping.SourceLambda == columnMapping.Mapping.DestinationLambda
                        ? columnMapping.Mapping.SourceLambda
                        : columnMapping.Mapping.DestinationLambda;

                    Type type = expression.Type;

                    // For an enum type, the field name is taken as the last dot-separated segment
                    // of the expression text, and that field's attributes are read. Otherwise the
                    // type's own attributes are read. Both go through AttributeFilters so that
                    // only name attributes remain.
                    object[] attributes = type.IsEnumCore()
                        ? type.GetFieldCore(expression.ToString().Split('.').Last()).GetCustomAttributes(false).Where(AttributeFilters.Instance.IsFieldNameAttribute).ToArray()
                        : type.GetCustomAttributesCore(false).Where(AttributeFilters.Instance.IsTypeNameAttribute).ToArray();

                    // Exactly one name attribute is required. With zero or several, resolution
                    // falls through to the accessor-text route below.
                    if (attributes.Length == 1)
                    {
                        object attribute = attributes[0];
                        // Name is read by reflection, so any filtered attribute with a readable
                        // Name property works. A missing property, a null value or an empty string
                        // falls through.
                        PropertyInfo nameProperty = attribute.GetType().GetPropertyCore("Name");

                        if (nameProperty != null)
                        {
                            object nameValue = nameProperty.GetValue(attribute, null);

                            if (nameValue != null)
                            {
                                string name = nameValue.ToString();

                                if (!string.IsNullOrEmpty(name))
                                {
                                    // A failure to resolve the attribute's name is swallowed, and
                                    // the accessor-text route below is tried instead.
                                    try
                                    {
                                        columnMapping.Column = ResolveColumn(name, columnMapping.IsCaseSensitive, AllowFallback, false);
                                        columnMapping.ColumnName = columnMapping.Column.Name;
                                        columnMapping.DestinationName = columnMapping.Column.TypeName;
                                        columnMapping.StagingName = !string.IsNullOrEmpty(columnMapping.Mapping.DestinationAlias)
                                            ? columnMapping.Mapping.DestinationAlias
                                            : columnMapping.DestinationName;
                                        columnMapping.UdtName = columnMapping.Column.UdtName;
                                        // Skips the accessor-text resolution, because the
                                        // attribute name already produced a column.
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }

                    // With the same lambda object, the source accessor's text is used. Otherwise
                    // the text of the destination lambda's accessor is used, e.g. "Address.City"
                    // for a member path Address.City.
                    string sourceName = columnMapping.Mapping.SourceLambda == columnMapping.Mapping.DestinationLambda
                        ? columnMapping.Source.ToString()
                        : ExpressionHelper2.GetAccessor(columnMapping.Mapping.DestinationLambda).ToString();

                    // Uses the mapping's own IsCaseSensitive rather than the table setting, and
                    // throws on a miss, which the outer catch wraps.
                    columnMapping.Column = ResolveColumn(sourceName, columnMapping.IsCaseSensitive, AllowFallback, false);
                    columnMapping.ColumnName = columnMapping.Column.Name;
                    columnMapping.DestinationName = columnMapping.Column.TypeName;
                    // A non-empty DestinationAlias wins; otherwise the staging name is the
                    // column's TypeName, copied into DestinationName just above.
                    columnMapping.StagingName = !string.IsNullOrEmpty(columnMapping.Mapping.DestinationAlias)
                        ? columnMapping.Mapping.DestinationAlias
                        : columnMapping.DestinationName;
                    columnMapping.UdtName = columnMapping.Column.UdtName;
                }
            }
            catch (Exception e)
            {
                throw new Exception(
                    "An error occured while resolving mapping by expression. See the inner exception for details.", e);
            }
        }

        /// <summary>
        /// Resolves each auto-match mapping by its Mapping.DestinationName and fills in the column
        /// names. Optional mappings that find no column are removed afterwards.
        /// </summary>
        private void ResolveMappingByName()
        {
            try
            {
                // Collects optional mappings that got no column, so they can be removed after the
                // loop.
                List<ColumnMapping2> missingColumnMappings = new List<ColumnMapping2>();

                foreach (ColumnMapping2 columnMapping in Config.ColumnMappingsAutoMatch)
                {
                    // IsOptional is passed as returnNullIfMissing. Only a case-insensitive miss on
                    // an optional mapping comes back null; a case-sensitive miss throws even for
                    // an optional one.
                    columnMapping.Column = ResolveColumn(columnMapping.Mapping.DestinationName, columnMapping.IsCaseSensitive, AllowFallback, columnMapping.IsOptional);

                    // Null can only come from an optional mapping. Such a mapping keeps a null
                    // Column and skips the name assignments.
                    if (columnMapping.Column == null && columnMapping.IsOptional)
                    {
                        missingColumnMappings.Add(columnMapping);
                        continue;
                    }

                    columnMapping.ColumnName = columnMapping.Column.Name;
                    columnMapping.DestinationName = columnMapping.Column.TypeName;
                    columnMapping.StagingName = !string.IsNullOrEmpty(columnMapping.Mapping.DestinationAlias)
                        ? columnMapping.Mapping.DestinationAlias
                        : columnMapping.DestinationName;
                }

                if (missingColumnMappings.Count > 0)
                {
                    // The missing optional mappings go through RemoveFromTracker one by one, after
                    // the loop over ColumnMappingsAutoMatch has finished rather than during it.
                    missingColumnMappings.ForEach(RemoveFromTracker);
                }
            }
            catch (Exception e)
            {
                throw new Exception(
                    "An error occured while resolving mapping by name. See the inner exception for details", e);
            }
        }

        /// <summary>
        /// Binds each mapping in ColumnMappingsByOrdinal to a table column by position and fills in
        /// its names.
        /// </summary>
        private void ResolveMappingByOrdinal()
        {
            try
            {
                foreach (ColumnMapping2 columnMapping in Config.ColumnMappingsByOrdinal)
                {
                    // DestinationOrdinal is used directly as the index into Table.Columns, with no
                    // offset and no name check. An ordinal the indexer rejects is rethrown
                    // wrapped.
                    columnMapping.Column = Config.Table.Columns[columnMapping.Mapping.DestinationOrdinal];
                    columnMapping.ColumnName = columnMapping.Column.Name;
                    columnMapping.DestinationName = columnMapping.Column.TypeName;
                    columnMapping.StagingName = !string.IsNullOrEmpty(columnMapping.Mapping.DestinationAlias)
                        ? columnMapping.Mapping.DestinationAlias
                        : columnMapping.DestinationName;
                    columnMapping.UdtName = columnMapping.Column.UdtName;
                }
            }
            catch (Exception e)
            {
                // The error is wrapped as InvalidOperationException, like the Bind methods, rather
                // than as a plain Exception.
                throw new InvalidOperationException(
                    "An error occured while resolving mapping by ordinal. See the inner exception for details.", e);
            }
        }
        #endregion

    }
}

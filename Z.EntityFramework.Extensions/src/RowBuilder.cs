/*
 * Builds the column layout of a bulk source and its per-entity rows from Entity Framework mapping
 * metadata. AddAccessorColumns or AddAssociationColumns define the columns first. BuildRow then
 * fills one MappedRow per entity by reading each scalar accessor, taking association-table keys
 * from the object state manager's related ends, and writing into the column names those methods
 * created. External keys that hold a type default are written as DBNull, and the entity is
 * reported through cyclingEntities. Finished rows then pass through spatial and boolean conversion
 * when the wrapper lists such columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal class RowBuilder
{
    #region SourceDataTable

    /// <summary>
    /// Adds one column per scalar accessor, in mapping order, so column ordinals follow that order.
    /// Columns for association-table accessors get the "DRALAVEL_Association_" prefix plus the column
    /// name, and BuildRow writes to that same name.
    /// </summary>
    public static void AddAccessorColumns(BulkSourceWrapper sourceDataTableRef, SchemaEntityType schemaEntityType, bool includeProperties)
    {
        //IF NEED, ADD VIRTUAL COLUMN TO THE DATATABLE
        foreach (ScalarAccessorMapping scalarAccessorMap in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors)
        {
            if (!scalarAccessorMap.IsMappedDirectedToAssociationTable)
            {
                sourceDataTableRef.ColumnList.Add(new DataColumn2(scalarAccessorMap.AccessorPath, scalarAccessorMap.Type));
                continue;
            }

            sourceDataTableRef.ColumnList.Add(new DataColumn2("DRALAVEL_Association_" + scalarAccessorMap.ColumnName, scalarAccessorMap.Type));
        }
    }

    /// <summary>
    /// Columns from end 0 are added under their accessor paths. An end 1 accessor whose path is
    /// already taken gets that end's mapping name and a dot as a prefix, so two ends both keyed by
    /// Id yield Id and &lt;EndName&gt;.Id.
    /// </summary>
    public static void AddAssociationColumns(BulkSourceWrapper sourceDataTableRef, EntityContainerAssociationSet associationSet)
    {
        //IF NEED, ADD VIRTUAL COLUMN TO THE DATATABLE
        foreach (ScalarAccessorMapping scalarAccessorMap in associationSet.Ends[0].AssociationEndMapping.ScalarAccessors)
        {
            sourceDataTableRef.ColumnList.Add(new DataColumn2(scalarAccessorMap.AccessorPath, scalarAccessorMap.Type));
        }

        foreach (ScalarAccessorMapping scalarAccessorMap in associationSet.Ends[1].AssociationEndMapping.ScalarAccessors)
        {
            if (sourceDataTableRef.ColumnDictionary.ContainsKey(scalarAccessorMap.AccessorPath))
            {
                sourceDataTableRef.ColumnList.Add(new DataColumn2(associationSet.Ends[1].AssociationEndMapping.Name + "." + scalarAccessorMap.AccessorPath, scalarAccessorMap.Type));
                continue;
            }

            sourceDataTableRef.ColumnList.Add(new DataColumn2(scalarAccessorMap.AccessorPath, scalarAccessorMap.Type));
        }
    }

    /// <summary>
    /// Reads sourceList[index] and returns a new row. The wrapper's columns must already match the
    /// mapping's scalar accessors by name, since each value is written by column name.
    /// </summary>
    public static MappedRow BuildRow<T>(DbContext currentContext, List<T> sourceList, BulkSourceWrapper sourceDataTableRef, SchemaEntityType schemaEntityType, int index, List<object> cyclingEntities = null, bool ignoreRelationshipSetCorrectForeignKey = false)
    {
        // The entity itself is stored in the row only when the wrapper was given a dralavel_entity
        // column.
        bool includeEntityInformation 
            = sourceDataTableRef.ColumnDictionary.ContainsKey("dralavel_entity");

        var entity = sourceList[index];

        // INIT TO DBNULL.VALUE
        var sourceDataRowRef = sourceDataTableRef.CreateNewRow();

        if (includeEntityInformation)
        {
            sourceDataRowRef["dralavel_entity"] = entity;
        }

        // Local to this call, so it only stops one entity from being added to cyclingEntities more
        // than once when several of its keys hold defaults.
        var containsZombieObject = new HashSet<T>();

        foreach (ScalarAccessorMapping scalarAccessorMap in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors)
        {
            //HAS RELATIONSHIP ASSOCIATION
            try
            {
                if (scalarAccessorMap.IsMappedDirectedToAssociationTable)
                {
                    // For association-table keys the value is not on the entity, so it is read
                    // from the related end's EntityKey in the object state manager; this needs the
                    // entity to be tracked by the context.
                    var relatedEnd = DbContextDataExtensions.GetObjectContext(currentContext).ObjectStateManager.GetObjectStateEntry(entity).RelationshipManager.GetRelatedEnd(scalarAccessorMap.UnderlyingAssociationSetName, scalarAccessorMap.UnderlyingAssociationEndName);

                    // We need to use the reflection since the System.Data.Objects.DataClasses.RelatedEnd or System.Data.Entity.Core.Objects.DataClasses.IRelatedEnd class.
                    var entityKey = (System.Data.Entity.Core.EntityKey)relatedEnd.GetType().GetProperty("EntityKey").GetValue(relatedEnd, null);

                    object value = null;
                    // A related end with no key leaves value null, which is written as DBNull.
                    if (entityKey != null)
                    {
                        // Prefers the key member whose name equals the accessor path; otherwise
                        // the first key member is used, which fits single-column keys.
                        if (entityKey.EntityKeyValues.Any(item => item.Key == scalarAccessorMap.AccessorPath))
                        {
                            value = entityKey.EntityKeyValues.Single(item => item.Key == scalarAccessorMap.AccessorPath).Value;
                        }
                        else
                        {
                            value = entityKey.EntityKeyValues[0].Value;
                        }
                    }

                    Boolean hasDefaultValue = false;
                    // A key equal to its type default (0, 0L, Guid.Empty or an empty string) is
                    // treated as not yet assigned, so it is sent as DBNull and the entity is
                    // recorded as cycling.
                    if (value != null && scalarAccessorMap.IsExternalKey)
                    {
                        if (((scalarAccessorMap.Type == typeof(int)) && ((int)value == 0))
                            || ((scalarAccessorMap.Type == typeof(long)) && ((long)value == 0L))
                            || ((scalarAccessorMap.Type == typeof(Guid)) && ((Guid)value == Guid.Empty))
                            || ((scalarAccessorMap.Type == typeof(string)) && ((string)value == string.Empty)))
                        {
                            hasDefaultValue = true;
                        }
                    }

                    if (hasDefaultValue)
                    {
                        // Writes to a column named by the accessor path when one exists, otherwise
                        // to the prefixed association column that AddAccessorColumns creates.
                        if (sourceDataTableRef.ColumnList.Any(item => item.ColumnName == scalarAccessorMap.AccessorPath))
                        {
                            sourceDataRowRef[scalarAccessorMap.AccessorPath] = DBNull.Value;
                        }
                        else
                        {
                            sourceDataRowRef["DRALAVEL_Association_" + scalarAccessorMap.ColumnName] = DBNull.Value;
                        }

                        // cyclingEntities is optional; when it is null, default keys are only
                        // nulled out.
                        if (cyclingEntities != null && !containsZombieObject.Contains(entity))
                        {
                            cyclingEntities.Add(entity);
                            containsZombieObject.Add(entity);
                        }
                    }
                    else
                    {
                        // A non-default association key goes to the prefixed column, and a missing
                        // key goes there as DBNull.
                        sourceDataRowRef["DRALAVEL_Association_" + scalarAccessorMap.ColumnName] = value ?? DBNull.Value;
                    }
                }
                else
                {

                    object value = null;
                    try
                    {
                        // A value that cannot be read is allowed only for external keys or when
                        // relationship errors are ignored; otherwise it raises an error.
                        if (scalarAccessorMap.CanGetValue(entity))
                        {
                            value = scalarAccessorMap.GetValue(entity);
                        }
                        else
                        {
                            if (!(scalarAccessorMap.IsExternalKey || ignoreRelationshipSetCorrectForeignKey))
                            {
                                throw new Exception("Oops! A general error has occurred. Please report the issue including the stack trace to our support team: info@vendor.example");
                            }
                        }
                    }
                    catch (Exception)
                    {
                         //Oops! Something was not gotten by the GetValue. We should at least continue the job can get everything we need by the database.
                        if (!(scalarAccessorMap.IsExternalKey))
                        {
                            // Rethrows only for non-external keys. A failed read of an external
                            // key leaves value null, so the cell becomes DBNull.
                            throw;
                        }
                    }

                    Boolean hasDefaultValue = false;
                    // Same default check as the association branch, but here the cell is always
                    // the accessor path column.
                    if (value != null && scalarAccessorMap.IsExternalKey)
                    {
                        if (((scalarAccessorMap.Type == typeof(int)) && ((int)value == 0))
                            || ((scalarAccessorMap.Type == typeof(long)) && ((long)value == 0L))
                            || ((scalarAccessorMap.Type == typeof(Guid)) && ((Guid)value == Guid.Empty))
                            || ((scalarAccessorMap.Type == typeof(string)) && ((string)value == string.Empty)))
                        {
                            hasDefaultValue = true;

                            sourceDataRowRef[scalarAccessorMap.AccessorPath] = DBNull.Value;

                            if (cyclingEntities != null && !containsZombieObject.Contains(entity))
                            {
                                cyclingEntities.Add(entity);
                                containsZombieObject.Add(entity);
                            }

                        }
                    }

                    if (!hasDefaultValue)
                    {
                        sourceDataRowRef[scalarAccessorMap.AccessorPath] = value ?? DBNull.Value;
                    }
                }
            }
            catch (Exception)
            {
                //Oops! Something was not gotten by the GetValue. We should at least continue the job can get everything we need by the database.
                if (!ignoreRelationshipSetCorrectForeignKey)
                {
                    // With ignoreRelationshipSetCorrectForeignKey set, any failure for one
                    // accessor is skipped, its cell keeps the value CreateNewRow gave it, and the
                    // loop moves on to the next accessor.
                    throw;
                }
            }
        }

        // Conversions run after all cells are filled, and only when the wrapper lists such
        // columns.
        if (sourceDataTableRef.SpatialColumns.Count > 0)
        {
            RowBuilder.ConvertSpatialValues(sourceDataTableRef, sourceDataRowRef);
        }

        if (sourceDataTableRef.BooleanPropertyNameList.Count > 0)
        {
            RowBuilder.ConvertBooleanValues(sourceDataTableRef, sourceDataRowRef);
        }

        return sourceDataRowRef;
    }

    public static void ConvertSpatialValues(BulkSourceWrapper sourceDataTableRef, MappedRow sourceDataRowRef)
    {
        // The converters from EntityFrameworkManager are needed below, so their availability is
        // checked before any cell is touched.
        if (!EntityFrameworkManager.SqlTypesReady)
        {
            throw new Exception("SqlTypeAssembly could not be resolved. Please report us error to help us to fix this issue (sales@vendor.example).");
        }

        foreach (var propertyName in sourceDataTableRef.SpatialColumns)
        {
            var currentValue = sourceDataRowRef[propertyName];
            if (currentValue != DBNull.Value)
            {


                // The column's DataType name picks the converter: DbGeometry goes to the geometry
                // converter, and any other spatial type is cast to DbGeography.
                if (propertyName.DataType.Name == "DbGeometry")
                {
                    var dbGeography = (System.Data.Entity.Spatial.DbGeometry)currentValue;
                    object sqlGeography = EntityFrameworkManager.GeometryToSqlTypesConverter(dbGeography);
                    sourceDataRowRef[propertyName] = sqlGeography;
                }
                else
                {

                    var geography = (System.Data.Entity.Spatial.DbGeography)currentValue;
                    object sqlGeography = EntityFrameworkManager.GeographyToSqlTypesConverter(geography); 
                    sourceDataRowRef[propertyName] = sqlGeography;
                }
            }
        }
    }

    /// <summary>
    /// Normalizes boolean cells from their text form. Integer text maps through Convert.ToBoolean,
    /// so 0 gives false and 5 gives true. The text null gives DBNull. Anything else must parse as
    /// boolean text, such as True from a bool's ToString.
    /// </summary>
    public static void ConvertBooleanValues(BulkSourceWrapper sourceDataTableRef, MappedRow sourceDataRowRef)
    {
        foreach (var propertyName in sourceDataTableRef.BooleanPropertyNameList)
        {
            var currentValue = sourceDataRowRef[propertyName];
            if (currentValue != DBNull.Value)
            {
                string value = sourceDataRowRef[propertyName].ToString();
                string valueLower = value;
                if (int.TryParse(valueLower, out int valueInt))
                {
                    sourceDataRowRef[propertyName] = Convert.ToBoolean(valueInt);
                    continue;
                }

                if (valueLower == "null")
                {
                    sourceDataRowRef[propertyName] = DBNull.Value;
                    continue;
                }

                // Convert.ToBoolean(string) accepts True or False in any letter case and throws
                // FormatException for other text.
                sourceDataRowRef[propertyName] = Convert.ToBoolean(valueLower);
            }
        }
    }
    #endregion
}

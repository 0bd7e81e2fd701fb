/*
 * Writes entities to SQL Server one row at a time through the stored procedures that the cached
 * Entity Framework model maps for an entity type's delete, insert or update. Each method converts
 * the entity list to a DataTable and resolves the mapped function through the conceptual and store
 * models. It opens the operation's connection if it is closed, then issues one stored-procedure
 * command per row, with parameters taken from the mapped scalar properties. Insert also reads back
 * a result set to copy integer key values onto the entities.
 */
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.BulkOperations;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;

#pragma warning disable 1591

// ReSharper disable once CheckNamespace
internal static class FunctionBulkOperations
{
    #region ObjectSqlDelete

    /// <summary>
    /// Calls the mapped delete procedure once per row to delete each entity. The type argument must
    /// be non-null, because its Name selects the conceptual entity type whose delete mapping is
    /// used.
    /// </summary>
    internal static void DeleteWithStoredProcedures<T>(this BulkOperation<T> item, DbContext context, List<T> entities, Type type = null)
        where T : class
    {
        // Any connection other than a SqlConnection is rejected before any work is done, because
        // the commands are built with SqlClient.
        var connection = item.Connection as SqlConnection;
        if (connection == null)
        {
            throw new Exception("Function are only supported for SQL Server at this moment.");
        }

        var sqlConnection = (SqlConnection)item.Connection;

        var dt = DbContextDataExtensions.ToDataTable<T>(context, entities, type, false, false);

        var doClose = false;
        var model = DbContextDataExtensions.GetCachedModel(context);
        var mappingItem = model.ConceptualModel.EntityTypes.Find(entityType => entityType.Name == type.Name).FunctionMapping.DeleteFunction;
        // Keeps the second dot-separated segment of the mapped name, so "Model.Customer_Delete"
        // gives "Customer_Delete". That segment is then matched against the store function names.
        var functionName = mappingItem.FunctionName.Split('.')[1];
        var function = model.StoreModel.Functions.Find(func => func.Name == functionName);
        // Only a closed connection is opened here. doClose records that, so the method closes just
        // what it opened and leaves a caller's open connection as it was.
        if (item.Connection.State == ConnectionState.Closed)
        {
            doClose = true;
            DbContextExtensions.OpenConnection(item.Connection, context);
        }

        for (var i = 0; i < dt.Rows.Count; i++)
        {
            var row = dt.Rows[i];
            using (var sqlCommand = sqlConnection.CreateCommand())
            {
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlCommand.CommandText = function.StoreFunctionName;
                foreach (var scalarProperty in mappingItem.ScalarProperties)
                {
                    // Each parameter value is read from the DataTable column named after the
                    // mapped property, so the table's columns must use the property names.
                    sqlCommand.Parameters.AddWithValue(scalarProperty.ParameterName, row[scalarProperty.Name]);
                }

                sqlCommand.ExecuteNonQuery();
            }
        }

        if (doClose)
        {
            DbContextExtensions.CloseConnection(item.Connection, context);
        }
    }

    #endregion


    #region ObjectSqlInsert

    /// <summary>
    /// Calls the mapped insert procedure once per row to insert each entity. When the procedure
    /// returns rows, it copies key values back onto the matching entity.
    /// </summary>
    internal static void InsertWithStoredProcedures<T>(this BulkOperation<T> item, DbContext context, List<T> entities, Type type = null)
        where T : class
    {
        var connection = item.Connection as SqlConnection;
        if (connection == null)
        {
            throw new Exception("Function are only supported for SQL Server at this moment.");
        }

        var sqlConnection = (SqlConnection)item.Connection;

        var dt = DbContextDataExtensions.ToDataTable<T>(context, entities, type, false, false);

        var doClose = false;
        var model = DbContextDataExtensions.GetCachedModel(context);
        var conceptualEntityType = model.ConceptualModel.EntityTypes.Find(entityType => entityType.Name == type.Name);
        var mappingItem = conceptualEntityType.FunctionMapping.InsertFunction;
        var functionName = mappingItem.FunctionName.Split('.')[1];
        var function = model.StoreModel.Functions.Find(func => func.Name == functionName);
        if (item.Connection.State == ConnectionState.Closed)
        {
            doClose = true;
            DbContextExtensions.OpenConnection(item.Connection, context);
        }

        for (var i = 0; i < dt.Rows.Count; i++)
        {
            var row = dt.Rows[i];
            // Row i of the DataTable is paired with entities[i], which relies on the conversion
            // keeping the list's order and count.
            var entity = entities[i];

            using (var sqlCommand = sqlConnection.CreateCommand())
            {
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlCommand.CommandText = function.StoreFunctionName;
                foreach (var scalarProperty in mappingItem.ScalarProperties)
                {
                    sqlCommand.Parameters.AddWithValue(scalarProperty.ParameterName, row[scalarProperty.Name]);
                }

                // The command runs as a DataSet rather than as a non-query, so any rows the
                // procedure selects can be read back.
                var insertResult = SqlCommandExtensions.ExecuteDataSet(sqlCommand);
                // Only the first row of the first returned table is used. An empty result leaves
                // the entity unchanged.
                if (insertResult.Tables.Count > 0 && insertResult.Tables[0].Rows.Count > 0)
                {
                    var table = insertResult.Tables[0];
                    var entityRow = insertResult.Tables[0].Rows[0];

                    foreach (var property in conceptualEntityType.Properties.Where(x => x.IsPrimaryKey))
                    {
                        if (table.Columns.Contains(property.Name))
                        {
                            var entityProperty = entity.GetType().GetProperty(property.Name);
                            // Only int key properties are assigned, via reflection on the entity's
                            // runtime type. Keys of other types, and keys whose column is missing
                            // from the result, keep their current values.
                            if (entityProperty.PropertyType == typeof(int))
                            {
                                entityProperty.SetValue(entity, Convert.ToInt32(entityRow[property.Name]), null);
                            }
                        }
                    }
                }

            }
        }

        if (doClose)
        {
            DbContextExtensions.CloseConnection(item.Connection, context);
        }
    }

    #endregion

    #region ObjectSqlUpdate

    /// <summary>
    /// Calls the mapped update procedure once per row to update each entity. Connection handling
    /// and parameter binding are the same as in the delete path.
    /// </summary>
    internal static void UpdateWithStoredProcedures<T>(this BulkOperation<T> item, DbContext context, List<T> entities, Type type = null)
            where T : class
    {
        var connection = item.Connection as SqlConnection;
        if (connection == null)
        {
            throw new Exception("Function are only supported for SQL Server at this moment.");
        }

        var sqlConnection = (SqlConnection)item.Connection;

        var dt = DbContextDataExtensions.ToDataTable<T>(context, entities, type, false, false);

        var doClose = false;
        var model = DbContextDataExtensions.GetCachedModel(context);
        var mappingItem = model.ConceptualModel.EntityTypes.Find(entityType => entityType.Name == type.Name).FunctionMapping.UpdateFunction;
        var functionName = mappingItem.FunctionName.Split('.')[1];
        var function = model.StoreModel.Functions.Find(func => func.Name == functionName);
        if (item.Connection.State == ConnectionState.Closed)
        {
            doClose = true;
            DbContextExtensions.OpenConnection(item.Connection, context);
        }

        for (var i = 0; i < dt.Rows.Count; i++)
        {
            var row = dt.Rows[i];
            using (var sqlCommand = sqlConnection.CreateCommand())
            {
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlCommand.CommandText = function.StoreFunctionName;
                foreach (var scalarProperty in mappingItem.ScalarProperties)
                {
                    sqlCommand.Parameters.AddWithValue(scalarProperty.ParameterName, row[scalarProperty.Name]);
                }

                // The rows-affected count is ignored, so a row that the procedure did not change
                // raises no error here.
                sqlCommand.ExecuteNonQuery();
            }
        }

        // The connection is closed only when this method opened it, matching the check before the
        // loop.
        if (doClose)
        {
            DbContextExtensions.CloseConnection(item.Connection, context);
        }
    }

    #endregion
}

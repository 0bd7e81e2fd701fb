/*
 * Reads PostgreSQL table schemas for a bulk operation and caches them. LoadMissingTable maps each
 * requested name through GetDropTableSql, can skip names already in
 * InformationSchemaManager.TableCache, and opens a NamedConnectionOpener for ReadTableSchemas. It
 * then fills each table's name lookups and stores the table in the cache. ReadTableSchemas batches
 * one zero-row SELECT per table and turns each result's schema rows into ColumnInfo entries with a
 * numeric code in DefaultValue. Follow-up catalog queries mark serial primary keys and refine date
 * and time codes; planning goes through GuidTableExecutor and execution through CommandRunner.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Z.BulkOperations;
using Z.BulkOperations.Internal;
using Z.BulkOperations.Internal.InformationSchema;

internal class PostgresSchemaReader : BulkTableProvider
{
	/// <summary>
	/// The same runner instance is returned as Dialect and used by ExecuteActions.
	/// </summary>
	private readonly CommandRunner commandRunner = new CommandRunner();
	private readonly GuidTableExecutor guidTableExecutor = new GuidTableExecutor();

	#region Override methods

	internal override Table GetTableSchema()
	{
		// With onlyMissing false, a cached schema for the destination is re-read and replaced.
		return LoadMissingTable(false, new string[] { Operation.Config.DestinationTableName });
	}

	internal override BulkOperationExecutor Dialect
	{
		get { return commandRunner; }
	}

	internal override List<BulkOperationContext> CreateActions()
	{
		return guidTableExecutor.Execute(Operation);
	}

	internal override void ExecuteActions(List<BulkOperationContext> contexts)
	{
		commandRunner.Execute(contexts);
	}

	#endregion

	internal Table LoadMissingTable(bool onlyMissing, params string[] tableNamesWithQuote)
	{
		var tableNamesWithQuoteFiltered = tableNamesWithQuote.Select(e => GetDropTableSql(e)).ToArray();

		if (onlyMissing)
		{
			// Names whose cache key is already present are dropped; with two names of which one is
			// cached, only the other is read.
			tableNamesWithQuoteFiltered = tableNamesWithQuoteFiltered.Where(e => !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(e))).ToArray();
		}

		// Null comes back when no names were given or all were already cached.
		if (tableNamesWithQuoteFiltered.Length == 0)
		{
			return null;
		}

		Dictionary<string, Table> tableNamesWithQuoteWithSchemaFiltered;

		using (var connection = new NamedConnectionOpener(Operation))
		{
			var result = ReadTableSchemas(connection, tableNamesWithQuoteFiltered);

			// ToDictionary throws if two requested names produce the same Name.
			tableNamesWithQuoteWithSchemaFiltered = result.ToDictionary(e => e.Name);
		}

		foreach (var item in tableNamesWithQuoteWithSchemaFiltered)
		{
			var tempTable = item.Value;

			foreach (var column in tempTable.Columns)
			{
				tempTable.ColumnsByName.Add(column.Name, column);

				// A name already in ColumnsByNameIgnoreCase goes into ColumnNameSet, and the
				// earlier column stays in that lookup.
				if (tempTable.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
				{
					tempTable.ColumnNameSet.Add(column.Name);
				}
				else
				{
					tempTable.ColumnsByNameIgnoreCase.Add(column.Name, column);
				}
			}

			var tableName = BuildCacheKey(tempTable.Name);

			// Any cached entry under the key is replaced by the freshly read table.
			InformationSchemaManager.TableCache.AddOrUpdate(tableName, tempTable, (k, v) => tempTable);
		}

		// With a single requested name, as from GetTableSchema, this is that table.
		var firstTable = tableNamesWithQuoteWithSchemaFiltered.First();

		return firstTable.Value;
	}

	internal List<Table> ReadTableSchemas(NamedConnectionOpener connection, params string[] tableNamesWithQuote)
	{
		var tables = new List<Table>();

		// LIMIT 0 returns no rows but still describes the columns, so each table yields one result
		// set; for a name N the statement is SELECT * FROM N LIMIT 0;
		var queryTemplate = "SELECT * FROM {0} LIMIT 0;" + Environment.NewLine;
		var schemaText = tableNamesWithQuote.Select(name => queryTemplate.Replace("{0}", name)).ToArray();

		var text = "" + string.Join(Environment.NewLine, schemaText);

		using (var command = connection.Connection.CreateCommand())
		{
			command.Transaction = Operation.Transaction;
			command.CommandText = text;
			var columnsToAdd = new List<Tuple<Table, string, string, string>>();
			var schemaName = "";
			var tableName = "";
			var checkDataTypes = true;

			// KeyInfo makes the provider include the key and base table details that the IsKey,
			// BaseSchemaName and BaseTableName reads below rely on.
			using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.KeyInfo, Operation, 0))
			{
				do
				{
					var schemaTable = CoreExtensions.GetSchemaTable_Core(reader);

					// Result sets come back in statement order, so the number of tables built so
					// far indexes the current table's name.
					var table = new Table()
					{
						Name = tableNamesWithQuote[tables.Count]
					};
					tables.Add(table);

					foreach (DataRow row in schemaTable.Rows)
					{
						// The fields are filled as written: TypeName from the quoted column name,
						// Precision from the ordinal, Scale from the size, IsIdentity from IsKey
						// and IsNullable from IsAutoIncrement.
						var column = new ColumnInfo()
						{
							TypeName = "\"" + row["ColumnName"] + "\"",
							Name = row["ColumnName"].ToString(),
							Precision = Convert.ToInt32(row["ColumnOrdinal"]),
							Scale = Convert.ToInt32(row["ColumnSize"]),
							IsIdentity = Convert.ToBoolean(row["IsKey"]),
							IsNullable = Convert.ToBoolean(row["IsAutoIncrement"])
						};

						// These are overwritten on every row, so each queued tuple carries the
						// base names reported for its own row.
						schemaName = row["BaseSchemaName"].ToString();
						tableName = row["BaseTableName"].ToString();

						var dataType = row["DataType"].ToString().ToLower_InvariantCulture_Core();

						// The lowered .NET type name picks the code stored in DefaultValue; any
						// type not listed throws, naming the type.
						switch (dataType)
						{
							case "system.guid": column.DefaultValue = 2950; break;
							case "system.char": column.DefaultValue = 1042; break;
							case "system.datetime":
							{
								// Clearing checkDataTypes here switches off the later catalog pass
								// for every table in this call.
								if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlDate")
								{
									checkDataTypes = false; column.DefaultValue = 1082; break;
								}
								// Otherwise the column is queued so the catalog pass can change
								// its code when the stored type is date or interval.
								columnsToAdd.Add(Tuple.Create(table, schemaName, tableName, column.Name));
								column.DefaultValue = 1114;
								break;
							}
							case "system.timespan":
							{
								if (row["ProviderSpecificDataType"].ToString() == "NpgsqlTypes.NpgsqlTimeSpan")
								{
									checkDataTypes = false; column.DefaultValue = 1186; break;
								}
								columnsToAdd.Add(Tuple.Create(table, schemaName, tableName, column.Name));
								column.DefaultValue = 1083;
								break;
							}
							case "system.decimal": column.DefaultValue = 1700; break;
							case "system.double": column.DefaultValue = 701; break;
							case "system.int16": column.DefaultValue = 21; break;
							case "system.int32": column.DefaultValue = 23; break;
							case "system.int64": column.DefaultValue = 20; break;
							case "system.byte[]": column.DefaultValue = 17; break;
							case "system.single": column.DefaultValue = 700; break;
							case "system.string":
							case "character varying": column.DefaultValue = 25; break;
							case "system.boolean": column.DefaultValue = 16; break;
							default:
								throw new Exception("Oops! Unsupported types : " + dataType);
						}

						// A later column with IsNullable set replaces an earlier one as Identity.
						if (column.IsNullable)
						{
							table.Identity = column;
						}

						if (column.IsIdentity)
						{
							table.PrimaryKeyColumns.Add(column);
						}

						table.Columns.Add(column);
					}
				} while (reader.NextResult());
			}

			foreach (var table in tables)
			{
				// Finds a single-column int2, int4 or int8 primary key whose default is nextval of
				// the sequence from pg_get_serial_sequence; the doubled braces yield the literal
				// {int,int8,int2}.
				var identityQuery = $@"
SELECT a.attrelid::regclass::text, a.attname
     , CASE a.atttypid
         WHEN 'int'::regtype  THEN 'serial'
         WHEN 'int8'::regtype THEN 'serial'
         WHEN 'int2'::regtype THEN 'serial'
       END AS serial_type
FROM   pg_attribute  a
JOIN   pg_constraint c ON c.conrelid  = a.attrelid
                      AND c.conkey[1] = a.attnum 
JOIN   pg_attrdef   ad ON ad.adrelid  = a.attrelid
                      AND ad.adnum    = a.attnum
WHERE  a.attrelid = '[TableNameWithQuote]'::regclass                   -- table name, optionally schema-qualified
AND    a.attnum > 0
AND    NOT a.attisdropped
AND    a.atttypid = ANY('{{int,int8,int2}}'::regtype[]) -- integer type
AND    c.contype = 'p'                                -- PK
AND    array_length(c.conkey, 1) = 1                  -- single column
AND    ad.adsrc = 'nextval('''
               || (pg_get_serial_sequence (a.attrelid::regclass::text, a.attname))::regclass
               || '''::regclass)'                     -- col default = nextval from owned seq
;";
				// Quotes are doubled because the name sits inside a string literal cast to
				// regclass.
				command.CommandText = identityQuery.Replace("[TableNameWithQuote]", table.Name.Replace("'", "''"));

				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var columnName = reader.GetString(reader.GetOrdinal("attname"));
						var serialType = reader.GetString(reader.GetOrdinal("serial_type"));

						// The first serial match becomes Identity with IsNullable set, and reading
						// stops; Single throws if the name was not read earlier.
						if (serialType == "serial")
						{
							var column = table.Columns.Single(c => c.Name == columnName);
							column.IsNullable = true;
							table.Identity = column;
							break;
						}
					}
				}
			}

			// This pass runs only when no column was matched by its provider-specific type and at
			// least one datetime or timespan column was queued.
			if (checkDataTypes && columnsToAdd.Count > 0)
			{
				// Each table's columns are resolved against the schema and table name read for
				// that table.
				foreach (var group in columnsToAdd.GroupBy(e => e.Item1))
				{
					var table = group.Key;

					// The schema and table names come from the group's first queued column, with
					// quotes doubled for the literals.
					var escapedSchemaName = group.First().Item2.Replace("'", "''");
					var escapedTableName = group.First().Item3.Replace("'", "''");

					var query = $@"
SELECT column_name, data_type FROM Information_Schema.Columns 
WHERE table_schema = '{escapedSchemaName}'
AND  table_name = '{escapedTableName}'
ORDER BY data_type
";

					command.CommandText = query;

					var dataTypes = new Dictionary<string, string>();
					using (var reader = ExecuteReaderWithRetry(command, CommandBehavior.Default, Operation, 0))
					{
						while (reader.Read())
						{
							// Add throws if a column name appears twice for this schema and table.
							dataTypes.Add(reader.GetString(0), reader.GetString(1));
						}
					}

					foreach (var colToAdd in group.Select(e => e.Item4))
					{
						// Only date and interval change the code; the indexer throws if the column
						// is absent from the catalog result.
						var dataType = dataTypes[colToAdd];
						if (dataType == "date")
						{
							table.Columns.Find(e => e.Name == colToAdd).DefaultValue = 1082;
						}
						else if (dataType == "interval")
						{
							table.Columns.Find(e => e.Name == colToAdd).DefaultValue = 1186;
						}
					}
				}
			}
		}

		return tables;
	}
}

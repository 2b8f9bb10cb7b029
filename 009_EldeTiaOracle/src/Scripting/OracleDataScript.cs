/*
 * Turns a data template component into an Oracle PL/SQL data script, and answers queries about
 * that component's data against a live Oracle connection: which referenced components its lookup
 * values point to, checksums per component or per document, and rows that may hold lost lookup
 * values. The entry points that query the database wrap their reads between the component's set-up
 * and tear-down statements, and build-time statements can run on a row data source instead of the
 * connection. Checksum work turns each table into SQL statements, groups them into batches, runs
 * each batch as one command and folds per-table partial results into one checksum.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database;
using EldeTia.Oracle.Scripting.Helpers;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;

namespace EldeTia.Oracle.Scripting
{
    public class OracleDataScript : OracleBaseDataScript, IScript
    {
	/// <summary>
	/// One static logger is shared by every instance; the unsupported-type errors below are logged
	/// through it as they are created.
	/// </summary>
	private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

		public OracleDataScript(DataTemplate component,
				IDatabaseModelService databaseModelService) : base(component, databaseModelService)
		{
		}

		/// <summary>
		/// Acts only on an OracleConnection, so other connection types and null leave the cached
		/// DataSource and Database unchanged. If both already match the connection, it only logs
		/// and returns; otherwise it copies both values from the connection.
		/// </summary>
		protected override void InitializeDataSource(IDbConnection conn)
		{
		    if (conn is OracleConnection connection)
		    {
		        if (connection.DataSource == DataSource && connection.Database == Database)
		        {
		            Log.LogDebug("OracleDataScript already initialized for {DataSource} : {Database}", DataSource, Database);    
		            return;
		        }
                Database = connection.Database;
                DataSource = connection.DataSource;
                Log.LogDebug("OracleDataScript initializing {DataSource} : {Database}", DataSource, Database);
	        }
		}

		/// <summary>
		/// Output order: header, optional private temporary tables, outer BEGIN, DECLARE block,
		/// inner BEGIN, start message, changeset banner, set-ups, key checks, per-table data,
		/// deletes, tear-downs, clean-ups, END;, then dropping of the temporary tables and the
		/// script end. Each step writes through the same writer, so changing the order changes the
		/// script itself.
		/// </summary>
		public override void GenerateScript(ISqlWriter writer, ISqlComponent component,
			IDbConnection conn, bool deleteMode, bool excludeData, bool isRollbackScript, CancellationToken cancellationToken)
		{
			// A live Oracle connection is only required when there is no row data source.
			if(RowDataSource == null && conn is not OracleConnection)
				throw Log.ErrorAndCreateException<ApplicationException>("Unsupported connection type {0}", conn?.GetType().FullName ?? "null");

			// When a row data source is set, conn may be null, and the open-state check is then
			// skipped.
			if(conn != null && conn.State != ConnectionState.Open)
				throw Log.ErrorAndCreateException<ApplicationException>("Database connection is not open {0}", conn.GetType().FullName);

			Initialize(conn);
			// When a changeset exists, deleteMode and excludeData go to RequireChangesetSupport
			// before anything is written.
			var cs = Changeset;
			if (cs != null)
				RequireChangesetSupport(cs, deleteMode, excludeData);
			var metaData = new ScriptMetadata
			{
				Category = component.Category,
				Name = component.Name,
				Variables = component.Variables,
				Template = Component.FileName ?? string.Empty,
			};
			// A null connection gives an empty connection string, and then the data source passed
			// to BeginScript falls back to an empty string.
			var connectionString = new OracleConnectionStringBuilder(conn?.ConnectionString ?? string.Empty);

			if (Component.IncludeHash)
			{
			    // With IncludeHash set, the writer gets a SHA-256 algorithm and the token to hash
			    // under; EndScript gets the same flag at the end.
			    writer.SetHashAlgorithm(System.Security.Cryptography.SHA256.Create(), "${ELDETIA_HASHCODE}");
			}
			var dataSource = connectionString.DataSource ?? "";
			OracleGeneralScript.BeginScript(writer, Component, dataSource, metaData, isRollbackScript, RowDataSource?.LicensedTo);
			
			// A non-blank temporary-table prefix makes one temporary table per component table,
			// written before the BEGIN block; DropPrivateTemporaryTablesScript after END; handles
			// their removal.
			if (!string.IsNullOrWhiteSpace(Component.PttTablePrefix))
			{
				foreach (var table in Component.Tables)
				{
					var tableDefinition = TableFor(table.Id);
					OracleGeneralScript.WriteTempTable(writer, this.Component, tableDefinition);
				}
				writer.WriteLine();
			}
			writer.WriteLine("BEGIN");
			writer.Indentation(true);
			writer.WriteLine("DECLARE");
			writer.Indentation(true);
			// Every table's variables must be declared here, inside DECLARE, before the inner
			// BEGIN that uses them.
			foreach (var table in Component.Tables)
			{
				var tableDefinition = TableFor(table.Id);
				OracleGeneralScript.WriteVariableDeclarations(writer, tableDefinition);
			}
			writer.Indentation(false);
			writer.WriteLine("BEGIN");
			writer.Indentation(true);
            OracleGeneralScript.WriteStartedScriptMessage(writer, component.Category, component.FileName.Replace("'", ""));
			writer.WriteLine();

            var stagingChangeset = Changeset;
            if (stagingChangeset != null)
                OracleChangesetScript.WriteBanner(writer, Component, component, stagingChangeset,
                    TableDictionary);

			ProcessSetups(writer, Component.SetUps, conn);
			var xmlResults = new Dictionary<int, DataTable>();

            // Alternative key checks run only without a changeset and when data is included. The
            // results they put in xmlResults keyed by table id are then handed to ProcessTable.
            if(Changeset == null && !excludeData)
            {
                foreach (var table in Component.Tables)
                {
                    WriteAlternativeKeyCheck(table.Id, writer, component, conn, xmlResults);
                }
            }

			// Both stacks receive tables in processing order and pop them in reverse. For tables
			// A, B, C, data is written A, B, C, while deletes and clean-ups come C, B, A.
			var cleanupTableQueue = new Stack<Table>();
			var teardownTableQueue = new Stack<Table>();
			foreach (var table in Component.Tables)
			{
				cleanupTableQueue.Push(table);
				teardownTableQueue.Push(table);
				ProcessTable(table.Id, writer, conn, component, deleteMode, excludeData, isRollbackScript, xmlResults);
			}

            while(cleanupTableQueue.Count > 0) {
                    var removeTable = cleanupTableQueue.Pop();
			        ProcessDelete(removeTable.Id, writer, deleteMode);
			}

            // Tear-downs sit between the deletes and the per-table clean-ups.
            ProcessTearDowns(writer, Component.TearDowns, conn);

            while (teardownTableQueue.Count > 0)
            {
                var teardownTable = teardownTableQueue.Pop();
                ProcessCleanUp(teardownTable.Id, writer);
            }

            writer.Indentation(false);
			writer.WriteLine("END;");
			OracleGeneralScript.DropPrivateTemporaryTablesScript(writer, Component, TableDictionary);
			OracleGeneralScript.EndScript(writer, Component.IncludeHash);
        }

		/// <summary>
		/// Requires an OracleConnection. It does not call Initialize, so only table ids already in
		/// TableDictionary are visited. For each row of a table's lookup data query, it puts the
		/// row's lookup values into the text of the matching references and passes the resulting
		/// text to the collector. It then does the same for lookups found inside XML columns, and
		/// finally returns what the collector found.
		/// </summary>
		public List<SqlComponent> GetReferences(ISqlComponent component, IDbConnection conn)
		{
		    if (conn is not OracleConnection)
		        throw Log.ErrorAndCreateException<ApplicationException>("Unsupported connection type {0}", conn?.GetType().FullName ?? "null");

            // The collector receives a callback that runs any SQL it needs on this connection and
            // returns the rows as a DataTable.
            var referenceCollector = new ReferenceCollector(Component.References, sql =>
			{
				var refResults = new DataTable();
				using (var command = OracleReads.Command(sql, (OracleConnection)conn))
				using (var dataAdapter = new OracleDataAdapter(command))
				{
					OracleReads.Read(command, () => dataAdapter.Fill(refResults));
					return refResults;
				}
			});

			ProcessSetups(Component.SetUps, conn);
			foreach (var table in Component.Tables)
			{
				if (TableDictionary.ContainsKey(table.Id))
				{
					var tableDefinition = TableDictionary[table.Id];
					// A null query means the table has nothing to look up, so it is skipped.
					string lookupDataQuery = OracleQueryHelper.GetLookupDataQuery(tableDefinition, component);
					if (lookupDataQuery != null)
					{
						// A failure anywhere in one table is logged and the loop moves on to the
						// next table.
						try
						{
							var results = new DataTable();
							using (var command = OracleReads.Command(lookupDataQuery, (OracleConnection)conn))
							using (var dataAdapter = new OracleDataAdapter(command))
							{
								OracleReads.Read(command, () => dataAdapter.Fill(results));
							}

							foreach (DataRow dataRow in results.Rows)
							{
								foreach (var column in table.Columns.Where(c => c.Lookups != null && c.Lookups.Count > 0))
								{
									// This try covers one column in one row, so a bad lookup is
									// logged and the other columns of the same row are still
									// resolved.
									try
									{
										foreach (var lookup in column.Lookups
											.Where(r => !string.IsNullOrWhiteSpace(r.ReferenceId)))
										{
											// The result column is named alias_column; for alias
											// T1 and column CODE it reads T1_CODE. DBNull values
											// add no reference.
											if (!dataRow.IsNull($"{lookup.TableAlias}_{lookup.Column}"))
											{
												var value = dataRow[$"{lookup.TableAlias}_{lookup.Column}"];
												var reference = referenceCollector.FindReference(lookup.ReferenceId);
												if (reference != null && reference.Text != null && reference.Text.Length > 0)
												{
													// Only the first text of a reference is used,
													// trimmed, and a null first text is skipped.
													var text = reference.Text[0];
													if (text != null)
													{
														text = text.Trim();
														var lookupColumn = new DatabaseColumn {DataType = lookup.Type,
															Precision = lookup.Precision, Scale = lookup.Scale,
															Length = lookup.Length, Name = lookup.Column};

										        // A lookup with no type is escaped as VARCHAR2.
										        if (string.IsNullOrWhiteSpace(lookup.Type))
											        lookupColumn.DataType = "VARCHAR2";

												        // Each occurrence of the reference variable is
												        // replaced with the escaped value, and the resulting
												        // text is collected.
												        text = text.Replace(reference.Variable,OracleGeneralScript.ToEscapedString(value, new ColumnDefinition(null, lookupColumn)));

														referenceCollector.Collect(text);
													}
												}
											}
										}
									}
									catch (Exception ex)
									{
										Log.LogError(ex, "Failed to resolve lookup on column {Name}", column.Name);
									}
								}

								// Resolve missing dependency Lookups inside Xml columns
								var xmlResults = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();
								// For each named column with XML paths, ProcessXmlColumn fills a
								// per-column dictionary of substitution results from this row.
								// Columns with no definition in the table are logged and skipped.
								foreach (var column in table.Columns.Where(c => c.XmlColumn != null))
								{
									string columnName = column.Name;
									if (columnName != null)
									{
										var xmlColumn = column.XmlColumn;
										if (xmlColumn != null && xmlColumn.Xpaths.Any())
										{
											if (!xmlResults.TryGetValue(columnName, out var innerResult))
											{
												innerResult = new Dictionary<string, XmlSubstitutionResult>();
												xmlResults.Add(columnName, innerResult);
											}

											var columnDefinition = tableDefinition.GetColumnDefinition(columnName);
											if (columnDefinition == null)
											{
												Log.LogWarning("Skipping Xml Column {Name} as could not determine column definition.", column.Name);
											}
											else if (columnDefinition != null)
												ProcessXmlColumn(conn, tableDefinition.Schema, columnDefinition, innerResult, dataRow);
										}
									}
								}

								// Each lookup reference key in the XML results is mapped back to
								// its lookup and reference. Only the first key's value is put into
								// the reference text, escaped the same way as plain columns, and
								// null values are skipped.
								foreach (var column in xmlResults.Values)
								{
									foreach (var r in column.Values)
									{
										foreach (var referenceKey in r.GetLookupReferenceKeys())	
										{
											var lookup = r.GetLookupForHashKey(referenceKey);
											if (lookup != null)
											{
												var reference = referenceCollector.FindReference(lookup.ReferenceId);
												if (reference != null && reference.Text != null && reference.Text.Length > 0)
												{
													var keys = r.GetKeys(referenceKey);
													if (keys != null && keys.Count > 0)
													{
														if (keys[0].Value != null)
														{
															string text = reference.Text[0];
															if (text != null)
															{
																text = text.Trim();
																var lookupColumn = new DatabaseColumn {DataType = lookup.Type, Precision = lookup.Precision,
																Scale = lookup.Scale, Length = lookup.Length,
																Name = lookup.Column};

														        if (string.IsNullOrWhiteSpace(lookup.Type))
															        lookupColumn.DataType = "VARCHAR2";

																	text = text.Replace(reference.Variable,
																		OracleGeneralScript.ToEscapedString(keys[0].Value,
																			new ColumnDefinition(null, lookupColumn)));

																referenceCollector.Collect(text);
															}
														}
													}
												}
											}
									    }
									}
								}
							}
						}
						catch (Exception e)
						{
							Log.LogError(e, "Failed to resolve references on table {Name}", table.TableName);
						}
					}
				}
			}
			// Tear-downs run after every table has been read, and the references collected are
			// returned.
			ProcessTearDowns(Component.TearDowns, conn);
			return referenceCollector.Found;
		}

        /// <summary>
        /// A set-up marked BuildTime runs now, and one marked DeployTime is copied into the script.
        /// A set-up with both flags does both. With a null writer only build-time statements run,
        /// and null SQL is ignored.
        /// </summary>
        protected override void ProcessSetups(ISqlWriter writer, List<StateSetUp> setups, IDbConnection conn)
		{
			foreach (var setup in setups)
			{
				string sql = setup.Setup;
				if (sql != null)
				{
					if (setup.BuildTime)
						ExecuteBuildTimeStatement(sql, conn);
					if (setup.DeployTime && writer != null)
					{
						// Splitting on CRLF, CR or LF lets every line be trimmed on its own, so
						// "a\r\n  b" is written as "a" and "b", followed by one blank line.
						var splits = System.Text.RegularExpressions.Regex.Split(sql, "\r\n|\r|\n");
						foreach (var line in splits)
						{
							writer.WriteLine(line.Trim());
						}
						writer.WriteLine(string.Empty);
					}
				}
			}
		}

        /// <summary>
        /// These overrides give the base class typed access to rows through the standard DataTable
        /// and DataRow extensions.
        /// </summary>
        protected override IEnumerable<DataRow> AsEnumerable(DataTable dataTable)
        {
            return dataTable.AsEnumerable();
        }

        protected override T GetField<T>(DataRow dataRow, string column)
        {
            return dataRow.Field<T>(column);
        }

		/// <summary>
		/// Works like ProcessSetups, but the blank line after a deploy-time tear-down is tied to
		/// the flag set inside the loop.
		/// </summary>
		protected override void ProcessTearDowns(ISqlWriter writer, List<StateTearDown> teardowns, IDbConnection conn)
		{
			foreach (var teardown in teardowns)
			{
				string sql = teardown.TearDown;
				if (sql != null)
				{
					if (teardown.BuildTime)
						ExecuteBuildTimeStatement(sql, conn);
					if (teardown.DeployTime && writer != null)
					{
						var splits = System.Text.RegularExpressions.Regex.Split(sql, "\r\n|\r|\n");
						var addLine = false;
						foreach (var line in splits)
						{
							addLine = true;
							writer.WriteLine(line.Trim());
						}
						if (addLine) writer.WriteLine();
					}
				}
			}
		}
		

		/// <summary>
		/// A row data source takes the statement when one is set. Otherwise conn is cast to
		/// OracleConnection, which throws InvalidCastException for any other type, and the
		/// statement runs as non-query text.
		/// </summary>
		private void ExecuteBuildTimeStatement(string sql, IDbConnection conn)
		{
			// With a row data source the build time statement runs there instead of on the connection.
			if (RowDataSource != null)
			{
				RowDataSource.ExecuteBuildTimeStatement(sql);
				return;
			}

			using (var cmd = OracleReads.Command(sql, (OracleConnection)conn))
			{
				cmd.CommandType = CommandType.Text;
				OracleReads.Read(cmd, cmd.ExecuteNonQuery);
			}
		}

        /// <summary>
        /// Order-independent checksum of every component's data,
        /// computed directly against the connected database.
        /// </summary>
		public IReadOnlyList<DataDocumentChecksum> CaptureChecksums(
			IReadOnlyList<ISqlComponent> components,
			IDbConnection conn,
			CancellationToken cancellationToken)
		{
			// Returns one checksum per component, in input order. An empty list returns an empty
			// array before any set-up runs.
			ArgumentNullException.ThrowIfNull(components);
			ArgumentNullException.ThrowIfNull(conn);
			if (conn is not OracleConnection connection)
				throw Log.ErrorAndCreateException<ApplicationException>(
					"Unsupported connection type {0}", conn.GetType().FullName ?? "unknown");

			var resultSets = new DataDocumentChecksum[components.Count];
			if (components.Count == 0) return resultSets;

			// The partial lists are indexed by component position and stay null until the reader
			// returns a row for that component.
			var partials = new List<TableChecksum>[components.Count];

			Initialize(conn);
			(var tables, var order) = ChecksumTables();

			ProcessSetups(Component.SetUps, conn);
			try
			{
				// Components travel in batches of 25; every (component, table) pair of a
				// batch is one statement, and the whole batch executes in one command.
				foreach (var batch in Enumerable.Range(0, components.Count).Chunk(OracleChecksumQuery.BatchSize))
				{
					cancellationToken.ThrowIfCancellationRequested();

					var statements = new List<string>();
					foreach (var i in batch)
					{
						foreach (var (table, columns, _) in tables)
						{
							statements.Add(OracleChecksumQuery.ComponentTableQuery(
								table, components[i], i, columns));
						}
					}
					// With no checksum tables there are no statements; the batch is skipped, and
					// every component folds an empty list below.
					if (statements.Count == 0) continue;

					using var command = OracleReads.Command(OracleChecksumQuery.Batch(statements), connection);
					// The registration cancels the running command when the token fires, and
					// disposing it detaches that callback.
					using var registration = cancellationToken.Register(command.Cancel);
					using var reader = OracleReads.Read(command, command.ExecuteReader, cancellationToken);
				    // Each row holds component index, table id, sum and a text value. The table id
				    // finds the table's position through order, which gives that table's
				    // approximate flag.
				    while (reader.Read())
						(partials[Convert.ToInt32(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)] ??= [])
							.Add(new TableChecksum(
								Convert.ToInt32(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture),
								Convert.ToInt64(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture),
								reader.GetString(3),
								tables[order[Convert.ToInt32(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture)]].approximate));
				}
			}
			finally
			{
				// In finally, so tear-downs still run after a failed or cancelled batch.
				ProcessTearDowns(Component.TearDowns, conn);
			}

			foreach (var i in Enumerable.Range(0, components.Count))
			{
				// A component with no rows returned folds an empty list.
				resultSets[i] = DataDocumentChecksums.Fold(partials[i] ?? []);
			}
			return resultSets;
		}

		/// <summary>
		/// Every row that may hold a lost lookup value: any row in a component
		/// table carrying at least one lookup value the rule checks.
		/// <para>
		/// Returns null when a row data source stands in for the database,
		/// meaning nothing was checked.
		/// </para>
		/// </summary>
		public IReadOnlyList<LostLookupValue> FindLostLookupValues(
			ISqlComponent component,
			IDbConnection conn,
			CancellationToken cancellationToken)
		{
			// With a row data source set, null is returned before the connection type is checked.
			// Only tables in TableDictionary that have at least one rule column become targets,
			// and each target gets one query.
			ArgumentNullException.ThrowIfNull(component);
			ArgumentNullException.ThrowIfNull(conn);

			// A row data source stands in for the database, so there is nothing to check.
			if (RowDataSource != null) return null;

			if (conn is not OracleConnection connection)
				throw Log.ErrorAndCreateException<ApplicationException>(
					"Unsupported connection type {0}", conn.GetType().FullName ?? "unknown");

			Initialize(conn);
			var targets = new List<(TableDefinition table, IReadOnlyList<ColumnDefinition> columns)>();
			foreach (var table in Component.Tables)
			{
				if (TableDictionary.TryGetValue(table.Id, out var tableDefinition))
				{
					var columns = LostLookupRule.Columns(tableDefinition);
					if (columns.Count > 0)
						targets.Add((tableDefinition, columns));
				}
			}

			var found = new List<LostLookupValue>();
			// With no targets the empty list is returned before any set-up runs, so no tear-down
			// is needed.
			if (targets.Count == 0) return found;

			ProcessSetups(Component.SetUps, conn);
			try
			{
				foreach (var (table, columns) in targets)
				{
					cancellationToken.ThrowIfCancellationRequested();
					using var command = OracleReads.Command(
						OracleLostLookupQuery.TableQuery(table, component, columns), connection);
					using var registration = cancellationToken.Register(command.Cancel);
					using var reader = OracleReads.Read(
						command, command.ExecuteReader, cancellationToken);
					// Rows from each table's query are turned into warnings and added to one list
					// shared by all tables.
					found.AddRange(LostLookupWarning.Read(table, columns, reader));
				}
			}
			finally
			{
				// Tear-downs run even when a query fails or is cancelled.
				ProcessTearDowns(Component.TearDowns, conn);
			}
			return found;
		}
		
		/// <summary>
		/// The component's tables in checksum order, each with its
		/// hashable columns and whether its checksum is approximate, plus a
		/// map from table id to position in <c>tables</c>.
		/// </summary>
		private ( List<(TableDefinition table, IReadOnlyList<ChecksumColumn> columns, bool approximate)> tables ,
			Dictionary<int, int> order) ChecksumTables()
		{
			// Tables missing from TableDictionary are left out. A table is approximate if it has
			// an XML type or any column type the query marks approximate. For table ids 7 then 3,
			// order becomes {7: 0, 3: 1}.
			var tables = new List<(TableDefinition table, IReadOnlyList<ChecksumColumn> columns, bool approximate)>();
			var order = new Dictionary<int, int>();
			foreach (var table in Component.Tables)
			{
				if (TableDictionary.TryGetValue(table.Id, out var tableDefinition))
				{
					var (columns, hasXmlType) = ChecksumColumns.Of(tableDefinition, OracleChecksumQuery.IsHashable);
					var approximate = hasXmlType
					                  || columns.Any(c => OracleChecksumQuery.IsApproximate(c.DataType));
					order[table.Id] = tables.Count;
					tables.Add((tableDefinition, columns, approximate));
				}
			}
			return ( tables, order );
		}

		/// <summary>
		/// Same checksum as <see cref="CaptureChecksums(IReadOnlyList{ISqlComponent}, IDbConnection, CancellationToken)"/>,
		/// but computed over the rows the given documents name.
		/// </summary>
		public IReadOnlyList<DataDocumentChecksum> ChecksumDocuments(
			IReadOnlyList<DataDocument> documents,
			IDbConnection conn,
			CancellationToken cancellationToken)
		{
			// Returns one checksum per document, in input order, and an empty list returns an
			// empty array. Unlike CaptureChecksums, it runs no set-ups or tear-downs.
			ArgumentNullException.ThrowIfNull(documents);
			ArgumentNullException.ThrowIfNull(conn);
			if (conn is not OracleConnection connection)
				throw Log.ErrorAndCreateException<ApplicationException>(
					"Unsupported connection type {0}", conn.GetType().FullName ?? "unknown");

			var results = new DataDocumentChecksum[documents.Count];
			if (documents.Count == 0) return results;

			Initialize(conn);
			(var tables, var order) = ChecksumTables();

			for (var n = 0; n < documents.Count; n++)
			{
				cancellationToken.ThrowIfCancellationRequested();

				if (tables.Count == 0)
				{
					// No tables: an empty checksum.
					results[n] = DataDocumentChecksums.Fold([]);
					continue;
				}

				// Rows are split into chunks of DocumentRowsPerStatement; each statement carries
				// its row count so that Statements can limit a batch's size.
				var rows = new ChecksumDocumentRows(documents[n]);
				var statements = new List<(string sql, int count)>();
				foreach ((var table, var columns, _) in tables)
				{
					var valueSets = rows.Rows(table, columns);

					// A table with no rows in the document still sends one query, counted as one row.
					if (valueSets.Count == 0)
					{
						statements.Add((OracleChecksumQuery.DocumentTableQuery(table, columns, valueSets), 1));
						continue;
					}

					foreach (object[][] chunk in valueSets.Chunk(OracleChecksumQuery.DocumentRowsPerStatement))
					{
						statements.Add((OracleChecksumQuery.DocumentTableQuery(table, columns, chunk), chunk.Length));
					}
				}

				// Partials are keyed by table id, because one table's chunks can land in several
				// batches and their sums and parsed text values must be added together.
				var partials = new Dictionary<int, (long sum, System.Numerics.BigInteger xor)>();
				foreach (var batch in Statements(statements))
				{
					cancellationToken.ThrowIfCancellationRequested();
					using var command = OracleReads.Command(OracleChecksumQuery.Batch(batch), connection);
					using var registration = cancellationToken.Register(command.Cancel);
					using var reader = OracleReads.Read(command, command.ExecuteReader, cancellationToken);
					// The same running counters as CaptureChecksums, per table.
					while (reader.Read())
					{
						var tableId = Convert.ToInt32(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
						var (sum, xor) = partials.GetValueOrDefault(tableId);
						partials[tableId] = (sum
						                     + Convert.ToInt64(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture),
							xor + System.Numerics.BigInteger.Parse(
								reader.GetString(2), System.Globalization.CultureInfo.InvariantCulture));
					}
				}

				// Tables that returned no rows are missing from partials and do not reach Fold.
				results[n] = DataDocumentChecksums.Fold(
					partials.Select(c => new TableChecksum(c.Key, c.Value.sum,
							c.Value.xor.ToString(System.Globalization.CultureInfo.InvariantCulture),
							tables[order[c.Key]].approximate))
						.ToList());
			}
			return results;
		}

		/// <summary>
		/// Groups statements into batches of at most 500 rows in total. A statement
		/// that alone exceeds the limit gets a batch of its own.
		/// </summary>
		internal static IEnumerable<List<string>> Statements(
			List<(string sql, int count)> queries)
		{
			var batch = new List<string>();
			var rows = 0;
			foreach ((var sql, var count) in queries)
			{
				if (batch.Count > 0 && rows + count > 500)
				{
					yield return batch;
					batch = [];
					rows = 0;
				}
				batch.Add(sql);
				rows += count;
			}
			if (batch.Count > 0) yield return batch;
		}
		
		/// <summary>
		/// Casts conn to OracleConnection. An OracleException is logged with its ORA number and the
		/// SQL, then rethrown; other exceptions pass through without being logged here.
		/// </summary>
		protected override DataTable FillDataTable(string sqlquery, IDbConnection conn)
        {
			var results = new DataTable();
            using (var command = OracleReads.Command(sqlquery, (OracleConnection)conn))
            using (var dataAdapter = new OracleDataAdapter(command))
            {
	            try
	            {
		            OracleReads.Read(command, () => dataAdapter.Fill(results));
	            }
	            catch (OracleException ex)
	            {
		            // The logged SQL is capped at 8000 characters: a 10000-character query logs
		            // its first 8000 followed by a note giving the total of 10000.
		            var preview = sqlquery.Length <= 8000 ? sqlquery : sqlquery[..8000] + $"… [truncated, total {sqlquery.Length} chars]";
		            Log.LogError(ex, "Oracle query failed (ORA-{Code}): {Message}\nSQL:\n{Sql}", ex.Number, ex.Message, preview);
		            throw;
	            }
            }

            return results;
        }

    }
}

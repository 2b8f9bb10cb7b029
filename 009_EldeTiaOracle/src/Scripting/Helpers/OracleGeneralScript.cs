/*
 * Generates Oracle SQL and PL/SQL text through an ISqlWriter: script headers and session options,
 * progress messages, staging temporary tables, key and join expressions, column lists for change
 * comparison, and SQL literals for values. All members are static and share only the logger and
 * three size constants. BeginScript writes the header. Per-table helpers then write declarations,
 * temporary tables, joins and filters, and EndScript closes the enclosing PL/SQL block. Values
 * become literals through ToEscapedString, which picks a format by column type or by .NET type.
 * Long text is split into TO_CLOB pieces. A BLOB over MaxInlineBytes is flagged by IsBoundBlob and
 * written by WriteInsertWithBlobs as bind parameters rebuilt from BlobPieces.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using EldeTia.Common.Logging;
using EldeTia.Database;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.LicenseManager;
using EldeTia.Oracle.Scripting.Extensions;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Oracle.Scripting.Helpers
{
	/// <summary>
	/// Holds no per-call state, so methods can be called independently; only the indentation
	/// changes they make to the writer must balance with the caller's own.
	/// </summary>
	public static class OracleGeneralScript
	{
		/// <summary>
		/// Byte arrays up to this many bytes are written inline as hex literals; 2000 bytes become
		/// 4000 hex characters. A larger BLOB takes the bind-parameter path.
		/// </summary>
		public const int MaxInlineBytes = 2000;
		/// <summary>
		/// Each DBMS_LOB.WRITEAPPEND piece carries this many bytes, which is 32000 hex characters
		/// per HEXTORAW literal.
		/// </summary>
		internal const int BlockPieceBytes = 16000;
		/// <summary>
		/// The INSERT text is cut into pieces of this many characters before quote doubling, so an
		/// escaped literal piece can be up to twice as long.
		/// </summary>
		internal const int StatementPieceChars = 8000;
		private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Writes the comment header. An explicit licensedTo takes precedence over the License
		/// singleton's value.
		/// </summary>
		private static void WriteNotice(ISqlWriter writer, string environment, ScriptMetadata metadata, bool isRollbackScript, string? licensedTo)
		{
			string licenceTo = licensedTo ?? License.Instance.LicensedTo;

			// Serialized compactly so the metadata fits on one comment line. Relaxed escaping
			// leaves characters such as quotes and angle brackets unescaped in the JSON.
			string metadataJson = JsonSerializer.Serialize(metadata, new JsonSerializerOptions
			{
				WriteIndented = false,
				Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
			});
			// Only reversal scripts carry the UTC generation time (sortable "yyyy-MM-dd HH:mm:ssZ"
			// pattern) and the environment name. Normal scripts get just the rule and the metadata
			// line.
			if (isRollbackScript)
			{
				writer.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
				writer.WriteRawLine("-- Metadata: " + metadataJson);
				writer.WriteLine("-- Generated: " + DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern));
				writer.WriteLine("-- Environment: " + environment);
			}
			else
			{
				writer.WriteLine("-- =================================================================================");
				writer.WriteRawLine("-- Metadata: " + metadataJson);
			}
			writer.WriteLine("-- Copyright: Example Vendor Ltd, All rights reserved");
			// A null or empty licensee produces the demo licence line instead of a name.
			if (string.IsNullOrEmpty(licenceTo))
			{
				writer.WriteLine("-- License: Demo - Not permitted for commercial use");
			}
			else
			{
				writer.WriteLine($"-- License: {licenceTo}");
			}
			writer.WriteLine("-- =================================================================================");
		}

		/// <summary>
		/// Writes the notice, then one SET statement per template option in template order. A
		/// trailing blank line is added only when at least one option exists.
		/// </summary>
		public static void BeginScript(ISqlWriter writer, DataTemplate component, string environment, ScriptMetadata metadata, bool isRollbackScript, string? licensedTo)
		{
			WriteNotice(writer, environment, metadata, isRollbackScript, licensedTo);

			if (component.Options.Any())
			{
				foreach (Option option in component.Options)
				{
					writer.WriteLine($"SET {option.Name} {option.Value};");
				}

				writer.WriteLine();
			}
		}

		/// <summary>
		/// Declares the row-count (NUMBER) and report-summary (VARCHAR2(100)) variables for one
		/// table. The names come from OracleVariableHelper, so they match the code that later
		/// assigns them. The output must land in a PL/SQL DECLARE section.
		/// </summary>
		public static void WriteVariableDeclarations(ISqlWriter writer, TableDefinition tableDef)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append(OracleVariableHelper.GetTableRowCountVariableName(tableDef));
			sb.Append(" NUMBER;");

			writer.WriteLine(sb.ToString());

			sb.Clear();

			sb.Append(OracleVariableHelper.GetTableReportSummaryVariableName(tableDef));
			sb.Append(" VARCHAR2(100);");

			writer.WriteLine(sb.ToString());
		}

		/// <summary>
		/// Runs only in private-temporary-table mode, which is a non-blank PttTablePrefix. DDL
		/// cannot appear directly inside PL/SQL, so each DROP is issued through EXECUTE IMMEDIATE.
		/// Every table id in the template must be a key in tableDictionary, or the indexer throws
		/// KeyNotFoundException.
		/// </summary>
		public static void DropPrivateTemporaryTablesScript(ISqlWriter writer, DataTemplate component, Dictionary<int, TableDefinition> tableDictionary)
		{
			if (!string.IsNullOrWhiteSpace(component.PttTablePrefix))
			{
				writer.WriteLine();

				foreach (Table table in component.Tables)
				{
					TableDefinition tableDef = tableDictionary[table.Id];

					StringBuilder sb = new StringBuilder();

					sb.Append("EXECUTE IMMEDIATE 'DROP TABLE ");
					sb.Append(component.GetTempTableName(tableDef));
					sb.Append("';");

					writer.WriteLine(sb.ToString());
				}

				writer.WriteLine();
			}
		}

		public static void EndScript(ISqlWriter writer, bool includeHash)
		{
			if (includeHash)
			{
				// This is not an interpolated string, so ${ELDETIA_HASHCODE} goes into the script
				// as literal text.
				writer.WriteLine("dbms_output.put_line('INFO: Script Hash : ${ELDETIA_HASHCODE}');");
			}
			// Indentation is lowered before END; so the closing keyword lines up with the block
			// opener written by the caller.
			writer.Indentation(false);
			writer.WriteLine("END;");
		}

		/// <summary>
		/// Emits a dbms_output line naming category.filename and the session timestamp to
		/// milliseconds. Category and filename are placed inside a single-quoted literal as given.
		/// </summary>
		public static void WriteStartedScriptMessage(ISqlWriter writer, string category, string filename)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("dbms_output.put_line('INFO: Started Script : ");
			sb.Append(category);
			sb.Append('.');
			sb.Append(filename);
			sb.Append(" : ' || TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:MI:ss.FF3'));");

			writer.WriteLine(sb.ToString());
		}

		public static void WriteFinishedScriptMessage(ISqlWriter writer, string category, string name)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("dbms_output.put_line('INFO: Finished Script : ");
			sb.Append(category);
			sb.Append('.');
			sb.Append(name);
			sb.Append(" : ' || TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:MI:ss.FF3'));");

			writer.WriteLine(sb.ToString());
		}

		/// <summary>
		/// With schema HR and table EMP the middle line reads -- TABLE : "HR"."EMP". With an empty
		/// schema only "EMP" is shown.
		/// </summary>
		public static void WriteTableTitle(ISqlWriter writer, string? schema, string table)
		{
			writer.WriteLine("-- =================================================================================");

			StringBuilder sb = new StringBuilder();

			sb.Append("-- TABLE : \"");
			if (!string.IsNullOrEmpty(schema))
			{
				sb.Append(schema);
				sb.Append("\".\"");
			}
			sb.Append(table);
			sb.Append('"');

			writer.WriteLine(sb.ToString());
			writer.WriteLine("-- =================================================================================");
		}

		/// <summary>
		/// Prefers the alternative key columns and falls back to the primary key columns only when
		/// there are none. With prefix s and keys CODE and REGION the result is "s"."CODE",
		/// "s"."REGION". An empty prefix drops the qualifier, and a table with neither key yields
		/// an empty string.
		/// </summary>
		public static string GetKeyColumns(TableDefinition tableDef, string prefix)
		{
			StringBuilder sb = new StringBuilder();

			ColumnDefinition[] keyDefs = tableDef.GetAlternativeKeyDefinitions();

			if (keyDefs.Length > 0)
			{
				for (int i = 0; i < keyDefs.Length; i++)
				{
					if (i > 0)
					{
						sb.Append(", ");
					}

					if (!string.IsNullOrEmpty(prefix))
					{
						sb.Append('"');
						sb.Append(prefix);
						sb.Append("\".");
					}

					sb.Append('"');
					sb.Append(keyDefs[i].Name);
					sb.Append('"');
				}
			}
			else
			{
				ColumnDefinition[] pks = tableDef.GetPrimaryKeyDefinitions();

				for (int i = 0; i < pks.Length; i++)
				{
					if (i > 0)
					{
						sb.Append(", ");
					}

					if (!string.IsNullOrEmpty(prefix))
					{
						sb.Append('"');
						sb.Append(prefix);
						sb.Append("\".");
					}
					sb.Append('"');
					sb.Append(pks[i].Name);
					sb.Append('"');
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// True only when the table has an alternative key but ChangesetRowIdentity reports that
		/// its rows are not identified by that key, given the primary key column names. In that
		/// case the primary key is the row identity.
		/// </summary>
		public static bool IdentifiedByOwnKey(DataTemplate component, TableDefinition tableDef)
		{
			return tableDef.GetAlternativeKeyDefinitions().Length > 0 && !ChangesetRowIdentity.IdentifiesByAlternateKey(
				component, tableDef.RequireTable, [.. tableDef.GetPrimaryKeyDefinitions().Select(k => k.Name)]);
		}

		/// <summary>
		/// When the table identifies by its own key, this lists the primary key columns. Otherwise
		/// it lists the alternative key through GetKeyColumns, falling back to the primary key.
		/// </summary>
		public static string GetIdentityColumns(DataTemplate component, TableDefinition tableDef, string prefix)
			=> IdentifiedByOwnKey(component, tableDef) ? Columns(tableDef.GetPrimaryKeyDefinitions(), prefix) : GetKeyColumns(tableDef, prefix);

		/// <summary>
		/// In the own-key case the join goes through GetMergeOnJoin, so the table's PrimaryKeyMerge
		/// setting still decides between alternative and primary key.
		/// </summary>
		public static string GetIdentityJoined(DataTemplate component, TableDefinition tableDef, string srcPrefix, string tgtPrefix)
			=> IdentifiedByOwnKey(component, tableDef) ? GetMergeOnJoin(tableDef, srcPrefix, tgtPrefix) : GetKeyColumnJoined(tableDef, srcPrefix, tgtPrefix);
		/// <summary>
		/// Quotes each column name and optionally qualifies it, joined with ", ". An empty sequence
		/// gives an empty string.
		/// </summary>
		private static string Columns(IEnumerable<ColumnDefinition> columns, string prefix)
			=> string.Join(", ", columns.Select(c => string.IsNullOrEmpty(prefix) ? "\"" + c.Name + "\"" : $"\"{prefix}\".\"{c.Name}\""));

		/// <summary>
		/// Builds AND-joined equality conditions on the alternative key, or on the primary key when
		/// there is none. With src, tgt and key ID the result is "src"."ID" = "tgt"."ID". Unlike
		/// GetMergeOnJoin this ignores PrimaryKeyMerge. Both prefixes are always written, so they
		/// must be non-empty.
		/// </summary>
		public static string GetKeyColumnJoined(TableDefinition tableDef, string srcPrefix, string tgtPrefix)
		{
			StringBuilder sb = new StringBuilder();

			ColumnDefinition[] keyDefs = tableDef.GetAlternativeKeyDefinitions();

			if (keyDefs.Length > 0)
			{
				for (int i = 0; i < keyDefs.Length; i++)
				{
					if (i > 0)
					{
						sb.Append(" AND ");
					}

					sb.Append('"');
					sb.Append(srcPrefix);
					sb.Append("\".\"");
					sb.Append(keyDefs[i].Name);
					sb.Append('"');

					sb.Append(" = ");

					sb.Append('"');
					sb.Append(tgtPrefix);
					sb.Append("\".\"");
					sb.Append(keyDefs[i].Name);
					sb.Append('"');
				}
			}
			else
			{
				ColumnDefinition[] pks = tableDef.GetPrimaryKeyDefinitions();

				for (int i = 0; i < pks.Length; i++)
				{
					if (i > 0)
					{
						sb.Append(" AND ");
					}

					sb.Append('"');
					sb.Append(srcPrefix);
					sb.Append("\".\"");
					sb.Append(pks[i].Name);
					sb.Append('"');

					sb.Append(" = ");

					sb.Append('"');
					sb.Append(tgtPrefix);
					sb.Append("\".\"");
					sb.Append(pks[i].Name);
					sb.Append('"');
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Builds the key expression used for MERGE matching.
		/// When the table has an alternative key and <c>PrimaryKeyMerge</c> is off, the
		/// expression uses the alternative key columns. When <c>PrimaryKeyMerge</c> is
		/// on, or the table has no alternative key, the expression uses the primary
		/// key columns.
		/// </summary>
		public static string GetMergeOnJoin(TableDefinition tableDef, string srcPrefix, string tgtPrefix)
		{
			StringBuilder sb = new StringBuilder();

			ColumnDefinition[] keyDefs = tableDef.GetAlternativeKeyDefinitions();

			// This flag check is the only difference from GetKeyColumnJoined: PrimaryKeyMerge
			// forces primary key matching even when an alternative key exists.
			if (keyDefs.Length > 0 && !tableDef.RequireTable.PrimaryKeyMerge)
			{
				for (int i = 0; i < keyDefs.Length; i++)
				{
					if (i > 0)
					{
						sb.Append(" AND ");
					}

					sb.Append('"');
					sb.Append(srcPrefix);
					sb.Append("\".\"");
					sb.Append(keyDefs[i].Name);
					sb.Append('"');

					sb.Append(" = ");

					sb.Append('"');
					sb.Append(tgtPrefix);
					sb.Append("\".\"");
					sb.Append(keyDefs[i].Name);
					sb.Append('"');
				}
			}
			else
			{
				ColumnDefinition[] pks = tableDef.GetPrimaryKeyDefinitions();

				for (int i = 0; i < pks.Length; i++)
				{
					if (i > 0)
					{
						sb.Append(" AND ");
					}

					sb.Append('"');
					sb.Append(srcPrefix);
					sb.Append("\".\"");
					sb.Append(pks[i].Name);
					sb.Append('"');

					sb.Append(" = ");

					sb.Append('"');
					sb.Append(tgtPrefix);
					sb.Append("\".\"");
					sb.Append(pks[i].Name);
					sb.Append('"');
				}
			}

			return sb.ToString();
		}

		#region "Oracle Specific Methods"

		/// <summary>
		/// Retrieves the schema-qualified name of the specified database table, including the table schema.
		/// </summary>
		/// <param name="tableDef">The <see cref="TableDefinition"/> representing the database table.</param>
		/// <returns>A schema-qualified table name.</returns>
		public static string GetQualifiedName(TableDefinition tableDef)
		{
			ArgumentNullException.ThrowIfNull(tableDef);

			StringBuilder sb = new StringBuilder();

			// The schema qualifier is left out when empty, so the name resolves against the
			// session's current schema.
			if (!string.IsNullOrEmpty(tableDef.Schema))
			{
				sb.Append('"');
				sb.Append(tableDef.Schema);
				sb.Append('"');
				sb.Append('.');
			}

			sb.Append('"');
			sb.Append(tableDef.Name);
			sb.Append('"');

			return sb.ToString();
		}


		/// <summary>
		/// A column takes part in change comparison only if it is not computed, has UpdateTrigger
		/// set, and is not a LONG type by OracleDataTypeHelper.IsLongType.
		/// </summary>
		public static bool IsCompared(ColumnDefinition column)
		{
			ArgumentNullException.ThrowIfNull(column);

			return !column.IsComputed &&
				column.UpdateTrigger &&
				!OracleDataTypeHelper.IsLongType(column.DataType);
		}

		/// <summary>
		/// Builds a comma-separated expression list over the compared columns only. CLOB, NCLOB,
		/// BLOB and XMLTYPE columns are hashed with dbms_crypto.HASH inside CASE, so a NULL value
		/// stays NULL rather than being hashed. For alias t and CLOB column NOTES the item is CASE
		/// WHEN "t"."NOTES" IS NULL THEN NULL ELSE dbms_crypto.HASH("t"."NOTES",
		/// dbms_crypto.hash_sh256) END.
		/// </summary>
		public static string GetUpdateColumnCriteria(ColumnDefinition[] updateDefinitions, string @alias, bool staged)
		{
			ArgumentNullException.ThrowIfNull(updateDefinitions);

			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < updateDefinitions.Length; i++)
			{
				if (IsCompared(updateDefinitions[i]))
				{
					// The separator is decided by builder length because skipped columns add
					// nothing. The first compared column therefore never gets a leading comma.
					if (sb.Length > 0)
					{
						sb.Append(", ");
					}

					bool isLargeType = "CLOB".Equals(updateDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase) ||
										"NCLOB".Equals(updateDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase) ||
										"BLOB".Equals(updateDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase);

					bool isXmlType = "XMLTYPE".Equals(updateDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase);

					// Casting applies only to staged data whose override type differs from the
					// real type, and never to BLOB. For a staged CLOB column C with an override
					// type, the hash argument becomes TO_CLOB("s"."C").
					bool cast = staged && updateDefinitions[i].OverrideDataType != updateDefinitions[i].DataType && !"BLOB".Equals(updateDefinitions[i].DataType, StringComparison.OrdinalIgnoreCase);

					if (isLargeType || isXmlType)
					{
						sb.Append("CASE WHEN \"");
						sb.Append(@alias);
						sb.Append("\".\"");
						sb.Append(updateDefinitions[i].Name);
						sb.Append("\" IS NULL THEN NULL ELSE ");

						sb.Append("dbms_crypto.HASH(");

						if (isLargeType && cast)
						{
							sb.Append("TO_CLOB(");
						}
					}

					sb.Append('"');
					sb.Append(@alias);
					sb.Append("\".\"");
					sb.Append(updateDefinitions[i].Name);
					sb.Append('"');

					// XMLTYPE is hashed through its CLOB value, since the object itself is not
					// passed to HASH. No TO_CLOB cast is added for it.
					if (isXmlType)
					{
						sb.Append(".getClobVal(), dbms_crypto.hash_sh256) END");
					}

					if (isLargeType)
					{
						if (cast)
						{
							sb.Append(')');
						}

						sb.Append(", dbms_crypto.hash_sh256) END");
					}
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Names the columns that would stage large objects in a private temporary table, which
		/// Oracle does not permit (ORA-14451).
		/// Empty when the table stages in a global temporary table, or holds no large objects
		/// in it.
		/// </summary>
		public static IReadOnlyList<string> LargeObjectsInPrivateTable(DataTemplate component, TableDefinition tableDefinition)
		{
			// The effective type is the override type when set, else the real type. It is trimmed
			// and upper-cased before comparing. Only included, non-computed columns are checked,
			// and global-temporary mode always returns an empty list.
			ArgumentNullException.ThrowIfNull(component);
			ArgumentNullException.ThrowIfNull(tableDefinition);

			if (string.IsNullOrWhiteSpace(component.PttTablePrefix))
			{
				return [];
			}

			return tableDefinition.ColumnDefinitions
				.Where(column => column.Include && !column.IsComputed)
				.Where(column =>
				{
					string type = (string.IsNullOrEmpty(column.OverrideDataType) ? column.DataType : column.OverrideDataType)
						.Trim().ToUpperInvariant();
					return type == "CLOB" || type == "NCLOB" || type == "BLOB" || type == "XMLTYPE";
				})
				.Select(column => column.Name)
				.ToList();
		}

		/// <summary>
		/// Writes <c>CREATE PRIVATE TEMPORARY TABLE … ON COMMIT DROP DEFINITION;</c> or a database-wide
		/// <c>CREATE GLOBAL TEMPORARY TABLE … ON COMMIT DELETE ROWS</c> depending on <see cref="DataTemplate.PttTablePrefix"/>.
		/// A global temp table is dropped first, ignoring a missing table (ORA-00942).
		/// </summary>
		public static void WriteTempTable(ISqlWriter writer, DataTemplate component, TableDefinition tableDefinition)
		{
			// A blank prefix means global temporary tables. A non-blank prefix means private
			// temporary tables, which is the mode DropPrivateTemporaryTablesScript also tests.
			var isGlobal = string.IsNullOrWhiteSpace(component.PttTablePrefix);

			IReadOnlyList<string> large = LargeObjectsInPrivateTable(component, tableDefinition);

			// The conflict is only logged. The table is still written with its large-object
			// columns.
			if (large.Count > 0)
			{
				Log.LogWarning("Table {Table} stages large-object columns ({Columns}) in a private temporary table, which Oracle does not allow (ORA-14451): remove PttTablePrefix from template {Template} so it stages in a global temporary table; note that a global temporary table is created with DDL, which Oracle commits as it runs", tableDefinition.Name, string.Join(", ", large), component.FileName ?? component.Name);
			}

			StringBuilder sql = new StringBuilder();

			// Drops any earlier global temporary table in an anonymous block. Error -942 (table
			// does not exist) is swallowed so a first run succeeds, and any other error is
			// re-raised. The "/" line runs the block in SQL*Plus-style scripts.
			if (isGlobal)
			{
				writer.WriteLine("BEGIN");
				writer.Indentation(true);
				sql.Append("EXECUTE IMMEDIATE 'DROP TABLE ");
				sql.Append(component.GetTempTableName(tableDefinition));
				sql.Append("';");
				writer.WriteLine(sql.ToString());
				writer.WriteLine("EXCEPTION");
				writer.WriteLine("WHEN OTHERS THEN");
				writer.WriteLine("IF SQLCODE <> -942 THEN");
				writer.Indentation(true);
				writer.WriteLine("RAISE;");
				writer.Indentation(false);
				writer.WriteLine("END IF;");
				writer.Indentation(false);
				writer.WriteLine("END;");
				writer.WriteLine("/");
				writer.WriteLine();
				sql.Clear();
			}

			// The global table is created by EXECUTE IMMEDIATE inside a block, and each column is
			// flushed as its own line within the quoted statement. The private table's definition
			// is instead collected into a single statement line written at the end.
			if (isGlobal)
			{
				writer.WriteLine("BEGIN");
				writer.Indentation(true);
				sql.Append("EXECUTE IMMEDIATE 'CREATE GLOBAL TEMPORARY TABLE ");
			}
			else
			{
				sql.Append("CREATE PRIVATE TEMPORARY TABLE ");
			}

			sql.Append(component.GetTempTableName(tableDefinition));
			sql.Append(" (");

			if (isGlobal)
			{
				writer.WriteLine(sql.ToString());
				sql.Clear();
				writer.Indentation(true);
			}

			// Staged columns use the override type when one is set, through GetDataTypeSql(column,
			// true).
			foreach (var column in tableDefinition.ColumnDefinitions)
			{
				if (column.Include && !column.IsComputed)
				{
					sql.Append('"');
					sql.Append(column.Name);
					sql.Append("\" ");
					try
					{
						sql.Append(GetDataTypeSql(column, true));
					}
					catch (ScriptingException ex) when (ex.InnerException is InvalidOperationException)
					{
						string tableName = string.IsNullOrEmpty(tableDefinition.Schema)
							? "\"" + tableDefinition.Name + "\""
							: $"\"{tableDefinition.Schema}\".\"{tableDefinition.Name}\"";
						throw new ScriptingException($"Table {tableName}: {ex.Message}", ex);
					}
					sql.Append(", ");

					if (isGlobal)
					{
						writer.WriteLine(sql.ToString());
						sql.Clear();
					}
				}
			}

			// For each transient join column, the referenced table's alternative key columns are
			// added as Alias_Column. Alias D with key CODE becomes "D_CODE". Their types use the
			// real type, not the override.
			foreach (var join in tableDefinition.RequireTable.JoinTables)
			{
				foreach (var joinPair in join.GetJoinColumns())
				{
					if (joinPair.Value.Transient)
					{
						foreach (var primaryKeyColumnDef in join.RequireReferenceTable.GetAlternativeKeyDefinitions())
						{
							sql.Append('"');
							sql.Append(join.RequireReferenceTable.Alias);
							sql.Append('_');
							sql.Append(primaryKeyColumnDef.Name);
							sql.Append("\" ");
							sql.Append(GetDataTypeSql(primaryKeyColumnDef));
							sql.Append(", ");

							if (isGlobal)
							{
								writer.WriteLine(sql.ToString());
								sql.Clear();
							}
						}
					}
				}
			}

			// Each lookup criterion adds a TableAlias_Column staging column. Its type comes from
			// the lookup table's column definition when that table is known, else from the
			// lookup's own Type, Length, Precision and Scale.
			foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
			{
				if (columnDefinition.HasLookup)
				{
					foreach (var lookup in columnDefinition.Lookups)
					{
						TableDefinition? lookupTableDefinition = lookup.RequireLookupTableDefinition;

						foreach (var criteria in lookup.Criterias)
						{
							sql.Append('"');
							sql.Append(lookup.TableAlias);
							sql.Append('_');
							sql.Append(criteria.Column);
							sql.Append("\" ");

							if (lookupTableDefinition != null)
							{
								ColumnDefinition lookupColumnDefinition = lookupTableDefinition.GetColumnDefinition(criteria.Column);
								sql.Append(GetDataTypeSql(lookupColumnDefinition));
							}
							else
							{
								sql.Append(GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
							}

							sql.Append(", ");

							if (isGlobal)
							{
								writer.WriteLine(sql.ToString());
								sql.Clear();
							}
						}
					}
				}
			}

			// The action column comes last and has no trailing comma. Every earlier column
			// therefore ends with ", ", and the statement stays valid even with no other columns.
			sql.Append('"');
			sql.Append(component.GttActionColumn);
			sql.Append("\" ");
			sql.Append("VARCHAR2(6)");

			// Global tables keep their definition and clear rows at commit. Private ones are
			// written with ON COMMIT DROP DEFINITION, so they disappear at commit.
			if (isGlobal)
			{
				writer.WriteLine(sql.ToString());
				sql.Clear();
				writer.Indentation(false);
				writer.WriteLine(")");
				writer.WriteLine("ON COMMIT DELETE ROWS");
				writer.WriteLine("';");
				writer.Indentation(false);
				writer.WriteLine("END;");
				writer.WriteLine("/");
				writer.WriteLine();
			}
			else
			{
				sql.Append(") ON COMMIT DROP DEFINITION;");
				writer.WriteLine(sql.ToString());
				sql.Clear();
			}
		}

		/// <summary>
		/// Converts the Column Definition to an Oracle Data Type
		/// </summary>
		/// <param name="column">The column.</param>
		/// <returns>The corresponding data type.</returns>
		/// <exception cref="ScriptingException"></exception>
		public static string GetDataTypeSql(ColumnDefinition column, bool overrideType = false)
		{
			string dt;
			int len;
			decimal prec;
			decimal scale;

			// The override type is used only when requested and non-empty. Otherwise the column's
			// own type is used, and a null column falls back to VARCHAR(30).
			if (overrideType && !string.IsNullOrEmpty(column?.OverrideDataType))
			{
				dt = column.OverrideDataType;
				len = column.OverrideLength;
				prec = column.OverridePrecision;
				scale = column.OverrideScale;
			}
			else if (column != null)
			{
				dt = column.DataType;
				len = column.Length;
				prec = column.Precision;
				scale = column.Scale;
			}
			else
			{
				dt = "VARCHAR";
				len = 30;
				prec = 0;
				scale = 0;
			}

			// A blank type is reported without an inner exception, which keeps it out of
			// WriteTempTable's InvalidOperationException filter.
			if (string.IsNullOrWhiteSpace(dt))
			{
				var errorMsg = $"Unable to determine the data type for column {column?.Name}";
				Log.LogError(errorMsg);
				throw new ScriptingException(errorMsg);
			}

			try
			{
				return GetDataTypeSql(dt, len, prec, scale);
			}
			catch (InvalidOperationException ex) when (column != null)
			{
				string errorMsg = $"Column '{column.Name}' is of type {dt.ToUpperInvariant()}, which EldeTia cannot script ({ex.Message})";
				Log.LogError(errorMsg);
				throw new ScriptingException(errorMsg, ex);
			}
		}

		/// <summary>
		/// Converts the generic DataType to an Oracle specific one
		/// </summary>
		/// <param name="dataType">DataType.</param>
		/// <param name="length">for text fields this is the maximum length.</param>
		/// <param name="precision">total number of digits for numeric data.</param>
		/// <param name="scale">number of digits after the decimal point for a numeric field.</param>
		/// <returns>The corresponding data type.</returns>
		/// <exception cref="InvalidOperationException"></exception>
		public static string GetDataTypeSql(string dataType, int length, decimal precision, decimal scale)
		{
			// Throws ArgumentException for a null or blank type. Otherwise returns an Oracle type
			// clause, or throws InvalidOperationException for types it does not script.
			ArgumentException.ThrowIfNullOrWhiteSpace(dataType);

			StringBuilder sb = new StringBuilder();

			// INTERVAL and TIMESTAMP types are returned whole and upper-cased, so a precision or
			// time-zone suffix such as TIMESTAMP(6) WITH TIME ZONE is kept as written.
			if (dataType.StartsWith("INTERVAL YEAR", StringComparison.OrdinalIgnoreCase))
			{
				return dataType.ToUpperInvariant();
			}

			if (dataType.StartsWith("INTERVAL DAY", StringComparison.OrdinalIgnoreCase))
			{
				return dataType.ToUpperInvariant();
			}

			if (dataType.StartsWith("TIMESTAMP", StringComparison.OrdinalIgnoreCase))
			{
				return dataType.ToUpperInvariant();
			}

			switch (dataType.ToUpperInvariant())
			{
				case "VARCHAR":
					{
						sb.Append("VARCHAR(");
						// A length below 1 falls back to 4000 for VARCHAR, VARCHAR2 and NVARCHAR2,
						// and to 2000 for CHAR, NCHAR and RAW. Length 0 gives VARCHAR2(4000) and
						// length 50 gives VARCHAR2(50).
						sb.Append(length < 1 ? "4000" : Convert.ToString(length));
						sb.Append(')');
						break;
					}

				case "VARCHAR2":
					{
						sb.Append("VARCHAR2(");
						sb.Append(length < 1 ? "4000" : Convert.ToString(length));
						sb.Append(')');
						break;
					}

				case "NVARCHAR2":
					{
						sb.Append("NVARCHAR2(");
						sb.Append(length < 1 ? "4000" : Convert.ToString(length));
						sb.Append(')');
						break;
					}

				case "CHAR":
					{
						sb.Append("CHAR(");
						sb.Append(length < 1 ? "2000" : Convert.ToString(length));
						sb.Append(')');
						break;
					}

				case "NCHAR":
					{
						sb.Append("NCHAR(");
						sb.Append(length < 1 ? "2000" : Convert.ToString(length));
						sb.Append(')');
						break;
					}

				case "RAW":
					{
						sb.Append("RAW(");
						sb.Append(length < 1 ? "2000" : Convert.ToString(length));
						sb.Append(')');
						break;
					}

				// DECIMAL, DEC and NUMERIC always carry both precision and scale. Invariant
				// culture keeps the numbers free of culture-specific formatting.
				case "DECIMAL":
					{
						sb.Append("DECIMAL(");
						sb.Append(Convert.ToString(precision, System.Globalization.CultureInfo.InvariantCulture));
						sb.Append(',');
						sb.Append(Convert.ToString(scale, System.Globalization.CultureInfo.InvariantCulture));
						sb.Append(')');
						break;
					}

				case "DEC":
					{
						sb.Append("DEC(");
						sb.Append(Convert.ToString(precision, System.Globalization.CultureInfo.InvariantCulture));
						sb.Append(',');
						sb.Append(Convert.ToString(scale, System.Globalization.CultureInfo.InvariantCulture));
						sb.Append(')');
						break;
					}

				// Precision 0 gives bare NUMBER. Precision 10 with scale 2 gives NUMBER(10,2),
				// scale 0 gives NUMBER(10,0), and scale -1 leaves the scale out as NUMBER(10).
				case "NUMBER":
					{
						sb.Append("NUMBER");

						if (precision > 0)
						{
							sb.Append('(');
							sb.Append(Convert.ToString(precision, System.Globalization.CultureInfo.InvariantCulture));

							if (scale > -1)
							{
								sb.Append(',');
								sb.Append(Convert.ToString(scale, System.Globalization.CultureInfo.InvariantCulture));
							}

							sb.Append(')');
						}
						break;
					}

				case "NUMERIC":
					{
						sb.Append("NUMERIC(");
						sb.Append(Convert.ToString(precision, System.Globalization.CultureInfo.InvariantCulture));
						sb.Append(',');
						sb.Append(Convert.ToString(scale, System.Globalization.CultureInfo.InvariantCulture));
						sb.Append(')');
						break;
					}

				case "DATE":
					{
						sb.Append("DATE");
						break;
					}

				case "CLOB":
					{
						sb.Append("CLOB");
						break;
					}

				case "NCLOB":
					{
						sb.Append("NCLOB");
						break;
					}

				case "XMLTYPE":
					{
						sb.Append("XMLType");
						break;
					}

				case "BLOB":
					{
						sb.Append("BLOB");
						break;
					}

				// LONG and LONG RAW are refused with a hint to convert the column to CLOB or BLOB.
				// IsCompared also excludes LONG types from comparison.
				case "LONG RAW":
				case "LONG":
					{
						throw new InvalidOperationException("OracleDialect : Type Not Supported : " + dataType.ToUpper() + " (EldeTia does not script LONG or LONG RAW; convert the column to a CLOB or BLOB)");
					}

				// These types take no size arguments and are written back upper-cased as given.
				case "INTEGER":
				case "SMALLINT":
				case "FLOAT":
				case "ROWID":
				case "INT":
				case "DOUBLE":
				case "UROWID":
				case "BINARY_FLOAT":
				case "BINARY_DOUBLE":
					{
						sb.Append(dataType.ToUpperInvariant());
						break;
					}

				// Any other type throws InvalidOperationException, which the column overload turns
				// into a ScriptingException naming the column.
				default:
					{
						throw new InvalidOperationException("OracleDialect : Type Not Supported : " + dataType.ToUpperInvariant());
					}
			}

			return sb.ToString();
		}
		#endregion
		#region "Data Conversion"

		/// <summary>
		/// Formats a large value (CLOB, NCLOB, LONG) for SQL.
		/// </summary>
		/// <param name="obj">The value to format.</param>
		/// <param name="columnDefinition">The column definition for column, optional.</param>
		/// <returns>The formatted value.</returns>
		private static string HandleLargeValue(object obj, ColumnDefinition? columnDefinition)
		{
			// Pieces are 4000 characters long, or the column's OverrideLength when that is larger.
			int maxChunkSize = 4000;

			if (columnDefinition != null && columnDefinition.OverrideLength > 4000)
			{
				maxChunkSize = columnDefinition.OverrideLength;
			}

			// Quotes are doubled before the length check, so the piece limit applies to the
			// escaped text.
			string valueString = (Convert.ToString(obj, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).Replace("'", "''");
			// The test is strictly less than. At the default limit, 3999 escaped characters stay
			// one literal, while 4000 or more are split into pieces.
			if (valueString.Length < maxChunkSize)
			{
				return "'" + valueString + "'";
			}

			// Too long for a single literal: break it into TO_CLOB pieces joined with ||.
			StringBuilder builder = new StringBuilder();
			int index = 0;

			// With no quotes and a limit of 4000, 9000 characters become three pieces of 4000,
			// 4000 and 1000, joined as TO_CLOB('…') || TO_CLOB('…') || TO_CLOB('…'). Each
			// iteration advances by the returned length.
			while (index < valueString.Length)
			{
				// Never split an escaped '' pair across a literal boundary.
				int length = EscapedChunkLength(valueString, index, maxChunkSize);

				if (index > 0)
				{
					builder.Append(" || ");
				}

				builder.Append("TO_CLOB('");
				builder.Append(valueString, index, length);
				builder.Append("')");

				index += length;
			}

			return builder.ToString();
		}

		/// <summary>
		/// The length of the longest run of <paramref name="escapedValue"/> starting at
		/// <paramref name="start"/> whose quote characters pair up, up to
		/// <paramref name="length"/> characters: a value is escaped by doubling its
		/// quotes, so an odd count of trailing quotes means a pair was cut in half.
		/// </summary>
		private static int EscapedChunkLength(string escapedValue, int start, int length)
		{
			// The final piece is returned whole, because the escaped value ends on complete quote
			// pairs.
			int chunk = Math.Min(length, escapedValue.Length - start);

			if (start + chunk == escapedValue.Length)
			{
				return chunk;
			}

			int quotes = 0;

			// Counts the run of quotes at the end of the piece. An odd run means its last quote
			// belongs to a pair continuing in the next piece. For example, a piece ending in ab'
			// followed by ' is shortened by one so the pair starts the next piece, while a piece
			// ending in '' keeps its length.
			while (quotes < chunk && escapedValue[start + chunk - 1 - quotes] == '\'')
			{
				quotes++;
			}

			return quotes % 2 == 0 ? chunk : chunk - 1;
		}

		/// <summary>
		/// Formats a value for SQL.
		/// </summary>
		/// <param name="value">The value to be formatted.</param>
		/// <param name="columnDefinition">The columns definition</param>
		/// <returns>Formatted SQL string.</returns>
		/// <exception cref="InvalidOperationException">Thrown when type is not supported.</exception>
		public static string ToEscapedString(object value, ColumnDefinition columnDefinition)
		{
			// Without a column definition, the value is formatted by the string rule of the
			// type-based overload, so it becomes quoted text.
			if (columnDefinition == null)
			{
				return ToEscapedString(value, typeof(string), null);
			}

			if (value == null)
			{
				return "NULL";
			}

			// Prefix forms are folded to one key so the switch can match them. TIMESTAMP(6) is
			// handled as TIMESTAMP, and INTERVAL DAY(2) TO SECOND(6) as INTERVAL DAY.
			string dataType = columnDefinition.DataType.ToUpperInvariant();

			if (dataType.StartsWith("INTERVAL YEAR", StringComparison.OrdinalIgnoreCase))
			{
				dataType = "INTERVAL YEAR";
			}

			if (dataType.StartsWith("INTERVAL DAY", StringComparison.OrdinalIgnoreCase))
			{
				dataType = "INTERVAL DAY";
			}

			if (dataType.StartsWith("TIMESTAMP", StringComparison.OrdinalIgnoreCase))
			{
				dataType = "TIMESTAMP";
			}

			switch (dataType)
			{
				// All character types go through HandleLargeValue, which doubles quotes and splits
				// long values into TO_CLOB pieces.
				case "VARCHAR":
				case "VARCHAR2":
				case "NVARCHAR2":
				case "CHAR":
				case "CLOB":
				case "NCHAR":
				case "NCLOB":
				{
					return HandleLargeValue(value, columnDefinition);
				}
				case "RAW":
				{
					// Bytes are written as a hex literal; any other value as text.
					if (value is not byte[] raw)
					{
						return HandleLargeValue(value, columnDefinition);
					}
					// Convert.ToHexString writes uppercase hex, so bytes 0A FF become
					// HEXTORAW('0AFF').
					return "HEXTORAW('" + Convert.ToHexString(raw) + "')";
				}
				case "BLOB":
				{
					// BLOB values must be byte arrays of at most MaxInlineBytes, or BlobLiteral
					// throws. Larger ones are meant to be routed through IsBoundBlob and
					// WriteInsertWithBlobs.
					return BlobLiteral(value);
				}
				case "XMLTYPE":
				{
					// The XML text is quoted and split like a CLOB, then passed to
					// XMLTYPE.createXML.
					return "XMLTYPE.createXML(" + HandleLargeValue(value, columnDefinition) + ")";
				}
				case "INTERVAL YEAR":
				{
					// Interval values are written inside the quotes as their invariant text,
					// without quote doubling.
					return "TO_YMINTERVAL('" + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) + "')";
				}
				case "INTERVAL DAY":
				{
					return "TO_DSINTERVAL('" + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) + "')";
				}
				case "NUMERIC":
				case "DECIMAL":
				case "INTEGER":
				case "SMALLINT":
				case "REAL":
				case "FLOAT":
				case "DEC":
				case "INT":
				case "BINARY_DOUBLE":
				case "BINARY_FLOAT":
				case "NUMBER":
				case "DOUBLE":
				{
					// Invariant culture writes a decimal 1234.5 as 1234.5 whatever the process
					// culture. The value is otherwise unquoted.
					return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
				}
				case "DATE":
				{
					// The value must be a DateTime, or the cast throws InvalidCastException.
					// Fractional seconds are dropped, since DATE holds whole seconds.
					DateTime dt = (DateTime)value;
					return "TO_DATE('" + dt.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "', 'YYYY/MM/DD HH24:MI:SS')";
				}
				case "TIMESTAMP":
				{
					DateTime timestampValue = (DateTime)value;
					StringBuilder fractionFormat = new StringBuilder();
					// The column's Scale sets how many fraction digits follow a colon. Scale 3
					// gives the pattern yyyy/MM/dd HH:mm:ss:fff, and scale 0 adds no fraction.
					for (int i = 0; i < columnDefinition.Scale; i++)
					{
						if (i == 0)
						{
							fractionFormat.Append(':');
						}
						fractionFormat.Append('f');
					}
					StringBuilder sb = new StringBuilder();
					sb.Append("TO_TIMESTAMP('");
					sb.Append(timestampValue.ToString("yyyy/MM/dd HH:mm:ss" + fractionFormat, System.Globalization.CultureInfo.InvariantCulture));
					sb.Append("', 'YYYY/MM/DD HH24:MI:SS:FF");
					sb.Append("')");

					return sb.ToString();
				}
				default:
				{
					throw new InvalidOperationException($"Column '{columnDefinition.Name}' is of type {dataType}, which EldeTia cannot script (OracleDialect : Type Not Supported : {dataType})");
				}
			}
		}

		/// <summary>
		/// Formats a value for insertion into an Oracle table by its .NET type.
		/// </summary>
		/// <param name="value">The value to format.</param>
		/// <param name="type">The type of the value.</param>
		/// <param name="columnDefinition">The columns definition</param>
		/// <returns>The formatted value.</returns>
		/// <exception cref="InvalidOperationException">If the data type is not supported or the value format is incorrect.</exception>
		public static string ToEscapedString(object value, Type type, ColumnDefinition columnDefinition)
		{
			// Dispatches on the runtime type's full name. A null value is NULL whatever the type.
			if (value == null)
			{
				return "NULL";
			}

			switch (type.FullName)
			{
				case "System.String":
				case "System.Char":
				// Char and Guid values are quoted as text, the same way strings are.
				case "System.Guid":
				{
					return HandleLargeValue(value, columnDefinition);
				}
				case "System.UInt16":
				case "System.UInt32":
				case "System.UInt64":
				case "System.Single":
				case "System.Double":
				case "System.Byte":
				case "System.SByte":
				case "System.Int16":
				case "System.Int32":
				case "System.Int64":
				case "System.Decimal":
				{
					return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
				}
				case "System.DateTime":
				{
					DateTime dt = (DateTime)value;
					// DateTime values always carry milliseconds here, unlike the column-based DATE
					// format.
					return "TO_TIMESTAMP('" + dt.ToString("yyyy/MM/dd HH:mm:ss:fff", System.Globalization.CultureInfo.InvariantCulture) + "', 'YYYY/MM/DD HH24:MI:SS:FF')";
				}
				case "System.TimeSpan":
				{
					TimeSpan ts = (TimeSpan)value;
					TimeSpan duration = ts.Duration();
					// The sign is written once and the parts come from the absolute value. The
					// fraction is the leftover ticks in seven digits. Minus 1 day 2:03:04.5
					// becomes TO_DSINTERVAL('-1 02:03:04.5000000').
					return "TO_DSINTERVAL('" + (ts < TimeSpan.Zero ? "-" : string.Empty) + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1:00}:{2:00}:{3:00}.{4:0000000}", duration.Days, duration.Hours, duration.Minutes, duration.Seconds, duration.Ticks % TimeSpan.TicksPerSecond) + "')";
				}
				case "System.Byte[]":
				{
					// Up to MaxInlineBytes bytes inline as a RAW literal; anything else goes to BlobLiteral.
					if (value is not byte[] bytes || bytes.Length < 1 || bytes.Length > MaxInlineBytes)
					{
						return BlobLiteral(value);
					}
					return "HEXTORAW('" + Convert.ToHexString(bytes) + "')";
				}
				default:
				{
					throw new InvalidOperationException("Oracle : Type Not Supported : " + type.FullName);
				}
			}
		}

		/// <summary>
		/// A BLOB of at most <see cref="MaxInlineBytes"/> bytes inlines as <c>TO_BLOB(HEXTORAW(...))</c>,
		/// or <c>EMPTY_BLOB()</c> when empty; a larger one has no SQL literal and is written by a PL/SQL block.
		/// </summary>
		private static string BlobLiteral(object value)
		{
			// Three bytes 01 02 03 become TO_BLOB(HEXTORAW('010203')).
			if (value is not byte[] bytes)
			{
				throw new InvalidOperationException("OracleDialect : a BLOB value must be bytes, not " + value.GetType().FullName);
			}
			if (bytes.Length > MaxInlineBytes)
			{
				throw new InvalidOperationException($"OracleDialect : a BLOB of {bytes.Length} bytes has no SQL literal; it is written by a PL/SQL block");
			}
			if (bytes.Length == 0)
			{
				return "EMPTY_BLOB()";
			}
			return "TO_BLOB(HEXTORAW('" + Convert.ToHexString(bytes) + "'))";
		}

		/// <summary>Whether the value is a BLOB too large for a literal, so it must be bound into an <c>EXECUTE IMMEDIATE</c> parameter.</summary>
		public static bool IsBoundBlob(object value, ColumnDefinition columnDefinition)
			=> value is byte[] bytes && bytes.Length > MaxInlineBytes
				&& columnDefinition != null && "BLOB".Equals(columnDefinition.DataType, StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Splits a BLOB into <see cref="BlockPieceBytes"/> hex pieces for a PL/SQL block to
		/// rebuild with <c>DBMS_LOB.WRITEAPPEND</c>; each piece is already its own literal.
		/// </summary>
		public static IEnumerable<(int size, string hex)> BlobPieces(byte[] bytes)
		{
			// This is an iterator, so the null check and all slicing run only when the result is
			// enumerated. 40000 bytes give pieces of 16000, 16000 and 8000, and an empty array
			// gives none.
			ArgumentNullException.ThrowIfNull(bytes);
			for (int offset = 0; offset < bytes.Length; offset += BlockPieceBytes)
			{
				int size = Math.Min(BlockPieceBytes, bytes.Length - offset);
				yield return (size, Convert.ToHexString(bytes, offset, size));
			}
		}

		/// <summary>
		/// Writes a PL/SQL block that builds the <c>INSERT</c> in a <c>CLOB</c> variable from
		/// <see cref="StatementPieceChars"/> pieces, rebuilds each BLOB in a temporary BLOB from
		/// <see cref="BlobPieces"/>, and runs the statement with <c>EXECUTE IMMEDIATE ... USING</c>
		/// the BLOBs as bind parameters.
		/// </summary>
		public static void WriteInsertWithBlobs(ISqlWriter writer, string insert, IReadOnlyList<byte[]> blobs)
		{
			// EXECUTE IMMEDIATE ... USING binds by position. The insert text must therefore hold
			// one placeholder per BLOB, in the same order as blobs.
			ArgumentNullException.ThrowIfNull(writer);
			ArgumentNullException.ThrowIfNull(insert);
			ArgumentNullException.ThrowIfNull(blobs);

			writer.WriteLine("DECLARE");
			writer.Indentation(true);
			writer.WriteLine("ds_insert CLOB;");
			// Variables are numbered from 1, so ds_b1 matches blobs[0] and the first USING
			// argument.
			for (int i = 1; i <= blobs.Count; i++)
			{
				writer.WriteLine($"ds_b{i} BLOB;");
			}
			writer.Indentation(false);
			writer.WriteLine("BEGIN");
			writer.Indentation(true);

			for (int b = 0; b < blobs.Count; b++)
			{
				string name = $"ds_b{b + 1}";
				// Each BLOB is rebuilt in a cached temporary LOB that lives for the call. Pieces
				// are appended in order, so the bytes come out in their original sequence.
				writer.WriteLine("DBMS_LOB.CREATETEMPORARY(" + name + ", TRUE, DBMS_LOB.CALL);");
				foreach (var (size, hex) in BlobPieces(blobs[b]))
				{
					writer.WriteRawLine($"DBMS_LOB.WRITEAPPEND({name}, {size.ToString(System.Globalization.CultureInfo.InvariantCulture)}, HEXTORAW('{hex}'));");
				}
			}

			writer.WriteLine("ds_insert := EMPTY_CLOB();");
			// Pieces are cut from the raw statement text, so quote doubling in each piece cannot
			// split an escaped pair.
			for (int i = 0; i < insert.Length;)
			{
				int pieces = Math.Min(StatementPieceChars, insert.Length - i);
				// A piece that would end on a high surrogate is shortened by one so the surrogate
				// pair stays together. The last piece is exempt because it ends the text.
				if (i + pieces < insert.Length && char.IsHighSurrogate(insert[i + pieces - 1]))
				{
					pieces--;
				}
				writer.WriteRawLine("ds_insert := ds_insert || TO_CLOB('" + insert.Substring(i, pieces).Replace("'", "''") + "');");
				i += pieces;
			}
			// All temporary BLOBs are passed as bind arguments in declaration order.
			writer.WriteLine("EXECUTE IMMEDIATE ds_insert USING " + string.Join(", ", Enumerable.Range(1, blobs.Count).Select(i => $"ds_b{i}")) + ";");

			writer.Indentation(false);
			writer.WriteLine("END;");
		}

		/// <summary>
		/// Determines whether the specified ColumnDefinition has a numeric data type supported by Oracle.
		/// </summary>
		/// <param name="columnDefinition">The ColumnDefinition.</param>
		/// <returns>True if the column has a numeric data type supported by Oracle, otherwise false.</returns>
		public static bool IsNumericType(ColumnDefinition columnDefinition)
		{
			// Tests only the column's own DataType, upper-cased, and ignores any override type.
			return columnDefinition.DataType.ToUpperInvariant() switch
			{
				"NUMBER" => true,
				"DOUBLE" => true,
				"NUMERIC" => true,
				"DECIMAL" => true,
				"INTEGER" => true,
				"BINARY_FLOAT" => true,
				"BINARY_DOUBLE" => true,
				"FLOAT" => true,
				"DEC" => true,
				"INT" => true,
				"SMALLINT" => true,
				"REAL" => true,
				_ => false,
			};
		}

		#endregion
		#region "Join Method"


		/// <summary>
		/// Writes a table join.
		/// </summary>
		/// <param name="tableDef">The <see cref="TableDefinition"/> representing the source table.</param>
		/// <param name="jtb">The <see cref="JoinTable"/> representing the table join.</param>
		public static void WriteJoinTable(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb)
		{
			// Filter-only joins write nothing, and neither do the joins nested under them.
			if (jtb.FilterOnly)
			{
				return;
			}

			StringBuilder sqlClause = new StringBuilder();

			// Writes INNER JOIN with the reference table's alias. Each pair compares the reference
			// column (Value) with the source column (Key). For aliases d and e this gives "d"."ID"
			// = "e"."DEPT_ID".
			sqlClause.Append("INNER JOIN ");
			if (!string.IsNullOrEmpty(jtb.RequireReferenceTable.Schema))
			{
				sqlClause.Append('"');
				sqlClause.Append(jtb.RequireReferenceTable.Schema);
				sqlClause.Append('"');
				sqlClause.Append('.');
			}
			sqlClause.Append('"');
			sqlClause.Append(jtb.RequireReferenceTable.Name);
			sqlClause.Append('"');
			sqlClause.Append(' ');
			sqlClause.Append('"');
			sqlClause.Append(jtb.RequireReferenceTable.Alias);
			sqlClause.Append('"');
			sqlClause.Append(" ON ");

			int i = 0;

			foreach (KeyValuePair<ColumnDefinition, ColumnDefinition> pair in jtb.GetJoinColumns())
			{
				if (i > 0)
				{
					sqlClause.Append(" AND ");
				}

				sqlClause.Append('"');
				sqlClause.Append(jtb.RequireReferenceTable.Alias);
				sqlClause.Append('"');
				sqlClause.Append('.');
				sqlClause.Append('"');
				sqlClause.Append(pair.Value.Name);
				sqlClause.Append('"');

				sqlClause.Append(" = ");

				sqlClause.Append('"');
				sqlClause.Append(tableDef.Alias);
				sqlClause.Append('"');
				sqlClause.Append('.');
				sqlClause.Append('"');
				sqlClause.Append(pair.Key.Name);
				sqlClause.Append('"');

				i++;
			}

			writer.WriteLine(sqlClause.ToString());

			TableDefinition joinedTableDef = jtb.RequireReferenceTable;

			// Recurses into the referenced table's own joins, skipping those whose Relationship is
			// None, so nested joins are written after their parent.
			foreach (JoinTable jt in joinedTableDef.RequireTable.JoinTables)
			{
				if (!jt.Relationship.Equals(Relationship.None))
				{
					WriteJoinTable(writer, joinedTableDef, jt);
				}
			}
		}

		/// <summary>
		/// Writes a table join filter.
		/// </summary>
		/// <param name="tableDef">The <see cref="TableDefinition"/> representing the source table.</param>
		/// <param name="jtb">The <see cref="JoinTable"/> representing the table join.</param>
		/// <param name="hasWhereClause">Boolean to determine if a where clause has been started; it is set once this or a nested join writes one.</param>
		public static void WriteJoinFilter(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb, ref bool hasWhereClause)
		{
			// The ref flag is shared through the recursion. Only the first filter in the whole
			// join tree opens with WHERE, and every later one uses AND.
			StringBuilder sqlClause = new StringBuilder();

			foreach (Filter filter in jtb.RequireReferenceTable.RequireTable.Filters)
			{
				sqlClause.Clear();

				if (!hasWhereClause)
				{
					sqlClause.Append("WHERE ");
					hasWhereClause = true;
				}
				else
				{
					sqlClause.Append("AND ");
				}

				// The criterion opens with its own AND, which gives way to the WHERE or AND above.
				sqlClause.Append(OracleQueryHelper.GetFilterCriterion(jtb.RequireReferenceTable, filter).Trim().Substring(4));

				writer.WriteLine(sqlClause.ToString());
			}

			TableDefinition joinedTableDef = jtb.RequireReferenceTable;

			// Recurses into the referenced table's joins. Whether it recurses is decided by the
			// current join's FilterOnly flag.
			foreach (JoinTable jt in joinedTableDef.RequireTable.JoinTables)
			{
				if (!jtb.FilterOnly)
				{
					WriteJoinFilter(writer, joinedTableDef, jt, ref hasWhereClause);
				}
			}
		}

		#endregion

		/// <summary>
		/// Builds a select list of the compared columns, using the override type when it differs
		/// (case-sensitive) from the real type. Date and datetime values become text through
		/// TO_CHAR, and other overridden types are cast. Each wrapped expression is aliased back to
		/// the column name. For prefix s and AMT NUMBER overridden to VARCHAR2(20) the item is
		/// CAST("s"."AMT" AS VARCHAR2(20)) AS "AMT".
		/// </summary>
		public static string GenerateUpdateColumnCriteria(string prefix, ColumnDefinition[] columnDefinitions)
		{
			StringBuilder sb = new StringBuilder();

			bool first = true;

			for (int i = 0; i < columnDefinitions.Length; i++)
			{
				if (IsCompared(columnDefinitions[i]))
				{
					if (!first)
					{
						sb.Append(", ");
					}
					else
					{
						first = false;
					}

					bool wrap = false;
					bool cast = false;

					string typeToUse = columnDefinitions[i].DataType;

					string? overrideTypeToUse = columnDefinitions[i].OverrideDataType;

					if (overrideTypeToUse != null && overrideTypeToUse.Length > 0 && !overrideTypeToUse.Equals(typeToUse))
					{
						typeToUse = overrideTypeToUse;
						cast = true;
					}

					// The datetime check comes first, so a type matching both helpers gets the
					// mask with fractional seconds.
					if (OracleDataTypeHelper.IsDateTimeType(typeToUse))
					{
						sb.Append("TO_CHAR(");
						wrap = true;
					}
					else if (OracleDataTypeHelper.IsDateType(typeToUse))
					{
						sb.Append("TO_CHAR(");
						wrap = true;
					}
					else if (cast)
					{
						sb.Append("CAST(");
						wrap = true;
					}

					sb.Append('"');
					sb.Append(prefix);
					sb.Append("\".\"");
					sb.Append(columnDefinitions[i].Name);
					sb.Append('"');

					if (OracleDataTypeHelper.IsDateTimeType(typeToUse))
					{
						sb.Append(",'YYYY/MM/DD HH24:MI:SS:FF')");
					}
					else if (OracleDataTypeHelper.IsDateType(typeToUse))
					{
						sb.Append(",'YYYY/MM/DD HH24:MI:SS')");
					}
					else if (cast)
					{
						sb.Append(" AS ");
						sb.Append(GetDataTypeSql(columnDefinitions[i], true));
						sb.Append(')');
					}

					if (wrap)
					{
						sb.Append(" AS \"");
						sb.Append(columnDefinitions[i].Name);
						sb.Append('"');
					}
				}
			}

			return sb.ToString();
		}
	}
}

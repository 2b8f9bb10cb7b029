namespace EldeTia.SqlServer.Scripting.Helpers
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Text;
	using System.Text.Encodings.Web;
	using System.Text.Json;
	using System.Text.RegularExpressions;

	using EldeTia.Common.Logging;
	using EldeTia.Database;
	using EldeTia.Database.DataScripter.Interfaces;
	using EldeTia.Database.Exceptions;
	using EldeTia.Database.Model;
	using EldeTia.LicenseManager;
	using EldeTia.Templates.Database;
	using EldeTia.Templates.Model;

	using Microsoft.Data.SqlClient;
	using Microsoft.Extensions.Logging;

	/// <summary>
	/// Class providing some common functions used by both the Metadata
	/// and Changeset script generators.
	/// </summary>
	public static class MicrosoftGeneralScript
	{
		#region Instances ( "Global" variables )

		private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

		#endregion

		#region BeginScript, EndScript

		private static void WriteNotice(
			ISqlWriter writer,
			string environment,
			ScriptMetadata metadata,
			bool isRollbackScript,
			string? licensedTo)
		{
			// Allow caller to override the licensedTo value with our License class data
			string licNoticeTo = licensedTo ?? License.Instance.LicensedTo;

			// Non-indented JSON keeps the metadata on a single line, so all of it stays behind the
			// "-- " prefix. Relaxed escaping leaves non-ASCII and HTML characters as they are.
			var jsonSerializerOptions = new JsonSerializerOptions
			{
				WriteIndented = false,
				Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
			};
			string strMetadataJson = JsonSerializer.Serialize(metadata, jsonSerializerOptions);

			if (isRollbackScript)
			{
				writer.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
				writer.WriteRawLine("-- Metadata: " + strMetadataJson);
				writer.WriteLine("-- Generated: " + DateTime.UtcNow.ToString(CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern));
				writer.WriteLine("-- Environment: " + environment);
			}
			else
			{
				writer.WriteLine("-- =================================================================================");
				writer.WriteRawLine("-- Metadata: " + strMetadataJson);
			}

			writer.WriteLine("-- Copyright: Example Vendor Inc, All rights reserved");

			if (string.IsNullOrEmpty(licNoticeTo))
			{
				writer.WriteLine("-- License: Demo - Not permitted for commercial use");
			}
			else
			{
				writer.WriteLine("-- License: " + licNoticeTo);
			}

			writer.WriteLine("-- =================================================================================");
		}

		public static void BeginScript(
			   ISqlWriter writer,
			   List<Option> options,
			   SqlConnectionStringBuilder sqlConnectionStringBuilder,
			   ScriptMetadata metadata,
			   string databaseName,
			   MicrosoftDataScriptOptions scriptOptions,
			   string? licensedTo)
		{
			// Shown only in the reversal header.
			string environment = sqlConnectionStringBuilder.DataSource + ":" + sqlConnectionStringBuilder.InitialCatalog;

			WriteNotice(writer, environment, metadata, scriptOptions.IsRollbackScript, licensedTo);

			foreach (var option in options)
			{
				if (option.Name.ToLowerInvariant() == "includedatabasecontext")
				{
					// An unparsable value leaves includeDbContext false, so no USE is written.
					// Names match case-insensitively, and every matching option is processed.
					bool.TryParse(option.Value, out bool includeDbContext);
					if (includeDbContext)
					{
						if (string.IsNullOrWhiteSpace(databaseName))
						{
							// Doubling ] escapes a closing bracket inside the identifier. An empty
							// or blank databaseName falls back to the connection's catalog.
							writer.WriteLine("USE [" + sqlConnectionStringBuilder.InitialCatalog.Replace("]", "]]") + "]");
						}
						else
						{
							writer.WriteLine("USE [" + databaseName.Replace("]", "]]") + "]");
						}

						// USE and GO are emitted before BEGIN because a batch separator cannot
						// appear inside the BEGIN...END block.
						writer.WriteLine("GO");
						writer.WriteLine();
					}
				}
			}

			// Write out BEGIN
			writer.WriteLine("BEGIN");
			writer.WriteLine();
			// Paired with Indentation(false) in EndScript, so every BeginScript needs a matching
			// EndScript.
			writer.Indentation(true);

			// Write out option statements if any where found
			if (options.Any())
			{
				foreach (var option in options)
				{
					// The context option is handled above. All other options are written verbatim
					// as SET name value.
					if (option.Name.ToLowerInvariant() != "includedatabasecontext")
					{
						writer.WriteLine($"SET {option.Name} {option.Value};");
					}
				}

				writer.WriteLine();
			}
		}

		public static void EndScript(ISqlWriter writer, bool includeHash)
		{
			if (includeHash)
			{
				// The token is written literally. No hash value is computed or substituted here.
				writer.WriteLine("PRINT 'INFO: Script Hash : ${ELDETIA_HASHCODE}'");
				writer.WriteLine();
			}

			// Close off the transaction
			writer.Indentation(false);
			writer.WriteLine("END");
		}

		public static void WriteStartedScriptMessage(ISqlWriter writer, string category, string filename)
		{
			var sb = new StringBuilder();
			sb.Append("PRINT 'INFO: Started Script : ");
			sb.Append(category);
			sb.Append('.');
			sb.Append(filename);
			// CONVERT style 121 yields exactly 23 characters, which is why VARCHAR(23) fits.
			sb.Append(" : ' + CONVERT(VARCHAR(23), GETDATE(), 121);");
			writer.WriteLine(sb.ToString());
		}

		public static void WriteFinishedScriptMessage(ISqlWriter writer, string category, string filename, bool includeHash)
		{
			var sb = new StringBuilder();
			sb.Append("PRINT 'INFO: Finished Script : ");
			sb.Append(category);
			sb.Append('.');
			sb.Append(filename);
			sb.Append(" : ' + CONVERT(VARCHAR(23), GETDATE(), 121);");
			writer.WriteLine(sb.ToString());

			if (includeHash)
			{
				writer.WriteLine("PRINT 'INFO: Script Hash : ${ELDETIA_HASHCODE}'");
			}
		}

		public static void WriteTableTitle(ISqlWriter writer, string schema, string table)
		{
			writer.WriteLine("-- =================================================================================");

			var sb = new StringBuilder();
			sb.Append("-- TABLE : [");
			// With no schema the title shows only [table].
			if (!string.IsNullOrEmpty(schema))
			{
				sb.Append(schema);
				sb.Append("].[");
			}

			sb.Append(table);
			sb.Append(']');
			writer.WriteLine(sb.ToString());

			writer.WriteLine("-- =================================================================================");
			writer.WriteLine(string.Empty);
		}
		#endregion

		#region Setup and Teardown Processing

		/// <summary>
		/// Without a writer only build-time steps run, and deploy-time steps are skipped.
		/// </summary>
		public static void ProcessSetups(
			List<StateSetUp> setups, Dictionary<string, string> variables,
			IRowDataSource source)
		{
			// Delegates to the writer-aware path with no writer.
			ProcessSetups(writer: null, setups, variables, source);
		}

		/// <summary>
		/// Runs build-time setups against the source database and, if a writer is supplied,
		/// emits deploy-time setups into the output script.
		/// </summary>
		public static void ProcessSetups(
			ISqlWriter? writer,
			List<StateSetUp> setups, Dictionary<string, string> variables,
			IRowDataSource source)
		{
			foreach (var setup in setups)
			{
				var statement = setup.Setup;
				// A step with no statement is skipped for both build and deploy.
				if (statement == null)
				{
					continue;
				}

				// A step may be both build-time and deploy-time. Only the build-time run gets
				// variable substitution; the deploy-time text is written exactly as stored.
				if (setup.BuildTime)
				{
					source.ExecuteBuildTimeStatement(SubstituteVariables(statement, variables));
				}

				if (setup.DeployTime && writer != null)
				{
					// Every line ending style is accepted. Trimming drops the statement's own
					// indentation and trailing spaces.
					var lines = Regex.Split(statement, "\r\n|\r|\n");
					foreach (var line in lines)
					{
						writer.WriteLine(line.Trim());
					}

					writer.WriteLine(string.Empty);
				}
			}
		}

		public static void ProcessTearDowns(
			List<StateTearDown> teardowns,
			Dictionary<string, string> variables,
			IRowDataSource source)
		{
			// Delegates to the writer-aware path with no writer.
			ProcessTearDowns(writer: null, teardowns, variables, source);
		}

		/// <summary>
		/// Runs build-time teardowns against the source database and, if a writer is supplied,
		/// emits deploy-time teardowns into the output script.
		/// </summary>
		public static void ProcessTearDowns(
			ISqlWriter? writer,
			List<StateTearDown> teardowns,
			Dictionary<string, string> variables,
			IRowDataSource source)
		{
			foreach (var teardown in teardowns)
			{
				var statement = teardown.TearDown;
				if (statement == null)
				{
					continue;
				}

				if (teardown.BuildTime)
				{
					source.ExecuteBuildTimeStatement(SubstituteVariables(statement, variables));
				}

				if (teardown.DeployTime && writer != null)
				{
					var lines = Regex.Split(statement, "\r\n|\r|\n");
					foreach (var line in lines)
					{
						writer.WriteLine(line.Trim());
					}

					writer.WriteLine(string.Empty);
				}
			}
		}

		/// <summary>
		/// Replaces all occurrences of variables in sql with their corresponding value in the variables collection, doubling single quotes in the values
		/// </summary>
		private static string SubstituteVariables(string sql, Dictionary<string, string> variables)
		{
			// Keys are replaced as literal text in dictionary order, so a substituted value that
			// contains a later key is replaced again. A null value is skipped and its key stays in
			// the SQL. Example: it's becomes it''s.
			var sqlsb = new StringBuilder(sql);
			if (variables != null)
			{
				foreach (var kvp in variables)
				{
					var varValue = kvp.Value?.Replace("'", "''");

					if (varValue is not null)
					{
						sqlsb.Replace(kvp.Key, varValue);
					}
				}
			}

			return sqlsb.ToString();
		}
		#endregion

		#region Temporary Tables

		/// <summary>
		/// Write out table variable
		/// </summary>
		public static void WriteTempTable(
			ISqlWriter writer,
			TableDefinition tableDefinition,
			bool changeset = false)
		{
			var sb = new StringBuilder();

			sb.Append("DECLARE @");
			sb.Append(tableDefinition.TableAlias);
			sb.Append(" TABLE(");

			bool first = true;
			foreach (var column in tableDefinition.ColumnDefinitions)
			{
				// Excluded and computed columns are never declared.
				if (column.Include && !column.IsComputed)
				{
					if (!first)
					{
						sb.Append(", ");
					}
					else
					{
						first = false;
					}

					sb.Append('[');
					sb.Append(column.Name);
					sb.Append(']');
					sb.Append(' ');
					sb.Append(GetDataTypeSql(column));
				}
			}

			// Need to consider any NON identity keys inclduded in the FKs of JoinTables as columns ARE REQUIRED IN TABLE VARIABLES TO FILL THE GAPS
			// Need to consider any FKs from joins (target tables) for example categories table will need columnsgroups_id column
			foreach (var joinTable in tableDefinition.RequireTable.JoinTables)
			{
				foreach (var column in joinTable.GetJoinColumns())
				{
					// The target column should always be a primary key
					if (column.Value.Transient)
					{
						//
						// This type of join can occur when mapping primary keys in the join table.
						//
						// This will occur when the joiner's column is an alt key and the joinee's column is not null.
						//
						// As this is a strange scenario it is not documented here:
						// but here is an example of something similar in TSQL, but the alt keys are not null!
						//
						// UPDATE [columns]
						// SET [columns].[columngroup_id] =
						// (SELECT [columngroup_id] FROM [columngroup]
						// WHERE [columngroup].[name] = [columns].[columngroup_name]),
						//
						// [columns].[columngroup_name] = null
						// WHERE [columngroup_name] is not null

						// Add a field in the target to hold the value until merge
						foreach (var col in joinTable.RequireReferenceTable.GetAlternativeKeyDefinitions())
						{
							// Each alternative key of the referenced table gets a holding column
							// named alias_column. Example: alias cg and key name give [cg_name].
							sb.Append(", ");
							sb.Append('[');

							sb.Append(joinTable.RequireReferenceTable.Alias);
							sb.Append('_');

							sb.Append(col.Name);
							sb.Append(']');
							sb.Append(' ');
							sb.Append(GetDataTypeSql(col));
						}
					}
				}
			}

			foreach (var column in tableDefinition.ColumnDefinitions)
			{
				if (column.HasLookup)
				{
					foreach (var lookup in column.Lookups)
					{
						var tableLookupDef = lookup.RequireLookupTableDefinition;

						// Add a field in the target columns to hold the value of each criteria
						foreach (var cr in lookup.Criterias)
						{
							// One holding column per lookup criterion, named
							// lookupAlias_criterionColumn and typed from the lookup table's
							// definition.
							sb.Append(", ");
							sb.Append('[');
							sb.Append(lookup.TableAlias);
							sb.Append('_');
							sb.Append(cr.Column);
							sb.Append(']');
							sb.Append(' ');

							var columnDefinition = tableLookupDef.GetColumnDefinition(cr.Column);
							sb.Append(GetDataTypeSql(columnDefinition));
						}
					}
				}
			}

			// The changeset tracking columns always come last in the declaration.
			if (changeset)
			{
				sb.Append(", [");
				sb.Append("DS_CHANGESET_ROW");
				sb.Append("] VARCHAR(6), [");
				sb.Append("DS_CHANGESET_CHANGE");
				sb.Append("] INT");
			}

			sb.Append(");");

			writer.WriteLine(sb.ToString());
		}
		public static string GetDataTypeSql(ColumnDefinition column, bool overrideType = false)
		{
			// Get type info
			string dataType;
			int length;
			decimal precision;
			decimal scale;

			if (column is null)
			{
				string msg = "Unable to determine the column (null)";
				Log.LogError(msg);
				throw new ScriptingException(msg);
			}

#pragma warning disable CS0612 // Type or member is obsolete
			// Override values are used only when requested and a non-empty override type exists.
			// Length, precision and scale are then all taken from the override.
			if (overrideType && !string.IsNullOrEmpty(column.OverrideDataType))
			{
				dataType = column.OverrideDataType;
				length = column.OverrideLength;
				precision = column.OverridePrecision;
				scale = column.OverrideScale;
			}
			else
			{
				dataType = column.DataType;
				length = column.Length;
				precision = column.Precision;
				scale = column.Scale;
			}
#pragma warning restore CS0612

			// A blank type throws rather than emitting an invalid declaration.
			if (string.IsNullOrWhiteSpace(dataType))
			{
				string msg2 = $"Column '{column?.Name}' has no data type: the template declares it, but the database table does not have it";
				Log.LogError(msg2);
				throw new ScriptingException(msg2);
			}

			// Get SQL
			var sql = GetDataTypeSql(dataType, length, precision, scale);

			return sql;
		}

		/// <summary>
		/// Returns the array of columns to use as merge keys for data for a table
		/// </summary>
		public static ColumnDefinition[] GetMergeKeys(TableDefinition tableDef)
		{
			var altKeys = tableDef.GetAlternativeKeyDefinitions();
			// Primary keys are used when the table has no alternative keys or when primary-key
			// merge is forced.
			if (altKeys.Length == 0 || tableDef.RequireTable.PrimaryKeyMerge)
			{
				return tableDef.GetPrimaryKeyDefinitions();
			}
			else
			{
				return altKeys;
			}
		}

		public static bool JoinsCaseSensitively(ColumnDefinition column)
		{
			// True only with no explicit collation, the flag set and a string type. An explicit
			// collation always wins.
			return string.IsNullOrWhiteSpace(column.Collation) && column.CaseSensitive && IsStringType(column);
		}

		public static string GetMergeOnJoin(TableDefinition tableDef, string srcPrefix, string tgtPrefix)
		{
			var sb = new StringBuilder();

			// if there are any alternative keys and key merge has not been forced then use those columns for join, otherwise use primary keys
			var altKeys = tableDef.GetAlternativeKeyDefinitions();
			// Uses the same rule as GetMergeKeys, and both must stay in step. With no keys at all
			// the result is an empty string.
			if (altKeys.Count() > 0 && !tableDef.RequireTable.PrimaryKeyMerge)
			{
				//
				// Note: Need to compensate for the use of the 'case sensitive' flag at the column level
				// This means any char, varachar, text etc should have a SQL Serve Latin1_General_CS_AS collation applied on the join comparison
				// If the core SQL server instance has a case insensitive collation, this allows us to force collation sensitive joins on demand
				//

				for (int i = 0; i < altKeys.Length; i++)
				{
					if (i > 0)
					{
						sb.Append(" AND ");
					}

					sb.Append('[');
					sb.Append(srcPrefix);
					sb.Append("].[");
					sb.Append(altKeys[i].Name);
					sb.Append(']');

					// An explicit collation takes precedence over the CaseSensitive flag.
					if (!string.IsNullOrWhiteSpace(altKeys[i].Collation))
					{
						sb.Append(" COLLATE ");
						sb.Append(altKeys[i].Collation);
					}
					else if (altKeys[i].CaseSensitive && IsStringType(altKeys[i]) && IsStringType(altKeys[i]))
					{
						// Forces a case-sensitive comparison whatever the server or database
						// default collation is. Example: "[s].[code] COLLATE Latin1_General_CS_AS
						// = [t].[code] COLLATE Latin1_General_CS_AS".
						sb.Append(" COLLATE Latin1_General_CS_AS");
					}

					sb.Append(" = [");
					sb.Append(tgtPrefix);
					sb.Append("].[");
					sb.Append(altKeys[i].Name);
					sb.Append(']');

					if (!string.IsNullOrWhiteSpace(altKeys[i].Collation) && IsStringType(altKeys[i]))
					{
						sb.Append(" COLLATE ");
						sb.Append(altKeys[i].Collation);
					}
					else if (altKeys[i].CaseSensitive && IsStringType(altKeys[i]))
					{
						sb.Append(" COLLATE Latin1_General_CS_AS");
					}
				}
			}
			else
			{
				var priKeys = tableDef.GetPrimaryKeyDefinitions();
				for (int i = 0; i < priKeys.Length; i++)
				{
					if (i > 0)
					{
						sb.Append(" AND ");
					}

					sb.Append('[');
					sb.Append(srcPrefix);
					sb.Append("].[");
					sb.Append(priKeys[i].Name);
					sb.Append(']');

					if (!string.IsNullOrWhiteSpace(priKeys[i].Collation) && IsStringType(priKeys[i]))
					{
						sb.Append(" COLLATE ");
						sb.Append(priKeys[i].Collation);
					}
					else if (priKeys[i].CaseSensitive && IsStringType(priKeys[i]))
					{
						sb.Append(" COLLATE Latin1_General_CS_AS");
					}

					sb.Append(" = [");
					sb.Append(tgtPrefix);
					sb.Append("].[");
					sb.Append(priKeys[i].Name);
					sb.Append(']');

					if (!string.IsNullOrWhiteSpace(priKeys[i].Collation) && IsStringType(priKeys[i]))
					{
						sb.Append(" COLLATE ");
						sb.Append(priKeys[i].Collation);
					}
					else if (priKeys[i].CaseSensitive && IsStringType(priKeys[i]))
					{
						sb.Append(" COLLATE Latin1_General_CS_AS");
					}
				}
			}

			return sb.ToString();
		}

		public static string GetDataTypeSql(string dataType, int length, decimal precision, decimal scale)
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(dataType);

			var sb = new StringBuilder();

			switch (dataType.ToUpper())
			{
				case "VARCHAR":
					sb.Append("VARCHAR(");
					// A length below 1 means MAX, covering SQL Server's -1 for MAX columns and
					// also 0. CHAR and NCHAR take the length as given.
					sb.Append(length < 1 ? "MAX" : Convert.ToString(length));
					sb.Append(')');
					break;

				case "NVARCHAR":
					sb.Append("NVARCHAR(");
					sb.Append(length < 1 ? "MAX" : Convert.ToString(length));
					sb.Append(')');
					break;

				case "CHAR":
					sb.Append("CHAR(");
					sb.Append(Convert.ToString(length));
					sb.Append(')');
					break;

				case "NCHAR":
					sb.Append("NCHAR(");
					sb.Append(Convert.ToString(length));
					sb.Append(')');
					break;

				case "DECIMAL":
					sb.Append("DECIMAL(");
					// Invariant formatting keeps the comma separator unambiguous. Example: 18 and
					// 2 give DECIMAL(18,2).
					sb.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
					sb.Append(',');
					sb.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
					sb.Append(')');
					break;

				case "NUMERIC":
					sb.Append("NUMERIC(");
					sb.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
					sb.Append(',');
					sb.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
					sb.Append(')');
					break;

				case "TEXT":
					sb.Append("TEXT");
					break;

				case "NTEXT":
					sb.Append("NTEXT");
					break;

				case "XML":
					sb.Append("XML");
					break;

				// Date and time columns are held as text in the table variable. Each width is the
				// length of the literal ToEscapedString writes: DATETIME "yyyy/MM/dd HH:mm:ss:fff"
				// is 23 characters, DATETIME2 with seven fraction digits is 27, DATE is 10 and
				// TIME "hh:mm:ss.fffffff" is 16. Change a width and its format string together.
				case "DATETIME":
					sb.Append("VARCHAR(23)");
					break;

				case "DATETIME2":
					sb.Append("VARCHAR(27)");
					break;

				case "SMALLDATETIME":
					sb.Append("VARCHAR(19)");
					break;

				case "DATE":
					sb.Append("VARCHAR(10)");
					break;

				case "TIME":
					sb.Append("VARCHAR(16)");
					break;

				case "TINYINT":
				case "SMALLINT":
				case "REAL":
				case "MONEY":
				case "FLOAT":
				case "INT":
				case "BIT":
				case "SMALLMONEY":
				case "BIGINT":
					sb.Append(dataType.ToUpper());
					break;

				default:
					// Any type not listed, such as UNIQUEIDENTIFIER or VARBINARY, throws.
					throw new InvalidOperationException("SqlServerDialect : Type Not Supported : " + dataType.ToUpper());
			}

			return sb.ToString();
		}
		#endregion

		#region Scripting Methods

		public static string ToEscapedString(object value, string type)
		{
			// Null becomes the unquoted keyword NULL, not a quoted string.
			if (value == null)
			{
				return "NULL";
			}

			switch (type.ToUpper())
			{
				case "VARCHAR":
				case "CHAR":
				case "TEXT":
					// Embedded quotes are doubled. Example: it's gives 'it''s'.
					return "'" + (Convert.ToString(value) ?? string.Empty).Replace("'", "''") + "'";

				case "NVARCHAR":
				case "NCHAR":
				case "NTEXT":
				case "XML":
					return UnicodeLiteral(value);

				case "BIT":
					return BitLiteral(value);

				case "TINYINT":
				case "DECIMAL":
				case "NUMERIC":
				case "REAL":
				case "SMALLINT":
				case "MONEY":
				case "FLOAT":
				case "INT":
				case "SMALLMONEY":
				case "BIGINT":
					return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

				case "TIME":
					// These casts require the boxed value to be exactly TimeSpan or DateTime. Any
					// other runtime type throws InvalidCastException.
					var timeSpan = (TimeSpan)value;
					return "'" + timeSpan.ToString("hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture) + "'";

				case "DATE":
					var dt = (DateTime)value;
					return "'" + dt.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + "'";

				case "DATETIME":
					var dt2 = (DateTime)value;
					return "'" + dt2.ToString("yyyy/MM/dd HH:mm:ss:fff", CultureInfo.InvariantCulture) + "'";

				case "DATETIME2":
					var dt3 = (DateTime)value;
					return "'" + dt3.ToString("yyyy/MM/dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "'";

				case "SMALLDATETIME":
					var dt4 = (DateTime)value;
					return "'" + dt4.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture) + "'";

				default:
					throw new InvalidOperationException("SqlServerDialect : Type Not Supported : " + type.ToUpper());
			}
		}

		public static string ToEscapedString(object value, ColumnDefinition columnDefinition)
		{
			if (columnDefinition == null)
			{
				// With no column definition the value is rendered as a string literal.
				return ToEscapedString(value, typeof(string));
			}
			else
			{
				return ToEscapedString(value, columnDefinition.DataType);
			}
		}

		public static string ToEscapedString(object value, Type type)
		{
			if (value == null)
			{
				return "NULL";
			}

			switch (type.FullName)
			{
				case "System.String":
					return UnicodeLiteral(value);

				case "System.Boolean":
					return BitLiteral(value);

				case "System.Char":
				case "System.Guid":
					return "'" + (Convert.ToString(value) ?? string.Empty).Replace("'", "''") + "'";

				case "System.UInt16":
				case "System.UInt32":
				case "System.UInt64":
				case "System.Single":
				case "System.Double":
				case "System.Decimal":
				case "System.Byte":
				case "System.SByte":
				case "System.Int16":
				case "System.Int32":
				case "System.Int64":
					return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

				case "System.DateTime":
					var dt = (DateTime)value;
					return "'" + dt.ToString("yyyy/MM/dd HH:mm:ss:fff", CultureInfo.InvariantCulture) + "'";

				case "System.TimeSpan":
					var ts = (TimeSpan)value;
					return "'" + ts.ToString("hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture) + "'";

				default:
					throw new InvalidOperationException("SqlServerDialect : Type Not Supported : " + type.FullName);
			}
		}

		/// <summary>
		/// Builds a Unicode (N'...') string literal. When the value contains non-ASCII text,
		/// the literal gets the "N" prefix; otherwise the plain code-page form is returned.
		/// Embedded single quotes are doubled.
		/// </summary>
		private static string UnicodeLiteral(object value)
		{
			var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
			var escaped = "'" + text.Replace("'", "''") + "'";

			// Any character above 127 adds the N prefix. Example: café gives N'café', while abc
			// gives 'abc'.
			return text.Any(c => c > 127)
				? "N" + escaped
				: escaped;
		}

		/// <summary>
		/// Renders a bit value as SQL Server's boolean literal, 1 or 0. The
		/// string form is parsed so text "true"/"false" converts as well.
		/// </summary>
		private static string BitLiteral(object value)
		{
			// bool.TryParse ignores case, so "TRUE" gives 1. Other values, including strings such
			// as "yes", pass through as invariant text without quotes.
			return value switch
			{
				bool b => b ? "1" : "0",
				string s when bool.TryParse(s, out var b) => b ? "1" : "0",
				_ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
			};
		}

		public static bool IsStringType(ColumnDefinition columnDefinition)
		{
			// XML is not counted as a string, so it never receives a COLLATE clause.
			switch (columnDefinition.DataType.ToUpper())
			{
				case "VARCHAR":
				case "NVARCHAR":
				case "CHAR":
				case "NCHAR":
				case "TEXT":
				case "NTEXT":
					return true;
				default:
					return false;
			}
		}

		public static bool IsNumericType(ColumnDefinition columnDefinition)
		{
			// BIT counts as numeric.
			switch (columnDefinition.DataType.ToUpper())
			{
				case "MONEY":
				case "FLOAT":
				case "SMALLMONEY":
				case "INT":
				case "BIT":
				case "BIGINT":
				case "SMALLINT":
				case "TINYINT":
				case "DECIMAL":
				case "NUMERIC":
				case "REAL":
					return true;

				default:
					return false;
			}
		}
		#endregion

		/// <summary>
		/// Writes out data join table
		/// </summary>
		public static void WriteJoinTable(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb)
		{
			// A filter-only join writes nothing and does not recurse.
			if (!jtb.FilterOnly)
			{
				//INNER JOIN [colors] [prefix1_1] ON [prefix1_1].[id] = [prefix2].[color_id]

				var sb = new StringBuilder();
				sb.Append("INNER JOIN ");
				if (!string.IsNullOrEmpty(jtb.RequireReferenceTable.Schema))
				{
					sb.Append('[');
					sb.Append(jtb.RequireReferenceTable.Schema);
					sb.Append(']');
					sb.Append('.');
				}

				sb.Append('[');
				sb.Append(jtb.RequireReferenceTable.Name);
				sb.Append(']');
				sb.Append(' ');

				sb.Append('[');
				sb.Append(jtb.RequireReferenceTable.Alias);
				sb.Append(']');

				sb.Append(" ON ");
				int i = 0;
				foreach (var col in jtb.GetJoinColumns())
				{
					if (i > 0)
					{
						sb.Append(" AND ");
					}

					// Target Table Data and Required flag filter
					sb.Append('[');
					// The reference table's column (Value) is compared with the source table's
					// column (Key).
					sb.Append(jtb.RequireReferenceTable.Alias);
					sb.Append(']');
					sb.Append('.');
					sb.Append('[');
					sb.Append(col.Value.Name);
					sb.Append(']');

					sb.Append(" = ");

					// Source Table Data filter
					sb.Append('[');
					sb.Append(tableDef.Alias);
					sb.Append(']');
					sb.Append('.');
					sb.Append('[');
					sb.Append(col.Key.Name);
					sb.Append(']');
					i++;
				}

				writer.WriteLine(sb.ToString());

				// Do for any further fk_joins defined here... complicated by the fact that the further joins could be from Source or Target Table
				var refTable = jtb.RequireReferenceTable;
				foreach (var jtb2 in refTable.RequireTable.JoinTables)
				{
					// Joins of kind ReferencedBy are not followed.
					if (!jtb2.Relationship.Equals(Relationship.ReferencedBy))
					{
						WriteJoinTable(writer, refTable, jtb2);
					}
				}
			}
		}

		/// <summary>
		/// Writes out data join table conditions ... and allows optional inclusion of transaction markers
		/// </summary>
		public static bool WriteJoinFilter(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb, bool hasWhereClause)
		{
			// Write Filter Criterion
			var sb = new StringBuilder();
			foreach (var filter in jtb.RequireReferenceTable.RequireTable.Filters)
			{
				(var actualsql, hasWhereClause) = MicrosoftQueryHelper.GetFilterCriterion(jtb.RequireReferenceTable, filter, hasWhereClause);
				sb.Append(actualsql);
			}

			if (sb.Length > 0)
			{
				writer.WriteLine(sb.ToString());
			}

			// Do for any further fk_joins defined here... complicated by the fact that the further joins could be from Source or Target Table
			var refTable = jtb.RequireReferenceTable;
			foreach (var jtb1 in refTable.RequireTable.JoinTables)
			{
				// The referenced table's joins are followed only when this join is not
				// filter-only. Its own filters are written either way.
				if (!jtb.FilterOnly)
				{
					hasWhereClause = WriteJoinFilter(writer, refTable, jtb1, hasWhereClause);
				}
			}

			return hasWhereClause;
		}

		public static string GenerateUpdateColumnCriteria(string prefix, ColumnDefinition[] columnDefinitions)
		{
			var sb = new StringBuilder();

			var first = true;
			for (int i = 0; i < columnDefinitions.Length; i++)
			{
				// Computed columns and columns without UpdateTrigger are left out entirely.
				if (!columnDefinitions[i].IsComputed && columnDefinitions[i].UpdateTrigger)
				{
					if (!first)
					{
						sb.Append(", ");
					}
					else
					{
						first = false;
					}

					bool action = false;
					bool overrideTypeIsPresent = false;

					string currentDataType = columnDefinitions[i].DataType;
#pragma warning disable CS0618 // Type or member is obsolete
					string overrideDataType = columnDefinitions[i].OverrideDataType;
#pragma warning restore CS0618
					// An override counts only when it is non-empty and differs from DataType. The
					// comparison is ordinal, so "int" against "INT" still counts as an override
					// and produces a CAST.
					if (overrideDataType is not null && overrideDataType.Length > 0 && !overrideDataType.Equals(currentDataType))
					{
						currentDataType = overrideDataType;
						overrideTypeIsPresent = true;
					}

					// CONVERT turns a text date/time value into a real date/time type;
					// CAST applies an override data type to the column value.
					if (SqlServerDataTypeHelper.IsDateTimeType(currentDataType))
					{
						// CONVERT(DATETIME,...
						sb.Append("CONVERT(DATETIME,");
						action = true;
					}
					else if (SqlServerDataTypeHelper.IsDateTime2Type(currentDataType))
					{
						// CONVERT(DATETIME2,...
						sb.Append("CONVERT(DATETIME2,");
						action = true;
					}
					else if (SqlServerDataTypeHelper.IsDateType(currentDataType))
					{
						// CONVERT(DATE,...
						sb.Append("CONVERT(DATE,");
						action = true;
					}
					else if (SqlServerDataTypeHelper.IsTimeType(currentDataType))
					{
						// CONVERT(TIME,...
						sb.Append("CONVERT(TIME,");
						action = true;
					}
					else if (overrideTypeIsPresent)
					{
						// CAST(
						sb.Append("CAST(");
						action = true;
					}

					sb.Append('[');
					sb.Append(prefix);
					sb.Append("].[");
					sb.Append(columnDefinitions[i].Name);
					sb.Append(']');

					// The style number closes the CONVERT opened above, so both if-chains must
					// test the same types in the same order. Example: prefix s, DATETIME column
					// created gives "CONVERT(DATETIME,[s].[created],121) AS [created]".
					if (SqlServerDataTypeHelper.IsDateTimeType(currentDataType))
					{
						//  Add, ",121)";
						sb.Append(",121)");
					}
					else if (SqlServerDataTypeHelper.IsDateTime2Type(currentDataType))
					{
						//  Add, ",121)";
						sb.Append(",121)");
					}
					else if (SqlServerDataTypeHelper.IsDateType(currentDataType))
					{
						//  Add, ",111)";
						sb.Append(",111)");
					}
					else if (SqlServerDataTypeHelper.IsTimeType(currentDataType))
					{
						// Add, ",14)";
						sb.Append(",14)");
					}
					else if (overrideTypeIsPresent)
					{
						//  Add, " AS type)";
						sb.Append(" AS ");
						sb.Append(GetDataTypeSql(columnDefinitions[i], true));
						sb.Append(')');
					}

					//  Add, AS 'ColumnName'
					if (action)
					{
						sb.Append(" AS [");
						sb.Append(columnDefinitions[i].Name);
						sb.Append(']');
					}
				}
			}

			return sb.ToString();
		}
	}
}

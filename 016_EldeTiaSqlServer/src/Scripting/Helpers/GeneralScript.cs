using Catel;
using Catel.Logging;
using Catel.Text;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using EldeTia.Database;
using EldeTia.Database.Constants;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.DataScripter.Microsoft.Helpers;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Template;
using EldeTia.LicenseManager;
using Newtonsoft.Json;

namespace EldeTia.SqlServer.Scripting.Helpers
{
	/// <summary>
	/// Static helpers that emit SQL Server script text through an ISqlWriter, and that can run
	/// build-time setup and teardown statements against a live connection.
	/// </summary>
	public static class GeneralScript
	{
		private static readonly ILog Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Writes the banner that opens each script. Rollback scripts also get a generation time in
		/// UTC and the data source and catalog. Forward scripts carry only the metadata line.
		/// </summary>
		private static void WriteNotice(ISqlWriter writer, string environment, Foundation.Database.ScriptMetadata metadata, bool isRollbackScript)
		{
			License? license = License.Instance;

			// The metadata is serialized as JSON, so the banner line is the whole object on a
			// single comment line.
			var metaData = JsonConvert.SerializeObject(metadata);

			if (isRollbackScript)
			{
				writer.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
				// WriteRawLine is used for the JSON, so the writer's usual line handling is not
				// applied to it.
				writer.WriteRawLine($"-- Metadata: {metaData}");
				writer.WriteLine($"-- Generated: {DateTime.UtcNow.ToString(CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern)}");
				writer.WriteLine($"-- Environment: {environment}");
			}
			else
			{
				writer.WriteLine("-- =================================================================================");
				writer.WriteRawLine($"-- Metadata: {metaData}");
			}

			writer.WriteLine("-- Copyright: Northwind Software Inc, All rights reserved");

			// When there is no license instance, or it has an empty LicensedTo, the header falls
			// back to the demo notice.
			if (license is null || string.IsNullOrEmpty(license.LicensedTo))
			{
				writer.WriteLine("-- License: Demo - Not permitted for commercial use");
			}
			else
			{
				writer.WriteLine($"-- License: {license.LicensedTo}");
			}

			writer.WriteLine("-- =================================================================================");
		}

		/// <summary>
		/// Writes the banner, an optional USE/GO, and the opening BEGIN, then one SET line per
		/// option. EndScript must be called afterwards to close the BEGIN and undo the indentation.
		/// </summary>
		public static void BeginScript(ISqlWriter writer, List<Option> options, SqlConnectionStringBuilder sqlConnectionStringBuilder,
			Foundation.Database.ScriptMetadata metadata, string databaseName, bool isRollbackScript)
		{
			// For example, DataSource "srv01" and InitialCatalog "Sales" give "srv01:Sales".
			var environment = $"{sqlConnectionStringBuilder.DataSource}:{sqlConnectionStringBuilder.InitialCatalog}";

			WriteNotice(writer, environment, metadata, isRollbackScript);

			foreach (var o in options)
			{
				// Only an IncludeDatabaseContext option whose value parses as true emits USE. Any
				// other value, or one that does not parse, emits nothing here.
				if (string.Compare(o.Name, "IncludeDatabaseContext", StringComparison.OrdinalIgnoreCase) == 0 && bool.TryParse(o.Value, out var b) && b)
				{
					//EldeTia296 We either determine the context by looking at the connection string - or we do it explicitly via passed in database name
					if (string.IsNullOrWhiteSpace(databaseName))
						writer.WriteLine("USE [" + sqlConnectionStringBuilder.InitialCatalog + "]");
					else
						writer.WriteLine("USE [" + databaseName + "]");
					// GO has to stand alone on its line, so the USE block is written before
					// indentation is turned on and before BEGIN.
					writer.WriteLine("GO");
					writer.WriteLine();
				}
			}

			writer.WriteLine("BEGIN");
			writer.WriteLine();

			// Indentation stays on until EndScript turns it off. Every line written in between is
			// indented.
			writer.Indentation(true);

			// Every option except IncludeDatabaseContext becomes "SET <Name> <Value>;". For
			// example, Name "NOCOUNT" with Value "ON" gives "SET NOCOUNT ON;".
			if (options.Any())
			{
				foreach (var o in options)
				{
					//EldeTia296 Position of the USE with GO MUST be on position 1 as the GO command MUST start on position 1 or be only the command.
					if (string.Compare(o.Name, "IncludeDatabaseContext", StringComparison.OrdinalIgnoreCase) != 0)
						writer.WriteLine("SET " + o.Name + " " + o.Value + ";");
				}
				writer.WriteLine();
			}
		}

		/// <summary>
		/// Closes the block opened by BeginScript. The hash placeholder is written inside the
		/// block, before indentation is turned off.
		/// </summary>
		public static void EndScript(ISqlWriter writer, bool includeHash)
		{
			if (includeHash)
			{
				// ${ELDETIA_HASHCODE} is written as literal text. Anything that fills in the hash
				// has to look for exactly this token.
				writer.WriteLine("PRINT 'INFO: Script Hash : ${ELDETIA_HASHCODE}'");
				writer.WriteLine();
			}

			writer.Indentation(false);
			writer.WriteLine("END");
		}

		public static void WriteStartedScriptMessage(ISqlWriter writer, string category, string filename)
		{
			var message = new StringBuilder();

			message.Append("PRINT 'INFO: Started Script : ");
			message.Append(category);
			message.Append(".");
			message.Append(filename);
			// Style 121 with VARCHAR(23) prints the server time as yyyy-mm-dd hh:mi:ss.mmm.
			// Category and filename are inserted without escaping, so a quote in either one ends
			// the PRINT string early.
			message.Append(" : ' + CONVERT(VARCHAR(23), GETDATE(), 121);");

			writer.WriteLine(message.ToString());
		}

		public static void WriteFinishedScriptMessage(ISqlWriter writer, string category, string filename, bool includeHash)
		{
			var message = new StringBuilder();

			message.Append("PRINT 'INFO: Finished Script : ");
			message.Append(category);
			message.Append(".");
			message.Append(filename);
			message.Append(" : ' + CONVERT(VARCHAR(23), GETDATE(), 121);");

			writer.WriteLine(message.ToString());
			if (includeHash)
			{
				//EldeTia199 - We could add this in the trailer of each script to make it easy to detect that a script
				//or construct has been totally completed - so the scripts generated could be executed via an
				//orchestration tool and the hashcode could be compared to the calculated one, thus
				//allowing the orchestration tool to confirm - the full set of elements in a particular script
				//was executed - thus when it comes to synchronisation, we could quickly determine that all
				//elements in script had been executed and if we saw the failure to execute all the scripts
				//we could simply resend the scripts.
				writer.WriteLine("PRINT 'INFO: Script Hash : ${ELDETIA_HASHCODE}'");
			}
		}

		/// <summary>The write table title.</summary>
		/// <param name="writer">The write.</param>
		/// <param name="table">The table.</param>
		public static void WriteTableTitle(ISqlWriter writer, string schema, string table)
		{
			writer.WriteLine("-- =================================================================================");

			var str = new StringBuilder();

			str.Append("-- TABLE : [");
			// When the schema is empty the title is just "[table]". Otherwise it is
			// "[schema].[table]".
			if (string.IsNullOrEmpty(schema) == false)
			{
				str.Append(schema);
				str.Append("].[");
			}

			str.Append(table);

			str.Append("]");

			writer.WriteLine(str.ToString());

			writer.WriteLine("-- =================================================================================");
			writer.WriteLine(string.Empty);
		}

		/// <summary>
		/// Overload with no writer. Build-time entries still run, and deploy-time entries are
		/// skipped because the writer is null.
		/// </summary>
		public static void ProcessSetups(List<StateSetUp> setups, Dictionary<string, string> variables, IDbConnection conn) => ProcessSetups(null, setups, variables, conn);

		/// <summary>
		/// For each setup, BuildTime runs the statement now on the connection, and DeployTime
		/// copies it into the script. A single entry can do both. The connection must be a
		/// SqlConnection, or the cast throws.
		/// </summary>
		public static void ProcessSetups(ISqlWriter writer, List<StateSetUp> setups, Dictionary<string, string> variables, IDbConnection conn)
		{
			var sqlConnection = (SqlConnection)conn;

			foreach (var setup in setups)
			{
				if (setup.BuildTime)
				{
					//EldeTia296 PO Decided it wasn't wise to have this optionl when BuildTime is chosen.
					//At Build time the variable content is always replaced since otherwise it will produce an invalid SQL Script
					var cmd = new SqlCommand();
					var str = new StringBuilder(setup.Setup);

					if (variables != null)
					{
						foreach (var pair in variables)
						{
							// Each variable value has its quotes doubled before it is substituted,
							// so it can be placed inside a SQL string literal. Entries with a null
							// value are skipped, which leaves their key in the text.
							if (pair.Value?.Replace("'", "''") is string newValue)
							{
								// Keys are replaced in the order the dictionary enumerates them.
								// If one key is a substring of another, the result depends on that
								// order.
								str.Replace(pair.Key, newValue);
							}
						}
					}

					cmd.CommandText = str.ToString();

					cmd.CommandType = CommandType.Text;
					cmd.Connection = sqlConnection;

					// This runs with no transaction and no parameters. A failure throws, and the
					// remaining setups are not processed.
					cmd.ExecuteNonQuery();
				}

				if ((setup.DeployTime) && (writer != null))
				{
					//Note: Some statements will not parse correctly - so we need to split them to
					//      the most basic form to ensure it has the correct way of being parsed.
					foreach (var s in Regex.Split(setup.Setup, "\r\n|\r|\n"))
					{
						writer.WriteLine(s.Trim());
					}

					writer.WriteLine(string.Empty);
				}
			}
		}

		public static void ProcessTearDowns(List<StateTearDown> teardowns, Dictionary<string, string> variables, IDbConnection conn) => ProcessTearDowns(null, teardowns, variables, conn);

		/// <summary>
		/// Same flow as ProcessSetups, applied to teardown statements.
		/// </summary>
		public static void ProcessTearDowns(ISqlWriter writer, List<StateTearDown> teardowns, Dictionary<string, string> variables, IDbConnection conn)
		{
			var sqlConnection = (SqlConnection)conn;

			foreach (var teardown in teardowns)
			{
				if (teardown.BuildTime)
				{
					//EldeTia296 PO Decided it wasn't wise to have this optionl when BuildTime is chosen.
					//At Build time the variable content is always replaced since otherwise it will produce an invalid SQL Script
					var cmd = new SqlCommand();
					var str = new StringBuilder(teardown.TearDown);

					if (variables != null)
					{
						foreach (var pair in variables)
						{
							if (pair.Value?.Replace("'", "''") is string newValue)
							{
								str.Replace(pair.Key, newValue);
							}
						}
					}

					cmd.CommandText = str.ToString();

					cmd.CommandType = CommandType.Text;
					cmd.Connection = sqlConnection;

					cmd.ExecuteNonQuery();
				}

				if ((teardown.DeployTime) && (writer != null))
				{
					//Note: Some statements will not parse correctly - so we need to split them to
					//      the most basic form to ensure it has the correct way of being parsed.
					foreach (var s in Regex.Split(teardown.TearDown, "\r\n|\r|\n"))
					{
						writer.WriteLine(s.Trim());
					}

					writer.WriteLine(string.Empty);
				}
			}
		}

		/// <summary>The write temp table.</summary>
		/// <param name="writer">The write.</param>
		/// <param name="tableDefinition">The table definition.</param>
		public static void WriteTempTable(ISqlWriter writer, TableDefinition tableDefinition)
		{
			var str = new StringBuilder();
			str.Append("DECLARE @");
			str.Append(tableDefinition.TableAlias);
			str.Append(" TABLE(");

			var first = true;

			foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
			{
				if ((columnDefinition.Include) && (!columnDefinition.IsComputed))
				{
					if (first == false)
					{
						// When no column qualifies, the join and lookup columns that follow still
						// begin with ", ", which gives "TABLE(, ...".
						str.Append(", ");
					}
					else
					{
						first = false;
					}

					str.Append('[');
					str.Append(columnDefinition.Name);
					str.Append(']');
					str.Append(" ");

					str.Append(GetDataTypeSql(columnDefinition));
				}
			}

			//Add Join Table definitions
			foreach (var jtb in tableDefinition.Table.JoinTables)
			{
				var jcolumns = jtb.GetJoinColumns();

				foreach (var join in jcolumns)
				{
					// A join table with several transient join columns appends its alternative-key
					// columns once, at its first transient column.
					if (join.Value.Transient) //we only want transient joins since we will be manufacturing the temporary table
					{
						foreach (var altKey in jtb.ReferenceTable.GetAlternativeKeyDefinitions())
						{
							// Join key columns are named "<refAlias>_<key>". For example, alias
							// "cust" with key "Code" gives [cust_Code].
							str.Append(", ");
							str.Append('[');
							str.Append(jtb.ReferenceTable.Alias);
							str.Append("_");
							str.Append(altKey.Name);
							str.Append(']');
							str.Append(" ");

							str.Append(GetDataTypeSql(altKey));
						}

						break;
					}
				}
			}

			//add lookup table definitions
			foreach (var cd in tableDefinition.ColumnDefinitions)
			{
				if (cd.HasLookup)
				{
					foreach (var lkp in cd.Lookups)
					{
						var ltd = lkp.LookupTableDefinition;

						foreach (var crit in lkp.Criterias)
						{
							str.Append(", ");
							str.Append('[');
							str.Append(lkp.TableAlias);
							str.Append("_");
							str.Append(crit.Column);
							str.Append(']');
							str.Append(" ");

							// The criterion column has to exist in the lookup table definition. If
							// the lookup returns null, GetDataTypeSql throws.
							var colDef = ltd.GetColumnDefinition(crit.Column);
							str.Append(GetDataTypeSql(colDef));
						}
					}
				}
			}

			str.Append(");");

			writer.WriteLine(str.ToString());
		}

		/// <summary>
		/// Maps a column to its SQL type text. With overrideType set and an OverrideDataType
		/// present, the override type and its sizes are used. A null column with overrideType true
		/// fails on the property access before the null check is reached.
		/// </summary>
		public static string GetDataTypeSql(
			ColumnDefinition column,
			bool overrideType = false)
		{
			string dataType;
			int length;
			decimal precision;
			decimal scale;

			if (overrideType && !string.IsNullOrEmpty(column.OverrideDataType))
			{
				dataType = column.OverrideDataType;
				length = column.OverrideLength;
				precision = column.OverridePrecision;
				scale = column.OverrideScale;
			}
			else if (column is not null)
			{
				dataType = column.DataType;
				length = column.Length;
				precision = column.Precision;
				scale = column.Scale;
			}
			else
			{
				throw Log.ErrorAndCreateException<ScriptingException>("Unable to determine the column (null)");
			}

			if (dataType is null)
			{
				throw Log.ErrorAndCreateException<ScriptingException>($"Unable to determine the data type for column {column.Name}");
			}

			return GetDataTypeSql(dataType, length, precision, scale);
		}

		/// <summary>
		/// Builds the ON clause for a MERGE. Alternative keys are used unless there are none or the
		/// table has PrimaryKeyMerge set, in which case primary key columns are used. Conditions
		/// are joined with AND.
		/// </summary>
		public static string GetMergeOnJoin(TableDefinition tableDef, string srcPrefix, string tgtPrefix)
		{
			StringBuilder mergeOn = new StringBuilder();

			var keyCols = tableDef.GetAlternativeKeyDefinitions();

			//EldeTia277 - If PKM with S-Key - then we must not use the PK in order to merge the records, since the PK may have changed
			//		     therefore we need to use the Key without replacement PK, yet since it's PKM we want to move the duplicated data into
			//	         the table and correct the records that have changed using PK - this really hammers home how important it is to get
			//         a database to have proper keys established!
			//EldeTia277 - replaced 219 to write Merge as per PK - but infact we should possibly warn the user that they are not wisely
			//creating a table that cannot be merged easily.
			if (keyCols.Count() > 0 && !tableDef.Table.PrimaryKeyMerge)
			{
				for (var i = 0; i < keyCols.Length; i++)
				{
					if (i > 0)
					{
						mergeOn.Append(" AND ");
					}

					//Make it Case Sensitive if the Case Sensitive flag is set.
					mergeOn.Append("[");
					mergeOn.Append(srcPrefix);
					mergeOn.Append("].[");
					mergeOn.Append(keyCols[i].Name);
					mergeOn.Append("]");
					// On the source side, an explicit Collation is applied even to non-string
					// columns. The target side, and the primary key branch, apply it only to
					// string types.
					if (!string.IsNullOrWhiteSpace(keyCols[i].Collation))
					{
						mergeOn.Append(" COLLATE ");
						mergeOn.Append(keyCols[i].Collation);
					}
					else if (keyCols[i].CaseSensitive && IsStringType(keyCols[i]) && IsStringType(keyCols[i]))
					{
						// Case-sensitive string keys with no collation are compared using
						// Latin1_General_CS_AS on both sides. For example, this gives "[s].[Code]
						// COLLATE Latin1_General_CS_AS = [t].[Code] COLLATE Latin1_General_CS_AS".
						mergeOn.Append(" COLLATE Latin1_General_CS_AS");
					}
					mergeOn.Append(" = [");
					mergeOn.Append(tgtPrefix);
					mergeOn.Append("].[");
					mergeOn.Append(keyCols[i].Name);
					mergeOn.Append("]");
					//EldeTia296 There maybe an issue not matching datatypes so ensure this wont cause matching to fail - does this mean they
					//	should be consider NOT equal then?
					if (!string.IsNullOrWhiteSpace(keyCols[i].Collation) && IsStringType(keyCols[i]))
					{
						mergeOn.Append(" COLLATE ");
						mergeOn.Append(keyCols[i].Collation);
					}
					else if (keyCols[i].CaseSensitive && IsStringType(keyCols[i]))
					{
						mergeOn.Append(" COLLATE Latin1_General_CS_AS");
					}
				}
			}
			else
			{
				// If the table also has no primary key columns, the result is an empty string.
				var pkCols = tableDef.GetPrimaryKeyDefinitions();

				for (var i = 0; i < pkCols.Length; i++)
				{
					if (i > 0)
					{
						mergeOn.Append(" AND ");
					}

					//Make it Case Sensitive if the Case Sensitive flag is set.
					mergeOn.Append("[");
					mergeOn.Append(srcPrefix);
					mergeOn.Append("].[");
					mergeOn.Append(pkCols[i].Name);
					mergeOn.Append("]");
					if (!string.IsNullOrWhiteSpace(pkCols[i].Collation) && IsStringType(pkCols[i]))
					{
						mergeOn.Append(" COLLATE ");
						mergeOn.Append(pkCols[i].Collation);
					}
					else if (pkCols[i].CaseSensitive && IsStringType(pkCols[i]))
					{
						mergeOn.Append(" COLLATE Latin1_General_CS_AS");
					}
					mergeOn.Append(" = [");
					mergeOn.Append(tgtPrefix);
					mergeOn.Append("].[");
					mergeOn.Append(pkCols[i].Name);
					mergeOn.Append("]");
					if (!string.IsNullOrWhiteSpace(pkCols[i].Collation) && IsStringType(pkCols[i]))
					{
						mergeOn.Append(" COLLATE ");
						mergeOn.Append(pkCols[i].Collation);
					}
					else if (pkCols[i].CaseSensitive && IsStringType(pkCols[i]))
					{
						mergeOn.Append(" COLLATE Latin1_General_CS_AS");
					}
				}
			}

			return mergeOn.ToString();
		}

		/// <summary>
		/// Matching on the type name ignores case. Date and time types are mapped to VARCHAR of
		/// their text width, for example DATETIME to VARCHAR(23) and DATE to VARCHAR(10). Any type
		/// not listed throws InvalidOperationException.
		/// </summary>
		public static string GetDataTypeSql(string dataType, int length, decimal precision, decimal scale)
		{
			Argument.IsNotNull(() => dataType);

			var str = new StringBuilder();

			switch (dataType.ToUpper())
			{
				case "VARCHAR":

					str.Append("VARCHAR(");
					// A length below 1 means MAX. For example, length 0 or -1 gives VARCHAR(MAX),
					// and 50 gives VARCHAR(50). CHAR and NCHAR do not get this mapping.
					str.Append(length < 1 ? "MAX" : Convert.ToString(length));
					str.Append(")");

					break;
				case "NVARCHAR":

					str.Append("NVARCHAR(");
					str.Append(length < 1 ? "MAX" : Convert.ToString(length));
					str.Append(")");

					break;
				case "CHAR":

					str.Append("CHAR(");
					str.Append(Convert.ToString(length));
					str.Append(")");

					break;
				case "NCHAR":

					str.Append("NCHAR(");
					str.Append(Convert.ToString(length));
					str.Append(")");

					break;
				case "DECIMAL":

					str.Append("DECIMAL(");
					// The invariant culture keeps "." as the decimal separator, so for example 18
					// and 2 give DECIMAL(18,2).
					str.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
					str.Append(",");
					str.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
					str.Append(")");

					break;
				case "NUMERIC":

					str.Append("NUMERIC(");
					str.Append(Convert.ToString(precision, CultureInfo.InvariantCulture));
					str.Append(",");
					str.Append(Convert.ToString(scale, CultureInfo.InvariantCulture));
					str.Append(")");

					break;
				case "TEXT":

					str.Append("TEXT");

					break;
				case "NTEXT":

					str.Append("NTEXT");

					break;
				case "XML":

					str.Append("XML");

					break;
				case "DATETIME":

					str.Append("VARCHAR(23)");

					break;
				case "DATETIME2":

					str.Append("VARCHAR(26)");

					break;
				case "SMALLDATETIME":

					str.Append("VARCHAR(19)");

					break;
				case "DATE":

					str.Append("VARCHAR(10)");

					break;
				case "TIME":

					str.Append("VARCHAR(16)");

					break;
				case "MONEY":
				case "SMALLMONEY":
				case "INT":
				case "BIT":
				case "BIGINT":
				case "SMALLINT":
				case "TINYINT":
				case "FLOAT":
				case "REAL":

					str.Append(dataType.ToUpper());

					break;
				default:
					throw new InvalidOperationException("SqlServerDialect : Type Not Supported : " + dataType.ToUpper());
			}

			return str.ToString();
		}

		/// <summary>
		/// Formats a value as a SQL literal for the named type. Null becomes the keyword NULL.
		/// String types are quoted, and their embedded quotes are doubled, so O'Brien becomes
		/// 'O''Brien'.
		/// </summary>
		public static string ToEscapedString(object value, string type)
		{
			if (value == null)
			{
				return "NULL";
			}

			var formattedType = type.ToUpper();

			switch (formattedType)
			{
				case "VARCHAR":
				case "NVARCHAR":
				case "CHAR":
				case "NCHAR":
				case "TEXT":
				case "XML":
				case "NTEXT":
					return "'" + Convert.ToString(value).Replace("'", "''") + "'";
				case "MONEY":
				case "SMALLMONEY":
				case "INT":
				case "BIT":
				case "BIGINT":
				case "SMALLINT":
				case "TINYINT":
				case "FLOAT":
				case "REAL":
				case "DECIMAL":
				case "NUMERIC":
					// Numbers are formatted with the invariant culture, so "." is always the
					// decimal separator.
					return Convert.ToString(value, CultureInfo.InvariantCulture);
				case "TIME":
					// The value must already be a TimeSpan, or the cast throws.
					var t = (TimeSpan)value;
					return "'" + t.ToString("hh\\:mm\\:ss\\.fffffff") + "'";
				case "DATE":
					var d = (DateTime)value;
					// For example, 5 March 2024 gives '2024/03/05'.
					return "'" + d.ToString("yyyy/MM/dd") + "'";
				case "DATETIME":
					var dt = (DateTime)value;
					return "'" + dt.ToString("yyyy/MM/dd HH:mm:ss:fff") + "'";
				case "DATETIME2":
					var dt2 = (DateTime)value;
					return "'" + dt2.ToString("yyyy/MM/dd HH:mm:ss.ffffff") + "'";
				case "SMALLDATETIME":
					var sdt = (DateTime)value;
					return "'" + sdt.ToString("yyyy/MM/dd HH:mm") + "'";
				default:
					throw new InvalidOperationException("SqlServerDialect : Type Not Supported : " + formattedType);
			}
		}

		public static string ToEscapedString(object value, ColumnDefinition? columnDefinition)
		{
			if (columnDefinition is null)
			{
				// Without a column definition, the value is treated as a string.
				return ToEscapedString(value, typeof(string));
			}

			return ToEscapedString(value, columnDefinition.DataType);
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
				case "System.Char":
				case "System.Guid":
					return "'" + Convert.ToString(value).Replace("'", "''") + "'";
				case "System.Byte":
				case "System.SByte":
				case "System.Int16":
				case "System.Int32":
				case "System.Int64":
				case "System.UInt16":
				case "System.UInt32":
				case "System.UInt64":
				case "System.Single":
				case "System.Double":
				case "System.Decimal":
					return Convert.ToString(value, CultureInfo.InvariantCulture);
				case "System.DateTime":
					var dt = (DateTime)value;
					return "'" + dt.ToString("yyyy/MM/dd HH:mm:ss:fff") + "'";
				case "System.TimeSpan":
					var ts = (TimeSpan)value;
					return "'" + ts.ToString("hh\\:mm\\:ss\\.fffffff") + "'";
				default:
					throw new InvalidOperationException("SqlServerDialect : Type Not Supported : " + type.FullName);
			}
		}

		/// <summary>
		/// XML is not counted here, so collation clauses are never applied to XML columns.
		/// </summary>
		public static bool IsStringType(ColumnDefinition columnDefinition)
		{
			var typeName = columnDefinition.DataType.ToUpper();

			switch (typeName)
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
			var type = columnDefinition.DataType.ToUpper();

			switch (type)
			{
				case "MONEY":
				case "SMALLMONEY":
				case "INT":
				case "BIT":
				case "BIGINT":
				case "SMALLINT":
				case "TINYINT":
				case "FLOAT":
				case "REAL":
				case "DECIMAL":
				case "NUMERIC":
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Writes one INNER JOIN for the join table, then recurses into that table's own joins. It
		/// stops at Vocabulary relationships, and a FilterOnly join writes nothing and does not
		/// recurse.
		/// </summary>
		public static void WriteJoinTable(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb)
		{
			if (jtb.FilterOnly is false)
			{
				var str = new StringBuilder();

				str.Append("INNER JOIN ");

				if (string.IsNullOrEmpty(jtb.ReferenceTable.Schema) == false)
				{
					str.Append("[");
					str.Append(jtb.ReferenceTable.Schema);
					str.Append("]");
					str.Append(".");
				}

				str.Append("[");
				str.Append(jtb.ReferenceTable.Name);
				str.Append("]");
				str.Append(" ");
				str.Append("[");
				str.Append(jtb.ReferenceTable.Alias);
				str.Append("]");

				str.Append(" ON ");

				//There maybe more than 1 join column - so look for an '=' and 'and'
				var first = true;

				// For example, join columns {Key=CustId, Value=Id} give "[ref].[Id] =
				// [alias].[CustId]".
				foreach (var jcd in jtb.GetJoinColumns())
				{
					if (first is false)
					{
						str.Append(" AND ");
					}

					str.Append("[");
					str.Append(jtb.ReferenceTable.Alias);
					str.Append("]");
					str.Append(".");
					str.Append("[");
					str.Append(jcd.Value.Name);
					str.Append("]");
					str.Append(" = ");

					str.Append("[");
					str.Append(tableDef.Alias);
					str.Append("]");
					str.Append(".");
					str.Append("[");
					str.Append(jcd.Key.Name);
					str.Append("]");

					first = false;
				}

				writer.WriteLine(str.ToString());

				//***************** RECURSIVELY PROCESS FOR calling out evaluation ***************

				foreach (var jtbNext in jtb.ReferenceTable.Table.JoinTables)
				{
					//EldeTia233 - The relationship determines whether we may recurse down the relationship
					//              or may ONLY view data
					if (jtbNext.Relationship.Equals(Relationship.Vocabulary) is false)
					{
						WriteJoinTable(writer, jtb.ReferenceTable, jtbNext);
					}
				}
				//*********************** END *****************************
			}
		}

		/// <summary>
		/// WHERE is written only before the first filter. Each criterion is written on its own
		/// line; GetFilterCriterion starts every fragment with its own AND.
		/// </summary>
		public static void WriteJoinFilter(ISqlWriter writer, TableDefinition tableDef, JoinTable jtb, ref bool haswhereClause)
		{
			var str = new StringBuilder();

			//Process any filter expressions.
			foreach (var filter in jtb.ReferenceTable.Table.Filters)
			{
				if (haswhereClause is false)
				{
					str.Append("WHERE ");
					haswhereClause = true;
				}

				str.Append(QueryHelper.GetFilterCriterion(jtb.ReferenceTable, filter));

				writer.WriteLine(str.ToString());
				str.Clear();
			}

			//***************** RECURSIVELY PROCESS FOR calling out evaluation ***************

			foreach (var jtbNext in jtb.ReferenceTable.Table.JoinTables)
			{
				// This tests the current join rather than jtbNext, so a FilterOnly join stops
				// recursion for all of its children.
				if (jtb.FilterOnly is false)
				{
					WriteJoinFilter(writer, jtb.ReferenceTable, jtbNext, ref haswhereClause);
				}
			}

			//*********************** END *****************************
		}

		/// <summary>
		/// Builds a comma-separated select list of the update-trigger columns, leaving out computed
		/// ones. Date and time types are wrapped in CONVERT, override types in CAST, and the result
		/// is aliased back to the column name.
		/// </summary>
		public static string GenerateUpdateColumnCriteria(
			string prefix,
			ColumnDefinition[] columnDefinitions)
		{
			var updateCriteria = new StringBuilder();

			var first = true;

			for (var i = 0; i < columnDefinitions.Length; i++)
			{
				if ((columnDefinitions[i].IsComputed == false) && (columnDefinitions[i].UpdateTrigger))
				{
					if (first is false)
					{
						updateCriteria.Append(", ");
					}
					else
					{
						first = false;
					}

					var castApplied = false;
					var castSizing = false;

					var type = columnDefinitions[i].DataType;

					// The override applies only when it is non-empty and differs from DataType.
					// The comparison is case-sensitive, so "int" and "INT" still count as
					// different.
					if ((string.IsNullOrEmpty(columnDefinitions[i].OverrideDataType) == false) && //There have been cases of Empty / Null OverrideDataTypes
							(columnDefinitions[i].OverrideDataType.Equals(type) == false))  //This sueems Microsoft tries to convert even the same data type!
					{
						type = columnDefinitions[i].OverrideDataType;
						castSizing = true;
					}

					if (MicrosoftDataTypeHelper.IsDateTimeType(type))
					{
						updateCriteria.Append("CONVERT(DATETIME,");
						castApplied = true;
					}
					else if (MicrosoftDataTypeHelper.IsDateTime2Type(type))
					{
						updateCriteria.Append("CONVERT(DATETIME2,");
						castApplied = true;
					}
					else if (MicrosoftDataTypeHelper.IsDateType(type))
					{
						updateCriteria.Append("CONVERT(DATE,");
						castApplied = true;
					}
					else if (MicrosoftDataTypeHelper.IsTimeType(type))
					{
						updateCriteria.Append("CONVERT(TIME,");
						castApplied = true;
					}
					else if (castSizing)
					{
						updateCriteria.Append("CAST(");
						castApplied = true;
					}

					updateCriteria.Append("[");
					updateCriteria.Append(prefix);
					updateCriteria.Append("].[");
					updateCriteria.Append(columnDefinitions[i].Name);
					updateCriteria.Append("]");

					// The styles used are 121 for DATETIME and DATETIME2, 111 (yyyy/mm/dd) for
					// DATE, and 14 (hh:mi:ss:mmm) for TIME. The date checks come before
					// castSizing, so an override date type gets CONVERT rather than CAST.
					if (MicrosoftDataTypeHelper.IsDateTimeType(type))
					{
						updateCriteria.Append(",121)");
					}
					else if (MicrosoftDataTypeHelper.IsDateTime2Type(type))
					{
						updateCriteria.Append(",121)");
					}
					else if (MicrosoftDataTypeHelper.IsDateType(type))
					{
						updateCriteria.Append(",111)");
					}
					else if (MicrosoftDataTypeHelper.IsTimeType(type))
					{
						updateCriteria.Append(",14)");
					}
					else if (castSizing)
					{
						//Specify the data type in order to CAST to the correct sizing.
						updateCriteria.Append(" AS ");
						updateCriteria.Append(GetDataTypeSql(columnDefinitions[i], true));
						updateCriteria.Append(")");
					}

					if (castApplied)
					{
						updateCriteria.Append(" AS [");
						updateCriteria.Append(columnDefinitions[i].Name);
						updateCriteria.Append("]");
					}
				}
			}

			return updateCriteria.ToString();
		}
	}
}

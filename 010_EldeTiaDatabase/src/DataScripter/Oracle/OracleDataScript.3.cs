/*
 * Turns the rows of one configured table into a text script. It reads the table's current data
 * through the Oracle connection and writes one INSERT per row. It then writes follow-up statements
 * that resolve transient keys, join references and lookup columns, fill generated values, merge
 * from a result table and report counts. The table is picked by index into TableDefinitionList,
 * and its column definitions decide which columns are written, forced to NULL or taken from a
 * fixed value. XML columns with XPaths collect substitution results while rows are written, and
 * those results feed the XML column statements written after the inserts. Each Indentation(true)
 * sent to the writer is matched by an Indentation(false) in the same block, so every section ends
 * at the indentation level it started at.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using Oracle.ManagedDataAccess.Client;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.DataScripter.Oracle.Helpers;
using EldeTia.Database.Template;
using EldeTia.Database.DataScripter.Microsoft.Helpers;
using EldeTia.Data.Model;

namespace EldeTia.Database.DataScripter.Oracle
{
	public partial class OracleDataScript : IScript
	{
		#region Methods
		/// <summary>
		/// Writes the whole data section for TableDefinitionList[index] to writer. component and
		/// honourAction go to QueryHelper to build the select that supplies the rows, and component
		/// is also passed to the delete step near the end.
		/// </summary>
		private void BuildTableData(int index, ISqlWriter writer, IDbConnection connection,
			Component component, bool isGtt, bool honourAction)
		{
			// Nothing at all is written when the table allows none of insert, update and delete.
			// The first two flags are read from Table, while DeleteEnabled is read from the
			// definition itself.
			if (!this.TableDefinitionList[index].Table.InsertEnabled &&
				!this.TableDefinitionList[index].Table.UpdateEnabled &&
				!this.TableDefinitionList[index].DeleteEnabled) { return; }

			GeneralScript.WriteTableTitle(writer, this.TableDefinitionList[index].Schema, this.TableDefinitionList[index].Name);

			// Table options are written as SQL comment lines of the form "-- name = value",
			// followed by a blank line only when at least one option exists.
			if (this.TableDefinitionList[index].Table.Options.Any())
			{
				foreach (var option in this.TableDefinitionList[index].Table.Options)
				{
					writer.WriteLine(string.Format("-- {0} = {1}", option.Name, option.Value));
				}
				writer.WriteLine();
			}

			// The adapter fills an in-memory DataTable, so every row is loaded before the first
			// statement is written.
			var sqlElement = QueryHelper.GetTableDataQuery(TableDefinitionList[index], component, honourAction);
			var dataTable = new DataTable();
			var cmd = new OracleCommand(sqlElement, (OracleConnection)connection);
			using (var dataAdapter = new OracleDataAdapter(cmd))
			{
				var rc = dataAdapter.Fill(dataTable);
			}

			// The outer key is the XML column name. Each inner dictionary is created once per
			// column and reused for every row, so substitution results build up across the whole
			// table.
			var xmlXPathResult = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();
			var columns = dataTable.Columns.Cast<DataColumn>().ToArray();

			foreach (DataRow row in dataTable.Rows)
			{
				var sb = new StringBuilder();
				sb.Append("INSERT INTO ");
				sb.Append(GetQualifiedName(TableDefinitionList[index]));
				sb.Append(" (");
				var isFirst = true;
				// Columns whose definition is excluded or computed are left out of the name list.
				// Columns with no definition are always listed. Names are wrapped in backticks.
				foreach (DataColumn column in columns.ToArray())
				{
					var colDef = TableDefinitionList[index].GetColumnDefinition(column.ColumnName);
					if (colDef != null && (!colDef.Include || colDef.IsComputed)) continue;
					if (!isFirst)
					{
						sb.Append(", ");
					}
					else
					{
						isFirst = false;
					}
					sb.Append('`');
					sb.Append(column.ColumnName);
					sb.Append('`');
				}
				sb.Append(") VALUES (");

				isFirst = true;
				// This value pass uses the same skip rule and column order as the name pass above.
				// If either rule changes alone, values shift against their column names.
				foreach (DataColumn column in columns.ToArray())
				{
					var colDef = this.TableDefinitionList[index].GetColumnDefinition(column.ColumnName);
					// A column with no definition takes its value straight from the row, escaped
					// by its .NET data type. For a null cell, both arguments handed to
					// ToEscapedString are null.
					if (colDef == null)
					{
						if (!isFirst)
						{
							sb.Append(", ");
						}
						else
						{
							isFirst = false;
						}
						if (row.IsNull(column))
						{
							sb.Append(GeneralScript.ToEscapedString(null, colDef));
						}
						else
						{
							sb.Append(GeneralScript.ToEscapedString(row[column.ColumnName], column.DataType));
						}

					}
					else if (colDef != null &&
					         colDef.Include &&
					         !colDef.IsComputed)
					{
						if (!isFirst)
						{
							sb.Append(", ");
						}
						else
						{
							isFirst = false;
						}

						// Transient columns are inserted as NULL. The key and reference UPDATE
						// statements written later target transient columns. The separator has
						// already been appended, so continue keeps the list well formed.
						if (colDef.Transient)
						{
							sb.Append("NULL");
							continue;
						}

						// A fixed Value in the definition wins over whatever the row holds.
						if (colDef.Value != null)
						{
							sb.Append(GeneralScript.ToEscapedString(colDef.Value, colDef));
						}
						else if (colDef.HasLookup)
						{
							// The column becomes NULL when any transient lookup has a criteria
							// column that is NULL in this row. For example, a transient lookup on
							// columns A and B with A null in the row gives NULL. Otherwise the
							// row's own value is written. The lookup UPDATEs further down only
							// fill rows where this column IS NULL.
							var ignore = false;
							foreach (var t in colDef.Lookups)
							{
								if (!t.Transient) continue;
								if (!t.Criterias.Any(a => row.IsNull(a.Column))) continue;
								ignore = true;
								break;
							}

							if (ignore)
							{
								sb.Append("NULL");
								continue;
							}
							else
							{
								sb.Append(GeneralScript.ToEscapedString(row[column.ColumnName], colDef));
							}
						}
						else if (row.IsNull(column))
						{
							sb.Append(GeneralScript.ToEscapedString(null, colDef));
						}
						else if (colDef.IsXmlColumn && colDef.XmlColumn.Xpaths.Any())
						{
							// The per-column result dictionary is created the first time the
							// column reaches this branch. GetXmlSubstitutionResult then appends
							// the value to sb and records its results for the XPath statements.
							if (!xmlXPathResult.TryGetValue(colDef.Name, out var result))
							{
								result = new Dictionary<string, XmlSubstitutionResult>();
								xmlXPathResult.Add(colDef.Name, result);
							}
							GetXmlSubstitutionResult(connection, TableDefinitionList[index].Schema, colDef, result, row, sb);
						}
						else
						{
							sb.Append(GeneralScript.ToEscapedString(row[column.ColumnName], colDef));
						}
					}
				}

				sb.Append(");");

				// Each row becomes exactly one INSERT line.
				writer.WriteLine(sb.ToString());
			}

			dataTable.Dispose();
			writer.WriteLine(string.Empty);

			// x numbers the XML columns that have XPaths, starting at 1, in ColumnDefinitions
			// order, and is passed to WriteXmlColumnSql.
			var x = 1;
			foreach (var colDef in this.TableDefinitionList[index].ColumnDefinitions)
			{
				if (!colDef.IsXmlColumn || !colDef.XmlColumn.Xpaths.Any()) continue;
				// result stays null when no row reached the XML branch for this column, for
				// example when the table was empty or every cell was null. WriteXmlColumnSql then
				// receives null.
				xmlXPathResult.TryGetValue(colDef.Name, out var result);
				XPathColumnScript.WriteXmlColumnSql(writer, TableDefinitionList[index], colDef, result, x);
				x++;
			}

			// Stores the table's row count in the variable named by VariableHelper. The next
			// statement prints it as "(name: variable row(s) affected)".
			var sqlBuilder = new StringBuilder();
			sqlBuilder.Append("SELECT ");
			sqlBuilder.Append(VariableHelper.GetTableRowCountVariableName(TableDefinitionList[index]));
			sqlBuilder.Append("= ");
			sqlBuilder.Append(GetQualifiedName(TableDefinitionList[index]));
			sqlBuilder.Append(".COUNT;");
			writer.WriteLine(sqlBuilder.ToString());
			sqlBuilder.Clear();

			sqlBuilder.Append("PRINT '(");
			sqlBuilder.Append(GetQualifiedName(TableDefinitionList[index]));
			sqlBuilder.Append(": ");
			sqlBuilder.Append(VariableHelper.GetTableRowCountVariableName(TableDefinitionList[index]));
			sqlBuilder.Append(" row(s) affected)';");
			writer.WriteLine(sqlBuilder.ToString());
			writer.WriteLine();

			var sbl = new StringBuilder();
			// The key block is written only when at least one primary key is transient and the
			// table has alternative keys. It sets the transient key columns from a select on the
			// same table, matched to row t on every alternative key column.
			var primaryKeys = this.TableDefinitionList[index].GetPrimaryKeyDefinitions();
			var allKeys = this.TableDefinitionList[index].GetAlternativeKeyDefinitions();
			if (primaryKeys.Where(w => w.Transient).Count() > 0 && allKeys.Count() > 0)
			{
				sbl.Append("UPDATE ");
				sbl.Append(GetQualifiedName(TableDefinitionList[index]));
				sbl.Append(" SET ");
				writer.WriteLine(sbl.ToString());
				sbl.Clear();
				sbl.Append("FROM ");
				sbl.Append(GetQualifiedName(TableDefinitionList[index]));
				sbl.Append(" t");
				writer.WriteLine(sbl.ToString());
				sbl.Clear();

				sbl.Append("(");
				var first = true;
				// Lists only the transient primary key columns, as t.`name`. The inner select
				// below lists them in the same order, so the two lists pair up by position.
				foreach (var pk in primaryKeys.Where(w => w.Transient))
				{
					if (!first) sbl.Append(", ");
					sbl.Append("t.`");
					sbl.Append(pk.Name);
					sbl.Append('`');
					first = false;
				}

				sbl.Append(")");
				writer.WriteLine(sbl.ToString());
				sbl.Clear();
				// A line of five spaces is written before the inner select is indented. The lookup
				// block below uses the same layout.
				writer.WriteLine("     ");
				writer.Indentation(true);
				sbl.Append("(SELECT ");

				first = true;
				foreach (var pk in primaryKeys.Where(w => w.Transient))
				{
					if (!first) sbl.Append(", ");
					sbl.Append('`');
					sbl.Append(TableDefinitionList[index].Alias);
					sbl.Append("`.`");
					sbl.Append(pk.Name);
					sbl.Append('`');
					first = false;
				}

				writer.WriteLine(sbl.ToString());
				sbl.Clear();
				sbl.Append("FROM ");
				sbl.Append(GetTableName(TableDefinitionList[index]));
				sbl.Append(" ");
				sbl.Append(TableDefinitionList[index].Alias);
				writer.WriteLine(sbl.ToString());
				sbl.Clear();

				sbl.Append("WHERE ");
				// Each alternative key links the alias to t on the same column name. For example,
				// keys code and region give `a`.`code` = t.`code` AND `a`.`region` = t.`region`.
				for (var k = 0; k < allKeys.Length; k++)
				{
					if (k > 0) sbl.Append(" AND ");
					sbl.Append('`');
					sbl.Append(TableDefinitionList[index].Alias);
					sbl.Append('`');
					sbl.Append(".");
					sbl.Append('`');
					sbl.Append(allKeys[k].Name);
					sbl.Append('`');
					sbl.Append(" = ");
					sbl.Append("t.");
					sbl.Append('`');
					sbl.Append(allKeys[k].Name);
					sbl.Append('`');
				}

				writer.WriteLine(sbl.ToString());
				sbl.Clear();

				writer.Indentation(false);

				writer.WriteLine(");");
				writer.WriteLine();

				sbl.Append("PRINT '(");
				sbl.Append(GetTableName(TableDefinitionList[index]));
				sbl.Append(" keys");
				sbl.Append(")';");
				writer.WriteLine(sbl.ToString());
				sbl.Clear();
				writer.WriteLine();
			}

			// Only ManyToOne and OneToOne joins produce a reference update. The join is also
			// skipped when none of its mapped columns is transient or the reference table has no
			// alternative keys.
			foreach (var joinTable in TableDefinitionList[index].Table.JoinTables)
			{
				if (!joinTable.Relationship.Equals(Relationship.ManyToOne)
					&& !joinTable.Relationship.Equals(Relationship.OneToOne))
					continue;

				var referenceColumnDefinitions = joinTable.ReferenceTable.GetAlternativeKeyDefinitions();
				// In each mapped pair, Key is this table's column and Value is the matching column
				// in the reference table. The SET list and inner select use them in that order.
				var mappedColumns = joinTable.GetJoinColumns();
				if (mappedColumns.Where(w => w.Key.Transient).Count() <= 0
					|| referenceColumnDefinitions.Count() <= 0) continue;

				sbl = new StringBuilder();
				sbl.Append("UPDATE ");
				sbl.Append(GetQualifiedName(TableDefinitionList[index]));
				sbl.Append(" SET ");
				writer.WriteLine(sbl.ToString());
				sbl.Clear();
				sbl.Append("FROM ");
				sbl.Append(GetQualifiedName(TableDefinitionList[index]));
				sbl.Append(" t");
				writer.WriteLine(sbl.ToString());
				sbl.Clear();

				sbl.Append("(");
				var isFirst = true;
				foreach (var x1 in mappedColumns.Where(w => w.Key.Transient))
				{
					if (!isFirst) sbl.Append(", ");
					sbl.Append("t.`");
					sbl.Append(x1.Key.Name);
					sbl.Append('`');
					isFirst = false;
				}

				sbl.Append(")");
				writer.WriteLine(sbl.ToString());
				sbl.Clear();
				writer.WriteLine("     ");
				writer.Indentation(true);

				sbl.Append("(SELECT ");

				isFirst = true;
				foreach (var x1 in mappedColumns.Where(w => w.Key.Transient))
				{
					if (!isFirst) sbl.Append(", ");
					sbl.Append('`');
					sbl.Append(joinTable.ReferenceTable.Alias);
					sbl.Append("`.`");
					sbl.Append(x1.Value.Name);
					sbl.Append('`');
					isFirst = false;
				}

				writer.WriteLine(sbl.ToString());
				sbl.Clear();

				sbl.Append("FROM ");
				sbl.Append(GetTableName(joinTable.ReferenceTable));
				sbl.Append(" `");
				sbl.Append(joinTable.ReferenceTable.Alias);
				sbl.Append('`');
				writer.WriteLine(sbl.ToString());
				sbl.Clear();

				sbl.Append("WHERE ");

				if (referenceColumnDefinitions == null
					|| referenceColumnDefinitions.Length == 0)
				{
					isFirst = true;
					foreach (var x1 in mappedColumns.Where(w => w.Key.Transient))
					{
						if (!isFirst) sbl.Append(" AND ");
						sbl.Append('`');
						sbl.Append(joinTable.ReferenceTable.Alias);
						sbl.Append('`');
						sbl.Append(".");
						sbl.Append('`');
						sbl.Append(x1.Value.Name);
						sbl.Append('`');
						sbl.Append(" = ");
						sbl.Append("t.");
						sbl.Append('`');
						sbl.Append(x1.Key.Name);
						sbl.Append('`');

						isFirst = false;
					}
				}
				else
				{
					// Each alternative key of the reference table is matched against a column in t
					// named alias_key. For example, alias c with key code gives `c`.`code` =
					// t.`c_code`.
					for (var r = 0; r < referenceColumnDefinitions.Length; r++)
					{
						if (r > 0) sbl.Append(" AND ");
						sbl.Append('`');
						sbl.Append(joinTable.ReferenceTable.Alias);
						sbl.Append('`');
						sbl.Append(".");
						sbl.Append('`');
						sbl.Append(referenceColumnDefinitions[r].Name);
						sbl.Append('`');
						sbl.Append(" = ");
						sbl.Append("t.");
						sbl.Append('`');
						sbl.Append(joinTable.ReferenceTable.Alias);
						sbl.Append("_");
						sbl.Append(referenceColumnDefinitions[r].Name);
						sbl.Append('`');
					}
				}

				writer.WriteLine(sbl.ToString());
				sbl.Clear();

				writer.Indentation(false);

				writer.WriteLine(");");
				writer.WriteLine();

				sbl.Append("PRINT '(");
				sbl.Append(GetTableName(TableDefinitionList[index]));
				sbl.Append(" references");
				sbl.Append(")';");
				writer.WriteLine(sbl.ToString());
				sbl.Clear();
				writer.WriteLine();
			}

			// Each column definition may produce lookup updates first and then a generator block,
			// in ColumnDefinitions order.
			foreach (var colDef in TableDefinitionList[index].ColumnDefinitions)
			{
				if (colDef.HasLookup)
				{
					// One statement group is written per lookup. Each group only fills rows where
					// the column is still NULL, so a value set by an earlier lookup is kept by
					// later ones.
					foreach (var lookup in colDef.Lookups)
					{
						sbl = new StringBuilder();
						sbl.Append("UPDATE ");
						sbl.Append(GetTableName(TableDefinitionList[index]));
						sbl.Append(" SET ");
						sbl.Append(colDef.Name);
						sbl.Append(" = ");
						sbl.Append(GetTableName(lookup.LookupTableDefinition));
						writer.WriteLine(sbl.ToString());
						sbl.Clear();

						sbl.Append("FROM ");
						sbl.Append(GetQualifiedName(TableDefinitionList[index]));
						sbl.Append(" t");
						writer.WriteLine(sbl.ToString());
						sbl.Clear();

						sbl.Append("WHERE t.`");
						sbl.Append(colDef.Name);
						sbl.Append("` = ");
						writer.WriteLine(sbl.ToString());
						sbl.Clear();

						writer.WriteLine("     ");
						writer.Indentation(true);
						sbl.Append("(SELECT ");

						// Prefix and Suffix are joined with ||. For example, prefix A- on column
						// code gives 'A-' || `lk`.`code`. A non-empty Type wraps the column in
						// CONVERT, with the SQL type from GetDataTypeSql.
						if (!string.IsNullOrEmpty(lookup.Prefix))
						{
							sbl.Append("'");
							sbl.Append(lookup.Prefix);
							sbl.Append("' || ");
						}

						if (!string.IsNullOrEmpty(lookup.Type))
						{
							sbl.Append("CONVERT(");
						}

						sbl.Append('`');
						sbl.Append(lookup.TableAlias);
						sbl.Append('`');
						sbl.Append(".");
						sbl.Append('`');
						sbl.Append(lookup.Column);
						sbl.Append('`');

						if (!string.IsNullOrEmpty(lookup.Type))
						{
							sbl.Append(", ");
							sbl.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
							sbl.Append(")");
						}

						if (!string.IsNullOrEmpty(lookup.Suffix))
						{
							sbl.Append(" || '");
							sbl.Append(lookup.Suffix);
							sbl.Append("'");
						}

						writer.WriteLine(sbl.ToString());
						sbl.Clear();

						sbl.Append("FROM ");
						sbl.Append(GetTableName(lookup.LookupTableDefinition));
						sbl.Append(" `");
						sbl.Append(lookup.TableAlias);
						sbl.Append('`');
						writer.WriteLine(sbl.ToString());
						sbl.Clear();

						sbl.Append("WHERE ");
						var ctr = 0;
						// Each criteria compares the lookup table's column with the t column named
						// alias_column, both wrapped in NVL, joined by AND. ctr ends as the number
						// of criteria and is reused below in the counter variable name.
						foreach (var criteria in lookup.Criterias)
						{
							if (ctr > 0)
							{
								sbl.Append(" AND ");
							}

							sbl.Append("NVL(");
							sbl.Append('`');
							sbl.Append(lookup.TableAlias);
							sbl.Append('`');
							sbl.Append(".");
							sbl.Append('`');
							sbl.Append(criteria.Column);
							sbl.Append('`');
							sbl.Append(", NULL) = ");
							sbl.Append("NVL(");
							sbl.Append("t.");
							sbl.Append('`');
							sbl.Append(lookup.TableAlias);
							sbl.Append("_");
							sbl.Append(criteria.Column);
							sbl.Append('`');
							sbl.Append(", NULL)");

							ctr++;
						}
						writer.WriteLine(sbl.ToString());
						sbl.Clear();

						writer.Indentation(false);
						writer.WriteLine(")");

						// The outer WHERE limits the update to rows whose column is still NULL.
						// This matches the NULL written for ignored lookups in the INSERTs.
						sbl.Append("WHERE ");
						sbl.Append('`');
						sbl.Append(colDef.Name);
						sbl.Append("` IS NULL;");
						writer.WriteLine(sbl.ToString());
						sbl.Clear();

						sbl.Append("PRINT '(");
						sbl.Append(GetTableName(TableDefinitionList[index]));
						sbl.Append(" `");
						sbl.Append(colDef.Name);
						sbl.Append("` from ");
						sbl.Append(GetTableName(lookup.LookupTableDefinition));
						sbl.Append(")';");
						writer.WriteLine(sbl.ToString());
						sbl.Clear();
						writer.WriteLine();

						if (lookup.WhenNotFound != null)
						{
							writer.WriteLine("DECLARE");
							writer.Indentation(true);
							// The counter name is the lookup's Table with spaces turned into
							// underscores, lowercased, then RowCount and the criteria count. For
							// example, table "Order Type" with two criteria gives
							// order_typeRowCount2.
							var rowCountVariable = string.Concat(lookup.Table.Replace(" ", "_").ToLower(), "RowCount", Convert.ToString(ctr));

							sbl.Append(rowCountVariable);
							sbl.Append(" INT := 0;");
							writer.WriteLine(sbl.ToString());
							sbl.Clear();

							writer.Indentation(false);
							writer.WriteLine("BEGIN");
							writer.Indentation(true);

							sbl.Append("SELECT COUNT(*) INTO ");
							sbl.Append(rowCountVariable);
							sbl.Append(" FROM ");
							sbl.Append(GetQualifiedName(TableDefinitionList[index]));
							sbl.Append(" WHERE ");
							sbl.Append(colDef.Name);
							sbl.Append(" IS NULL");

							// Rows whose column value is in IgnoreValues are not counted. The
							// values are appended exactly as stored, so each must already be a SQL
							// literal.
							if (lookup.WhenNotFound.IgnoreValues.Count > 0)
							{
								sbl.Append(" AND NOT ");
								sbl.Append(colDef.Name);
								sbl.Append(" IN (");
								var i = true;
								foreach (var s in lookup.WhenNotFound.IgnoreValues)
								{
									if (!i) sbl.Append(", ");
									else i = false;
									sbl.Append(s);
								}
								sbl.Append(")");
							}
							sbl.Append(";");
							writer.WriteLine(sbl.ToString());
							sbl.Clear();

							// Action values are compared case-sensitively. "error" raises
							// application error -20001 with the count, and "exit" prints the count
							// with DBMS_OUTPUT. Any other value writes only the counting query.
							if ("error".Equals(lookup.WhenNotFound.Action))
							{
								sbl.Append("IF ");
								sbl.Append(rowCountVariable);
								sbl.Append(" > 0");
								sbl.Append(" THEN");
								writer.WriteLine(sbl.ToString());
								sbl.Clear();
								writer.Indentation(true);

								sbl.Append("RAISE_APPLICATION_ERROR(-20001, ");
								sbl.Append(rowCountVariable);
								sbl.Append(" || ' row(s) in ");
								sbl.Append(GetTableName(TableDefinitionList[index]));
								sbl.Append(" without a lookup value for `");
								sbl.Append(colDef.Name);
								sbl.Append('`');
								sbl.Append("');");
								writer.WriteLine(sbl.ToString());
								sbl.Clear();

								writer.Indentation(false);
								writer.WriteLine("END IF;");
							}
							else if ("exit".Equals(lookup.WhenNotFound.Action))
							{
								sbl.Append("IF ");
								sbl.Append(rowCountVariable);
								sbl.Append(" > 0");
								sbl.Append(" THEN");
								writer.WriteLine(sbl.ToString());
								sbl.Clear();
								writer.Indentation(true);

								writer.WriteLine("-- exit");
								sbl.Append("DBMS_OUTPUT.PUT_LINE(");
								sbl.Append(rowCountVariable);
								sbl.Append(" || ' row(s) in ");
								sbl.Append(GetTableName(TableDefinitionList[index]));
								sbl.Append(" without a lookup value for `");
								sbl.Append(colDef.Name);
								sbl.Append('`');
								sbl.Append("');");
								writer.WriteLine(sbl.ToString());
								sbl.Clear();

								writer.Indentation(false);
								writer.WriteLine("END IF;");
							}
							writer.Indentation(false);
							writer.WriteLine("END;");
							writer.WriteLine();
						}
					}
				}

				// A generator writes a block that opens a cursor over rows where the column is
				// NULL, locked FOR UPDATE OF that column. Cursor and variable names come from the
				// column name with spaces turned into underscores and lowercased. For example,
				// "Order No" gives order_no_cur and v_order_no.
				if (!string.IsNullOrEmpty(colDef.Generator))
				{
					writer.WriteLine("-- Generator");
					writer.WriteLine("DECLARE");
					writer.Indentation(true);

					sbl = new StringBuilder();
					sbl.Append("CURSOR ");
					sbl.Append(colDef.Name.Replace(" ", "_").ToLower());
					sbl.Append("_cur IS SELECT ");
					sbl.Append(colDef.Name);
					sbl.Append(" FROM ");
					sbl.Append(GetQualifiedName(TableDefinitionList[index]));
					sbl.Append(" WHERE ");
					sbl.Append(colDef.Name);
					sbl.Append(" IS NULL FOR UPDATE OF ");
					sbl.Append(colDef.Name);
					sbl.Append(";");
					writer.WriteLine(sbl.ToString());
					sbl.Clear();

					sbl.Append("v_");
					sbl.Append(colDef.Name.Replace(" ", "_").ToLower());
					sbl.Append(" ");
					sbl.Append(GeneralScript.GetDataTypeSql(colDef, false));
					sbl.Append(";");
					writer.WriteLine(sbl.ToString());
					sbl.Clear();

					writer.Indentation(false);
					writer.WriteLine("BEGIN");
					writer.Indentation(true);

					sbl.Append("OPEN ");
					sbl.Append(colDef.Name.Replace(" ", "_").ToLower());
					sbl.Append("_cur;");
					writer.WriteLine(sbl.ToString());
					sbl.Clear();

					writer.WriteLine("LOOP");
					writer.Indentation(true);

					sbl.Append("FETCH ");
					sbl.Append(colDef.Name.Replace(" ", "_").ToLower());
					sbl.Append("_cur INTO ");
					sbl.Append("v_");
					sbl.Append(colDef.Name.Replace(" ", "_").ToLower());
					sbl.Append(";");
					writer.WriteLine(sbl.ToString());
					sbl.Clear();

					sbl.Append("EXIT WHEN ");
					sbl.Append(colDef.Name.Replace(" ", "_").ToLower());
					sbl.Append("_cur%NOTFOUND;");
					writer.WriteLine(sbl.ToString());
					sbl.Clear();

					// Every @ in the Generator text is replaced by the variable name. For example,
					// "@ := @ + 1" becomes "v_order_no := v_order_no + 1".
					sbl.Append(colDef.Generator.Replace("@", string.Concat("v_", colDef.Name.Replace(" ", "_").ToLower())));
					sbl.Append(";");
					writer.WriteLine(sbl.ToString());
					sbl.Clear();

					sbl.Append("FROM ");
					sbl.Append(GetQualifiedName(TableDefinitionList[index]));
					sbl.Append(" t;");
					writer.WriteLine(sbl.ToString());
					sbl.Clear();

					sbl.Append("SET ");
					sbl.Append(colDef.Name);
					sbl.Append(" = ");
					sbl.Append("v_");
					sbl.Append(colDef.Name.Replace(" ", "_").ToLower());
					writer.WriteLine(sbl.ToString());
					sbl.Clear();

					writer.WriteLine("WHERE CURRENT OF ");
					sbl.Append(colDef.Name.Replace(" ", "_").ToLower());
					sbl.Append("_cur;");
					writer.WriteLine(sbl.ToString());
					sbl.Clear();

					writer.Indentation(false);
					writer.WriteLine("END LOOP;");

					sbl.Append("CLOSE ");
					sbl.Append(colDef.Name.Replace(" ", "_").ToLower());
					sbl.Append("_cur;");
					writer.WriteLine(sbl.ToString());
					sbl.Clear();

					writer.Indentation(false);
					writer.WriteLine("END;");
					writer.WriteLine();
				}
			}

			// After the column passes come the replace-column statements and the unique post
			// action. A blank line follows the post action only when WriteWhereUniquePostAction
			// reports that it wrote something.
			WriteReplaceColumn(writer, TableDefinitionList[index]);
			writer.WriteLine();

			if (WriteWhereUniquePostAction(writer, TableDefinitionList[index])) writer.WriteLine();

			// Delete statements are written only for tables whose definition has DeleteEnabled.
			if (TableDefinitionList[index].DeleteEnabled)
			{
				WriteWhereUniqueDelete(writer, TableDefinitionList[index], component);
				writer.WriteLine();
			}

			// The RESULT_ table is dropped and rebuilt from the rows whose GTT action column is
			// not NULL. It is then joined to the target through GetMergeOnJoin, with t for the
			// table and s for the source.
			var mergeSql = new StringBuilder();
			mergeSql.Append("DROP TABLE RESULT_");
			mergeSql.Append(TableDefinitionList[index].Name);
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();

			mergeSql.Append("CREATE TABLE RESULT_");
			mergeSql.Append(GetTableName(TableDefinitionList[index]));
			mergeSql.Append(" AS ");
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();
			writer.Indentation(true);

			mergeSql.Append("SELECT * FROM ");
			mergeSql.Append(GetQualifiedName(TableDefinitionList[index]));
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();

			mergeSql.Append("WHERE ");
			mergeSql.Append(ScriptConstants.GttActionColumn);
			mergeSql.Append(" IS NOT NULL");
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();
			writer.Indentation(false);

			mergeSql.Append(") s ON (");
			mergeSql.Append(GeneralScript.GetMergeOnJoin(TableDefinitionList[index], "t", "s"));
			mergeSql.Append(")");
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();

			// The update column list is written only when there are update columns and at least
			// one of them is transient. Each assignment picks the first matching rule: a
			// CurrentDate keyword, a numeric column with Increment above -1, a Default, or
			// otherwise the source column s.
			var colDefs = TableDefinitionList[index].GetUpdateColumnDefinitions().ToArray();
			if (colDefs.Length != 0 && colDefs.Any(a => a.Transient))
			{
				writer.WriteLine("FROM");
				writer.Indentation(true);

				mergeSql.Append("(SELECT ");

				for (var d = 0; d < colDefs.Length; d++)
				{
					if (d > 0)
					{
						mergeSql.Append(", ");
					}
					mergeSql.Append("t.");
					mergeSql.Append('`');
					mergeSql.Append(colDefs[d].Name);
					mergeSql.Append('`');
					mergeSql.Append(" = ");

					// The CurrentDate values SYSDATE, USER and SESSIONUSER map to GETDATE(),
					// CURRENT_USER and SESSION_USER. Other values fall through to the next rules.
					if ("SYSDATE".Equals(colDefs[d].CurrentDate))
					{
						mergeSql.Append("GETDATE()");
					}
					else if ("USER".Equals(colDefs[d].CurrentDate))
					{
						mergeSql.Append("CURRENT_USER");
					}
					else if ("SESSIONUSER".Equals(colDefs[d].CurrentDate))
					{
						mergeSql.Append("SESSION_USER");
					}
					else if (GeneralScript.IsNumericType(colDefs[d]) && colDefs[d].Increment > -1)
					{
						// A Default that parses as an integer is used as the start value, and
						// anything else gives 0. For example, Default 5 with Increment 1 writes "5
						// WHEN TRUE THEN -1 - 1", and Default abc writes "0 WHEN TRUE THEN -1 -
						// 1".
						if (int.TryParse(colDefs[d].Default, out var increment))
						{
							mergeSql.Append(increment);
						}
						else
						{
							mergeSql.Append(0);
						}
						mergeSql.Append(" WHEN TRUE THEN -1 - ");
						mergeSql.Append(colDefs[d].Increment);
					}
					else if (colDefs[d].Default != null)
					{
						mergeSql.Append("COALESCE(");
						mergeSql.Append(colDefs[d].Name);
						mergeSql.Append(", ");
						mergeSql.Append(GeneralScript.ToEscapedString(colDefs[d].Default, colDefs[d]));
						mergeSql.Append(")");
					}
					else
					{
						// With OverrideDataType set, the source column is wrapped in CONVERT to
						// the type from GetDataTypeSql(colDef, true).
						if (!string.IsNullOrEmpty(colDefs[d].OverrideDataType))
						{
							mergeSql.Append("CONVERT(");
						}
						mergeSql.Append("s.");
						mergeSql.Append('`');
						mergeSql.Append(colDefs[d].Name);
						mergeSql.Append('`');
						if (!string.IsNullOrEmpty(colDefs[d].OverrideDataType))
						{
							mergeSql.Append(", ");
							mergeSql.Append(GeneralScript.GetDataTypeSql(colDefs[d], true));
							mergeSql.Append(")");
						}
					}
				}

				writer.WriteLine(mergeSql.ToString());
				mergeSql.Clear();

				mergeSql.Append(") ");
				mergeSql.Append(ScriptConstants.GttActionColumn);
				mergeSql.Append(";");
				writer.WriteLine(mergeSql.ToString());
				mergeSql.Clear();

				writer.Indentation(false);
			}

			mergeSql.Append("WHEN NOT MATCHED THEN");
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();
			writer.Indentation(true);

			// The insert lists use GetInsertColumnDefinitions and the same rule order as the
			// update list. The one difference is that a numeric column with Increment writes only
			// the parsed default, or 0.
			mergeSql.Append("INSERT (");
			var insertColDefs = TableDefinitionList[index].GetInsertColumnDefinitions();

			for (var column = 0; column < insertColDefs.Length; column++)
			{
				if (column > 0)
				{
					mergeSql.Append(", ");
				}
				mergeSql.Append('`');
				mergeSql.Append(insertColDefs[column].Name);
				mergeSql.Append('`');
			}

			mergeSql.Append(") VALUES (");

			for (var v = 0; v < insertColDefs.Length; v++)
			{
				if (v > 0)
				{
					mergeSql.Append(", ");
				}

				if ("SYSDATE".Equals(insertColDefs[v].CurrentDate))
				{
					mergeSql.Append("GETDATE()");
				}
				else if ("USER".Equals(insertColDefs[v].CurrentDate))
				{
					mergeSql.Append("CURRENT_USER");
				}
				else if ("SESSIONUSER".Equals(insertColDefs[v].CurrentDate))
				{
					mergeSql.Append("SESSION_USER");
				}
				else if (GeneralScript.IsNumericType(insertColDefs[v]) && insertColDefs[v].Increment > -1)
				{
					if (int.TryParse(insertColDefs[v].Default, out var increment))
					{
						mergeSql.Append(increment);
					}
					else
					{
						mergeSql.Append(0);
					}
				}
				else if (insertColDefs[v].Default != null)
				{
					mergeSql.Append("COALESCE(");
					mergeSql.Append(insertColDefs[v].Name);
					mergeSql.Append(", ");
					mergeSql.Append(GeneralScript.ToEscapedString(insertColDefs[v].Default, insertColDefs[v]));
					mergeSql.Append(")");
				}
				else
				{
					if (!string.IsNullOrEmpty(insertColDefs[v].OverrideDataType))
					{
						mergeSql.Append("CONVERT(");
					}
					mergeSql.Append("s.");
					mergeSql.Append('`');
					mergeSql.Append(insertColDefs[v].Name);
					mergeSql.Append('`');
					if (!string.IsNullOrEmpty(insertColDefs[v].OverrideDataType))
					{
						mergeSql.Append(", ");
						mergeSql.Append(GeneralScript.GetDataTypeSql(insertColDefs[v], true));
						mergeSql.Append(")");
					}
				}
			}

			mergeSql.Append(")");
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();

			mergeSql.Append(") ");
			mergeSql.Append(ScriptConstants.GttActionColumn);
			mergeSql.Append(";");
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();

			writer.Indentation(false);
			writer.WriteLine();

			// The summary takes the MIN, MAX and COUNT of the action column, with MAX replaced by
			// 0 when it is NULL. The result goes into the report summary variable from
			// VariableHelper and is printed after the table name.
			mergeSql.Append("SELECT MIN(");
			mergeSql.Append(ScriptConstants.GttActionColumn);
			mergeSql.Append("), COALESCE((SELECT MAX(");
			mergeSql.Append(ScriptConstants.GttActionColumn);
			mergeSql.Append("), 0), COUNT(");
			mergeSql.Append(ScriptConstants.GttActionColumn);
			mergeSql.Append(")");
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();

			mergeSql.Append("DECLARE ");
			mergeSql.Append(VariableHelper.GetTableReportSummaryVariableName(TableDefinitionList[index]));
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();

			mergeSql.Append("FROM ");
			mergeSql.Append(GetQualifiedName(TableDefinitionList[index]));
			mergeSql.Append(";");
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();
			writer.WriteLine();

			mergeSql.Append("PRINT '(");
			mergeSql.Append(GetTableName(TableDefinitionList[index]));
			mergeSql.Append("' || ");
			mergeSql.Append(VariableHelper.GetTableReportSummaryVariableName(TableDefinitionList[index]));
			mergeSql.Append(");");
			writer.WriteLine(mergeSql.ToString());
			mergeSql.Clear();
			writer.WriteLine();
		}
		#endregion
	}
}

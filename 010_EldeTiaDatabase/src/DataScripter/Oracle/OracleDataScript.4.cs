/*
 * Generates the text of three Oracle stored procedures for one table and writes it through an
 * ISqlWriter: a SET_ procedure that counts matching key rows, a COMPARE_ procedure over
 * update-trigger columns, and an ADD_ procedure that selects distinct key values under the table's
 * joins and filters. Each method builds one fragment at a time in a StringBuilder, writes it as a
 * line, then clears the builder so the next fragment starts empty. Table aliases come from
 * TableAliasUtil.IntToAA with a counter that starts at 1 and goes up per nested query, so each
 * subquery gets its own alias. The parameter list, target table name and key joins come from
 * GetParameterListDataComponent, GetTargetTableName and GeneralScript.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EldeTia.Data.Model;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.DataScripter.Oracle.Helpers;
using EldeTia.Database.Helper;
using EldeTia.Database.Script.Utils;
using EldeTia.Database.Template;
using EldeTia.Database.Utils;

namespace EldeTia.Database.DataScripter.Oracle
{
    public partial class OracleDataScript : IScript
    {
        /// <summary>
        /// This builds the Select DataComponent Row Comparing Procedure for the Component Table.  We are checking for existence here.
        /// </summary>
        private void SelectRowExistProcDataComponent(ISqlWriter sqlWriter, TableDefinition currentTable)
        {
            // The builder is reused for every fragment, so each WriteLine must be followed by
            // Clear, or the next line would repeat the text already written.
            var strBuilder = new StringBuilder();
            strBuilder.Append("CREATE OR REPLACE PROCEDURE \"SET_").Append(currentTable.Name);
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            // The procedure parameters come from GetParameterListDataComponent, with the r_retcode
            // output parameter appended after them on its own line.
            strBuilder.Append("\"").Append(GetParameterListDataComponent(currentTable))
                .Append("\r\nr_retcode OUT NUMBER\r\n");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            // The local declarations include a variable named after the GttActionColumn of
            // c39b090f511bba827331c25762bc53d31, which starts as 'ADD' in this procedure.
            strBuilder
                .Append("\r\nIS\r\ncurrent_component_version VARCHAR2(40);\r\nrStatus number;\r\nrRetcode number;\r\n")
                .Append(c39b090f511bba827331c25762bc53d31.GttActionColumn)
                .Append(" VARCHAR2(100) := 'ADD';\r\n");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            sqlWriter.WriteLine("BEGIN");
            // Indentation is switched on after BEGIN and switched off again before END, so the
            // procedure body lines are indented.
            sqlWriter.Indentation(true);

            // Alias 1 is for the first count query; the counter then moves to 2 and 3 so that the
            // later outer and inner queries never reuse an alias.
            var num = 1;
            var selectAlias = TableAliasUtil.IntToAA(num);
            // The first count goes into rStatus and joins the key columns under alias 1 to
            // GTT_COMPONENT.COMPONENT_KEY_VALUE.
            strBuilder.Append("SELECT COUNT(*) INTO rStatus FROM ");
            strBuilder.Append(GeneralScript.GetKeyColumns(currentTable, selectAlias));
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            strBuilder.Append("WHERE EXISTS (SELECT ").Append(GetParameterListDataComponent(currentTable))
                .Append(" ").Append(selectAlias).Append(" ");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            strBuilder.Append("WHERE ");
            strBuilder.Append(GeneralScript.GetKeyColumnJoined(currentTable, selectAlias,
                "GTT_COMPONENT.COMPONENT_KEY_VALUE"));
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();
            // ROWNUM = 1 stops the EXISTS check after the first matching row.
            sqlWriter.WriteLine(") AND ROWNUM = 1;");

            num++;
            var updateAlias = TableAliasUtil.IntToAA(num);

            // The second count goes into rRetcode and reads the target table under alias 2.
            strBuilder.Append("SELECT count(*) INTO rRetcode FROM ");
            strBuilder.Append(GeneralScript.GetKeyColumns(currentTable, updateAlias));
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            strBuilder.Append("WHERE EXISTS (SELECT ").Append(GetTargetTableName(currentTable))
                .Append(" ").Append(updateAlias).Append(" ");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            num++;
            var otherAlias = TableAliasUtil.IntToAA(num);

            // The inner NOT EXISTS query uses alias 3 and is correlated with alias 2 through the
            // key join on the next line.
            strBuilder.Append("     WHERE NOT EXISTS (SELECT ").Append(GetParameterListDataComponent(currentTable))
                .Append(" ").Append(otherAlias).Append("  WHERE ");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            strBuilder.Append(GeneralScript.GetKeyColumnJoined(currentTable, updateAlias, otherAlias));
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();
            // The two closing parentheses close the NOT EXISTS subquery and then the outer EXISTS
            // subquery.
            sqlWriter.WriteLine("));");

            sqlWriter.Indentation(false);
            sqlWriter.WriteLine("END;");
        }

        /// <summary>
        /// This builds the Update DataComponent Row Comparing Procedure for the Component Table
        /// </summary>
        private bool SelectRowUpdatedProcDataComponent(ISqlWriter sqlWriter, TableDefinition currentTable)
        {
            // The update column definitions are copied into an array because the method scans them
            // three times: once in Any and once in each of the two condition loops.
            var columnList = currentTable.GetUpdateColumnDefinitions().ToArray();
            // With no update columns, or none marked UpdateTrigger, nothing is written and false
            // is returned, so the caller can tell that no COMPARE_ procedure was produced.
            if (columnList.Length == 0 || !columnList.Any(t => t.UpdateTrigger))
                return false;

            var strBuilder = new StringBuilder();
            strBuilder.Append("CREATE OR REPLACE PROCEDURE \"COMPARE_").Append(currentTable.Name);
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            // Here r_retcode follows the parameter list directly, with no line break between them
            // as in the SET_ procedure.
            strBuilder.Append("\"").Append(GetParameterListDataComponent(currentTable)).Append("r_retcode OUT NUMBER\r\n");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            // Unlike in the SET_ procedure, the GttActionColumn variable is declared here without
            // a starting value.
            strBuilder
                .Append("IS\r\ncurrent_component_version VARCHAR2 (40);\r\nrStatus number;\r\nrRetcode number;\r\n")
                .Append(c39b090f511bba827331c25762bc53d31.GttActionColumn)
                .Append(" VARCHAR2 (100) ;");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            sqlWriter.WriteLine("BEGIN");
            sqlWriter.Indentation(true);

            var num = 1;
            var selectAlias = TableAliasUtil.IntToAA(num);
            strBuilder.Append("SELECT COUNT(*) INTO rStatus FROM ");

            var firstCondition = true;
            // The columns with UpdateTrigger set become conditions joined by OR, so the count is
            // non-zero when any one of them meets its condition.
            for (var i = 0; i < columnList.Length; i++)
            {
                // Computed columns are skipped even when they are marked UpdateTrigger.
                if (columnList[i].IsComputed || !columnList[i].UpdateTrigger)
                    continue;

                // firstCondition changes only once a column is kept, so skipped columns never
                // cause a leading or doubled " OR ".
                if (!firstCondition)
                    strBuilder.Append(" OR ");
                firstCondition = false;

                // nchar, nvarchar and xml columns are wrapped in a byte-length test of the trimmed
                // value, with xml read through getClobVal(); the closing part of that wrapper is
                // appended for all three types.
                if ("nchar".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase) ||
                    "nvarchar".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase))
                {
                    strBuilder.Append("LENGTHB(IFNULL(TRIM(");
                }

                if ("xml".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase))
                {
                    strBuilder.Append("LENGTHB(IFNULL(TRIM(");
                }

                // For an nvarchar column Name, this loop pass produces
                // LENGTHB(IFNULL(TRIM("A."Name", ' '), 0)) > 0, where A stands for whatever
                // IntToAA(1) returns; a column of any other type is written as the bare quoted
                // column.
                strBuilder.Append("\"");
                strBuilder.Append(selectAlias);
                strBuilder.Append(".\"").Append(columnList[i].Name).Append("\"");

                if ("xml".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase))
                {
                    strBuilder.Append(".getClobVal()");
                }

                if ("nchar".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase) ||
                    "nvarchar".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase) ||
                    "xml".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase))
                {
                    strBuilder.Append(", ' '), 0)) > 0");
                }
            }

            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            // This first query is limited by the key join to GTT_COMPONENT.COMPONENT_KEY_VALUE and
            // by ROWNUM = 1, as in the SET_ procedure.
            strBuilder.Append("     AND EXISTS (SELECT ").Append(GetParameterListDataComponent(currentTable))
                .Append(" ").Append(selectAlias).Append("\"");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            strBuilder.Append("        WHERE ")
                .Append(GeneralScript.GetKeyColumnJoined(currentTable, selectAlias, "GTT_COMPONENT.COMPONENT_KEY_VALUE"));
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();
            sqlWriter.WriteLine(") AND ROWNUM = 1;");

            num++;
            var updateAlias = TableAliasUtil.IntToAA(num);
            // The second pass repeats the same column conditions against the target table under
            // alias 2.
            strBuilder.Append("SELECT count(*) INTO rStatus FROM ");

            firstCondition = true;
            for (var i = 0; i < columnList.Length; i++)
            {
                if (columnList[i].IsComputed || !columnList[i].UpdateTrigger)
                    continue;

                if (!firstCondition)
                {
                    strBuilder.Append(" OR ");
                }
                firstCondition = false;

                if ("nchar".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase) ||
                    "nvarchar".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase))
                {
                    strBuilder.Append("LENGTHB(IFNULL(TRIM(");
                }

                if ("xml".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase))
                {
                    strBuilder.Append("LENGTHB(IFNULL(TRIM(");
                }

                strBuilder.Append("\"");
                // num is 2 at this point, so IntToAA(num) yields the same alias as updateAlias.
                strBuilder.Append(TableAliasUtil.IntToAA(num));
                strBuilder.Append(".\"").Append(columnList[i].Name).Append("\"");

                if ("xml".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase))
                {
                    strBuilder.Append(".getClobVal()");
                }

                if ("nchar".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase) ||
                    "nvarchar".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase) ||
                    "xml".Equals(columnList[i].DataType, StringComparison.OrdinalIgnoreCase))
                {
                    strBuilder.Append(", ' '), 0)) > 0");
                }
            }

            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            strBuilder.Append("     AND EXISTS (SELECT ").Append(GetTargetTableName(currentTable))
                .Append(" ").Append(updateAlias).Append("\"");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            num++;
            // Alias 3 names the inner NOT EXISTS query, which is matched to alias 2 on the key
            // columns.
            var otherAlias = TableAliasUtil.IntToAA(num);
            strBuilder.Append("     AND NOT EXISTS (SELECT ").Append(GetParameterListDataComponent(currentTable))
                .Append(" ").Append(otherAlias).Append("        WHERE ");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            strBuilder.Append(GeneralScript.GetKeyColumnJoined(currentTable, updateAlias, otherAlias));
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();
            sqlWriter.WriteLine("));");

            sqlWriter.Indentation(false);
            sqlWriter.WriteLine("END;\r\n");
            // true tells the caller that a COMPARE_ procedure was written.
            return true;
        }

        /// <summary>
        /// This builds the Insert DataComponent Row Comparing Procedure for the Component Table
        /// </summary>
        private void InsertRowProcDataComponent(ISqlWriter sqlWriter, TableDefinition currentTable, Data.Model.Component currentComponent)
        {
            var strBuilder = new StringBuilder();
            strBuilder.Append("CREATE OR REPLACE PROCEDURE \"ADD_").Append(currentTable.Name);
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            /*
             * Initialize column filter for this table
             */
            var columnList = new List<string>();
            // The parameter list is opened with a parenthesis here, followed by r_retcode and the
            // start of the local declarations.
            strBuilder.Append("\"\r\n(").Append(GetParameterListDataComponent(currentTable))
                .Append("r_retcode OUT NUMBER\r\nIS\r\nrStatus number;\r\nrRetcode number;\r\n");

            // The key columns are the primary key columns followed by the alternative key columns,
            // with duplicates dropped; Contains compares names case-sensitively, so Id and ID
            // would both be kept.
            foreach (var column in currentTable.GetPrimaryKeyDefinitions())
            {
                if (!columnList.Contains(column.Name))
                {
                    columnList.Add(column.Name);
                }
            }

            foreach (var column in currentTable.GetAlternativeKeyDefinitions())
            {
                if (!columnList.Contains(column.Name))
                {
                    columnList.Add(column.Name);
                }
            }

            var firstCl = true;
            // The sort ignores case, so primary key {Id} with alternative keys {Code, Id} becomes
            // {Id, Code} and then {Code, Id}; all three column lists below use this order.
            columnList.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (var columnName in columnList)
            {
                if (!firstCl) strBuilder.Append(", ");
                strBuilder.Append("\"").Append(columnName).Append("\"");
                firstCl = false;
            }
            // The GttActionColumn entry is separated from the key names by a comma only when at
            // least one key name was written.
            if (!firstCl) strBuilder.Append(", ");
            strBuilder.Append("\"").Append(c39b090f511bba827331c25762bc53d31.GttActionColumn).Append("\"").Append(" VARCHAR2 (100) ;\r\n");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();
            sqlWriter.WriteLine("BEGIN");

            // The first SELECT DISTINCT qualifies each key column with the table's own Alias
            // rather than a generated one.
            strBuilder.Append("SELECT DISTINCT ");
            firstCl = true;
            foreach (var columnName in columnList)
            {
                if (!firstCl) strBuilder.Append(", ");
                strBuilder.Append("\"").Append(currentTable.Alias).Append(".\"").Append(columnName).Append("\"");
                firstCl = false;
            }
            // A ")" follows the last key column, and stands alone when there were no key columns.
            strBuilder.Append(")\r\n");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            strBuilder.Append("WHERE EXISTS (SELECT ").Append(GetTargetTableName(currentTable))
                .Append(" ").Append(currentTable.Alias).Append("\"");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            // Each join table whose Relationship is not None adds one trimmed join line from
            // QueryHelper.ProcessJoinTable, in the order given by JoinTables.
            foreach (var joinTable in currentTable.Table.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.None))
                {
                    strBuilder.Append(QueryHelper.ProcessJoinTable(currentTable, joinTable).Trim());
                    sqlWriter.WriteLine(strBuilder.ToString());
                    strBuilder.Clear();
                }
            }

            // hasWhereClause is shared by the table filters and the join filters, so only the
            // first criterion of either kind opens the WHERE clause.
            var hasWhereClause = false;
            var table = currentTable.Table;
            if (table != null)
            {
                foreach (var filter in table.Filters)
                {
                    if (!hasWhereClause)
                    {
                        var criterion = QueryHelper.GetFilterCriterion(currentTable, filter).Trim();
                        strBuilder.Append("WHERE ");
                        // The first criterion loses its first four characters after trimming: if
                        // it is " AND x = 1", trimming gives "AND x = 1" and Substring(4) leaves
                        // "x = 1"; a trimmed criterion shorter than four characters would make
                        // Substring throw.
                        strBuilder.Append(criterion.Substring(4));
                        hasWhereClause = true;
                    }
                    else
                    {
                        // Later criteria are appended untrimmed, and " AND " is added only when
                        // the criterion does not already start with it.
                        var criterion = QueryHelper.GetFilterCriterion(currentTable, filter);
                        if (!criterion.StartsWith(" AND "))
                        {
                            strBuilder.Append(" AND ");
                        }
                        strBuilder.Append(criterion);
                    }
                }
            }

            // Join filters follow the table filters under the same rule: the first one opens WHERE
            // with its first four characters removed, and later ones are joined with AND.
            foreach (var joinTable in table.JoinTables)
            {
                if (!joinTable.Relationship.Equals(Relationship.None))
                {
                    if (!hasWhereClause)
                    {
                        var joinFilter = QueryHelper.ProcessJoinFilter(joinTable).Trim();
                        strBuilder.Append("WHERE ");
                        strBuilder.Append(joinFilter.Substring(4));
                        hasWhereClause = true;
                    }
                    else
                    {
                        var joinFilter = QueryHelper.ProcessJoinFilter(joinTable);
                        if (!joinFilter.StartsWith(" AND "))
                        {
                            strBuilder.Append(" AND ");
                        }
                        strBuilder.Append(joinFilter);
                    }
                }
            }

            // At this point the builder holds only the WHERE text, because the SELECT and join
            // lines were already written and cleared, so variable values are substituted only into
            // filter criteria. Replacements are made in the order the dictionary is enumerated, so
            // a value that contains another key is replaced again.
            if (currentComponent.Variables != null)
            {
                foreach (var variable in currentComponent.Variables)
                {
                    strBuilder.Replace(variable.Key, variable.Value);
                }
            }

            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();
            sqlWriter.WriteLine(");");

            // The second SELECT DISTINCT lists the same key columns in the same order, this time
            // qualified with GTT_COMPONENT.COMPONENT_KEY_VALUE.
            strBuilder.Append("SELECT DISTINCT ");
            firstCl = true;
            foreach (var columnName in columnList)
            {
                if (!firstCl) strBuilder.Append(", ");
                strBuilder.Append("\"").Append("GTT_COMPONENT.COMPONENT_KEY_VALUE").Append(".\"").Append(columnName).Append("\"");
                firstCl = false;
            }
            strBuilder.Append(")\r\n");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();

            // This last fragment closes the subquery with ");" and ends the procedure with END,
            // without the indentation calls used by the other two procedures.
            strBuilder.Append("WHERE EXISTS (SELECT ").Append(GetParameterListDataComponent(currentTable)).Append(");\r\nEND;");
            sqlWriter.WriteLine(strBuilder.ToString());
            strBuilder.Clear();
        }
    }
}

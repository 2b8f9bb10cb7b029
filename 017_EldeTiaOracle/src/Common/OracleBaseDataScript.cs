/*
 * Generates a PL/SQL data deployment script for one configured data component: rows are read from
 * a source connection, staged in a temporary table, marked for insert, update or delete, and then
 * merged into the real table. Initialize must run first. It resolves every configured table and
 * lookup into a TableDefinition held in TableDictionary, assigns aliases from one shared counter,
 * and links joins. ProcessTable then writes, for one table, the staging INSERTs, transient key
 * resolution, lookup and generator updates, action marking and the final MERGE. XML columns get
 * XPath-driven lookup substitution along the way. ProcessDelete and ProcessCleanUp write the
 * follow-up statements for the same table ids. Subclasses supply data access, the data source
 * setup and the GenerateScript driver that calls these steps in order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using EldeTia.Database;
using EldeTia.Database.Template;
using System.Linq;
using System;
using EldeTia.Database.DataScripter.Builder;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Data;
using System.Threading;
using Catel.Logging;
using EldeTia.Database.Services;
using System.Collections.Concurrent;
using EldeTia.Database.Model;
using Catel;
using EldeTia.Database.Utils;
using EldeTia.Oracle.Common.Scripting.Helpers;
using EldeTia.Oracle.Common.Scripting.Extensions;

namespace EldeTia.Oracle.Common
{
    /// <summary>
    /// Abstract base that holds per-run state: the table map, the alias counter and a cache of temp
    /// table models. Subclasses provide FillDataTable, AsEnumerable and GetField for reading rows,
    /// plus InitializeDataSource, GenerateScript, ProcessSetups and ProcessTearDowns. Because the
    /// alias counter and TableDictionary are instance fields, one instance produces one consistent
    /// set of aliases per Initialize call, and every Process method assumes Initialize has already
    /// filled the map for the ids it receives.
    /// </summary>
    public abstract class OracleBaseDataScript
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by the configured table Id and filled only by Initialize, and only for tables
        /// whose model could be loaded. ProcessTable, ProcessDelete, ProcessCleanUp and
        /// GetGlobalTempTableScript all read it through the indexer, so passing an id that did not
        /// resolve throws KeyNotFoundException rather than skipping the table.
        /// </summary>
        protected readonly Dictionary<int, TableDefinition> TableDictionary = new Dictionary<int, TableDefinition>();
        /// <summary>
        /// Caches models built from the component's temp table declarations, keyed by the exact
        /// name passed in. The search in LoadTempDatabaseTable ignores case, but this key does not,
        /// so two spellings that differ only in case get separate but identical cache entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseTable> _tempDatabaseTableDictionary = new ConcurrentDictionary<string, DatabaseTable>();
        private readonly IDatabaseModelService _databaseModelService;
        protected readonly DataComponent Component;
        /// <summary>
        /// Stays empty unless the component declares a schema. It is only consulted when
        /// IncludeSchema is on, for tables that carry no schema of their own.
        /// </summary>
        private string _defaultSchema = string.Empty;
        protected string DataSource = string.Empty;

        /// <summary>
        /// Last alias number handed out. It is reset to zero in Initialize, so the first alias
        /// produced by NextAlias comes from the value 1.
        /// </summary>
        private int _aliasIndex;
        protected string Database = string.Empty;

        /// <summary>
        /// Each read increments the counter before converting it, so merely reading this property
        /// consumes an alias. Tables without an alias are handled in the first pass of Initialize
        /// and lookups in the second pass, so lookups always receive later numbers than the tables.
        /// </summary>
        private string NextAlias
        {
            get
            {
                _aliasIndex++;
                return TableAliasUtil.IntToAA(_aliasIndex);
            }
        }

        /// <summary>
        /// Both dependencies are required and are rejected when null. The component is kept for the
        /// whole lifetime of the instance, and Initialize writes aliases back into its table and
        /// lookup objects.
        /// </summary>
        protected OracleBaseDataScript(DataComponent component, IDatabaseModelService databaseModelService)
        {
            Argument.IsNotNull(() => component);
            Argument.IsNotNull(() => databaseModelService);

            Component = component;
            _databaseModelService = databaseModelService;
        }

        /// <summary>
        /// Subclass hook. Initialize calls it first, with the same connection, before any table
        /// model is loaded.
        /// </summary>
        protected abstract void InitializeDataSource(IDbConnection conn);

        /// <summary>
        /// Works in two passes over Component.Tables. The first pass loads a model for each table
        /// and registers it. The second pass wires joins and lookups, which needs every table to be
        /// registered first because a join refers to another table by ReferenceId. Calling it again
        /// rebuilds the map from scratch in alias terms, since the counter is reset, but aliases
        /// already written back onto the configuration objects are kept.
        /// </summary>
        public void Initialize(IDbConnection conn)
        {
            InitializeDataSource(conn);

            // Resetting here makes repeated initializations of the same component number their
            // generated aliases from 1 again, instead of continuing from the previous run.
            _aliasIndex = 0;

            // An empty component schema leaves the previous default in place. On a fresh instance
            // that default is the empty string.
            if (!string.IsNullOrEmpty(Component.Schema))
            {
                _defaultSchema = Component.Schema;
            }

            foreach (var table in Component.Tables)
            {
                // With IncludeSchema off the schema stays null. The model is then loaded without a
                // schema, and GetTableName later emits the bare quoted table name. With it on, a
                // table's own schema takes precedence over the component default.
                string schema = null;
                if (Component.IncludeSchema)
                {
                    if (!string.IsNullOrEmpty(table.Schema))
                    {
                        schema = table.Schema;
                    }
                    else
                    {
                        schema = _defaultSchema;
                    }
                }

                DatabaseTable databaseTable;
                // Names starting with '#' or '@' are not looked up in the database. They are built
                // from the component's temp table declarations through LoadTempDatabaseTable,
                // which returns null and logs when no declaration matches.
                if (table.TableName.StartsWith("#") || table.TableName.StartsWith("@"))
                {
                    databaseTable = LoadTempDatabaseTable(table.TableName);
                }
                else
                {
                    databaseTable = _databaseModelService.LoadDatabaseTable(conn, schema, table.TableName, false);
                }

                // A table whose model is null is skipped without error. The second pass leaves it
                // alone through the ContainsKey check, but any join in another table that
                // references its Id will still fail at the indexer.
                if (databaseTable != null)
                {
                    // Only blank aliases are generated, and the result is stored on the
                    // configuration object itself. For example, with tables A (blank alias), B
                    // (alias "X") and C (blank alias), A gets the alias for 1, B keeps "X" and C
                    // gets the alias for 2.
                    if (string.IsNullOrWhiteSpace(table.Alias))
                    {
                        table.Alias = NextAlias;
                    }

                    var tableDef = new TableDefinition(table.Alias, schema, table, databaseTable);

                    // The table's own flag wins only when it was specified and differs from the
                    // component flag. In every other case the component flag is used. For example,
                    // a component with delete enabled and a table that specifies false gives
                    // false, while a table that specifies nothing gives true. The outcome is the
                    // same as "specified ? table flag : component flag".
                    if (table.DeleteEnabledSpecified && (table.DeleteEnabled != Component.DeleteEnabled))
                    {
                        tableDef.DeleteEnabled = table.DeleteEnabled;
                    }
                    else
                    {
                        tableDef.DeleteEnabled = Component.DeleteEnabled;
                    }

                    // A duplicate Id replaces the earlier entry, so the last table with a given Id
                    // is the one processed.
                    if(TableDictionary.ContainsKey(table.Id)) TableDictionary.Remove(table.Id);
                    TableDictionary.Add(table.Id, tableDef);
                }
            }

            // The second pass runs only for tables that resolved. It needs the complete map
            // because joins look up their reference table by Id.
            foreach (var table in Component.Tables)
            {
                if (TableDictionary.ContainsKey(table.Id))
                {
                    var tableDef = TableDictionary[table.Id];
                    foreach (var join in table.JoinTables)
                    {
                        // Both ends are attached to the join before GetJoinColumns is read,
                        // because the column pairs are obtained from a join whose table and
                        // reference table are already set.
                        var referenceTableDef = TableDictionary[join.ReferenceId];
                        join.Table = tableDef;
                        join.ReferenceTable = referenceTableDef;
                        var transientColumns = join.GetJoinColumns();
                        foreach (var kvp in transientColumns)
                        {
                            // When the value side of a join-column pair is transient, the column
                            // named by the key is marked transient on this table. ProcessTable
                            // then writes NULL for that column in the staging INSERT, and the
                            // transient join key MERGE fills it in later.
                            if (kvp.Value.Transient)
                            {
                                var refCol = tableDef.GetColumnDefinition(kvp.Key.Name);
                                if (refCol != null)
                                {
                                    refCol.Transient = true;
                                }
                            }
                        }
                    }

                    // Lookups and XPath lookups receive the owning table's schema, which is null
                    // when IncludeSchema is off. Each one draws an alias from the same counter, so
                    // with IncludeSchema either way, the lookup aliases follow directly after the
                    // table aliases.
                    foreach (var column in tableDef.ColumnDefinitions)
                    {
                        if (column.HasLookup)
                        {
                            foreach (var lookup in column.Lookups)
                            {
                                InitializeLookup(conn, tableDef.Schema, lookup);
                            }
                        }

                        if (column.IsXmlColumn)
                        {
                            foreach (var xpath in column.XmlColumn.Xpaths)
                            {
                                InitializeXpathColumn(conn, tableDef.Schema, xpath);
                            }
                        }
                    }

                    // The sorted order decides the order in which ProcessTable writes lookup
                    // MERGEs, generator blocks and XML substitution sections, and how XML subtypes
                    // are numbered. It does not affect the column order of the staging INSERTs,
                    // which follows the query result.
                    tableDef.ColumnDefinitions.Sort(new ColumnComparer());
                }
            }
        }

        /// <summary>
        /// Walks the XPath tree depth-first, initializing the lookups of every nested XPath before
        /// this node's own lookups. All levels share the owning table's schema.
        /// </summary>
        private void InitializeXpathColumn(IDbConnection conn, string schema, XmlColumnXpath xpathColumn)
        {
            foreach (var xpathSubColumn in xpathColumn.Xpaths)
            {
                InitializeXpathColumn(conn, schema, xpathSubColumn);
            }

            foreach (var lookup in xpathColumn.Lookups)
            {
                InitializeLookup(conn, schema, lookup);
            }
        }

        /// <summary>
        /// Resolves a lookup's table model and fills in missing sizes. The schema computed here
        /// goes only into the lookup's TableDefinition, which GetTableName uses to qualify the
        /// lookup table in the generated SQL. The model itself is loaded with the owning table's
        /// schema.
        /// </summary>
        private void InitializeLookup(IDbConnection conn, string tableSchema, Lookup lookup)
        {
            string schema = null;

            if (Component.IncludeSchema)
            {
                if (!string.IsNullOrEmpty(lookup.Schema))
                {
                    schema = lookup.Schema;
                }
                else
                {
                    schema = tableSchema;
                }
            }

            DatabaseTable databaseTable;
            // A table name that starts with the component's temp alias and an underscore is first
            // looked up among the declared temp tables.
            if (lookup.Table.StartsWith(Component.TempTableAlias + "_"))
            {
                databaseTable = LoadTempDatabaseTable(lookup.Table);
                if (databaseTable == null && lookup.Table.StartsWith(Component.TempTableAlias + "_"))
                {
                    databaseTable = _databaseModelService.LoadDatabaseTable(conn, tableSchema, lookup.Table.Substring(4), false);
                }
            }
            else
            {
                databaseTable = _databaseModelService.LoadDatabaseTable(conn, tableSchema, lookup.Table, false);
            }

            // When no model is found, the lookup is left without a TableDefinition and nothing
            // else is set on it.
            if (databaseTable != null)
            {
                // A blank alias is drawn from the shared counter and written back onto the lookup
                // configuration.
                if (string.IsNullOrWhiteSpace(lookup.Alias))
                {
                    lookup.Alias = NextAlias;
                }

                lookup.LookupTableDefinition = new TableDefinition(lookup.Alias, schema, databaseTable);

                // A length below 1 is treated as unset and copied from the lookup table's column,
                // so a later CAST built with GetDataTypeSql gets a real size. For example, a
                // lookup with length 0 on a column of length 50 ends up with length 50. A column
                // missing from the model leaves the length unchanged.
                if (lookup.Length < 1)
                {
                    var lutd = lookup.LookupTableDefinition.GetColumnDefinition(lookup.Column);
                    if (lutd != null)
                    {
                        lookup.Length = lutd.Length;
                    }
                }

                // Criteria lengths are filled the same way, each from the lookup table column it
                // names.
                foreach (var criteria in lookup.Criterias)
                {
                    if (criteria.Length < 1)
                    {
                        var lutd = lookup.LookupTableDefinition.GetColumnDefinition(criteria.Column);
                        if (lutd != null)
                        {
                            criteria.Length = lutd.Length;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the complete section for one table in a fixed order. Data is staged first and
        /// transient keys resolved. Then lookups and generators fill the remaining NULLs, rows are
        /// marked INSERT, UPDATE or DELETE, and finally everything is merged into the real table
        /// with a summary. Each later statement depends on the earlier ones having run inside the
        /// same session, because they all read and update the same temporary table.
        /// </summary>
        protected void ProcessTable(int tableId, ISqlWriter writer, IDbConnection conn, EldeTia.Data.Model.Component itemComponent, bool deleteMode, bool excludeData)
        {
            var tableDef = TableDictionary[tableId];

            // A table with inserts, updates and deletes all disabled produces no output at all,
            // not even its title.
            if (!tableDef.Table.InsertEnabled && !tableDef.Table.UpdateEnabled && !tableDef.DeleteEnabled)
            {
                return;
            }

            GeneralScript.WriteTableTitle(writer, tableDef.Schema, tableDef.Name);

            // Each option becomes a separate session statement written as "SET name value;". For
            // example, an option named DEFINE with value OFF yields "SET DEFINE OFF;".
            if (tableDef.Table.Options.Any())
            {
                foreach (var option in tableDef.Table.Options)
                {
                    writer.WriteLine("SET " + option.Name + " " + option.Value + ";");
                }

                writer.WriteLine();
            }

            // QueryHelper builds the SELECT for the current source data from the table definition
            // and the item component; excludeData is passed through to it. FillDataTable then
            // loads the whole result into memory.
            var sqlquery = QueryHelper.GetTableDataQuery(tableDef, itemComponent, excludeData);

            var dataTable = FillDataTable(sqlquery, conn);

            // Outer key is the XML column name, inner key the XPath select. The map lives for all
            // rows of this table, so a lookup value substituted in one row is not queried again
            // for later rows.
            var xmlColumnSubstitutions = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();

            var columns = dataTable.Columns.Cast<DataColumn>().ToArray();

            foreach (var row in dataTable.Rows.Cast<DataRow>())
            {
                var line = new StringBuilder();
                line.Append("INSERT INTO ");
                line.Append(Component.GetTempTableName(tableDef));
                line.Append(" (");

                var first = true;
                // Builds the column list of the staging INSERT. Query columns that have no
                // definition are always included, while defined columns are included only when
                // marked Include and not computed. The VALUES loop below must apply exactly the
                // same test so the number of values matches the number of columns.
                foreach (var column in columns.ToArray())
                {
                    var columnDefinition = tableDef.GetColumnDefinition(column.ColumnName);
                    if ((columnDefinition == null) || columnDefinition.Include && !columnDefinition.IsComputed)
                    {
                        if (!first)
                        {
                            line.Append(", ");
                        }
                        else
                        {
                            first = false;
                        }

                        line.Append("\"");
                        line.Append(column.ColumnName);
                        line.Append("\"");
                    }
                }
                line.Append(") VALUES (");

                first = true;
                foreach (var column in columns.ToArray())
                {
                    var columnDefinition = tableDef.GetColumnDefinition(column.ColumnName);
                    // A query column with no definition is written exactly as read. Among these
                    // are the lookup criteria columns named "<TableAlias>_<column>", which the
                    // transient lookup check below and the lookup MERGEs read from the staging
                    // table.
                    if (columnDefinition == null)
                    {
                        if (!first)
                        {
                            line.Append(", ");
                        }
                        else
                        {
                            first = false;
                        }

                        // A database NULL is escaped with the column's .NET type and no
                        // definition, so the literal follows the type the query returned.
                        if (row.IsNull(column))
                        {
                            if (column != null)
                            {
                                line.Append(GeneralScript.ToEscapedString(null, column.DataType, columnDefinition));
                            }
                            else
                            {
                                line.Append(GeneralScript.ToEscapedString(null, typeof(string), columnDefinition));
                            }
                        }
                        else
                        {
                            if (column != null)
                            {
                                line.Append(GeneralScript.ToEscapedString(row[column.ColumnName],
                                    column.DataType, columnDefinition));
                            }
                        }
                    }
                    else
                    {
                        if (columnDefinition != null && (columnDefinition.Include && !columnDefinition.IsComputed))
                        {
                            if (!first)
                            {
                                line.Append(", ");
                            }
                            else
                            {
                                first = false;
                            }

                            // Values are chosen in priority order. Transient columns get NULL so a
                            // later MERGE can resolve them. A fixed configured Value comes next,
                            // then lookup handling, then a database NULL, then XML substitution,
                            // and finally the raw value. Only the first matching case applies.
                            if (columnDefinition.Transient)
                            {
                                line.Append("NULL");
                            }
                            else if (columnDefinition.Value != null)
                            {
                                line.Append(GeneralScript.ToEscapedString(columnDefinition.Value, columnDefinition));
                            }
                            else if (columnDefinition.HasLookup)
                            {
                                // A transient lookup turns the column into NULL as soon as any of
                                // its criteria columns holds a value in this row. For example, a
                                // lookup with alias LU and criterion CODE, on a row whose LU_CODE
                                // is 'X', writes NULL. The lookup MERGE from WriteLookup then sets
                                // the column, because it only updates rows where the column IS
                                // NULL.
                                var transient = false;
                                foreach (var lookup in columnDefinition.Lookups)
                                {
                                    if (lookup.Transient)
                                    {
                                        if (lookup.Criterias.Any(criteria => !row.IsNull(lookup.TableAlias + "_" + criteria.Column)))
                                        {
                                            transient = true;
                                            break;
                                        }
                                    }
                                }

                                if (transient)
                                {
                                    line.Append("NULL");
                                }
                                else
                                {
                                    // With no transient lookup applying, the source value is kept.
                                    // The lookup MERGE will then leave the row alone unless that
                                    // value is NULL.
                                    line.Append(GeneralScript.ToEscapedString(row[column.ColumnName], columnDefinition));
                                }
                            }
                            else if (row.IsNull(column))
                            {
                                line.Append(GeneralScript.ToEscapedString(null, columnDefinition));
                            }
                            else if (columnDefinition.IsXmlColumn && columnDefinition.XmlColumn.Xpaths.Any())
                            {
                                // Each XML column gets its own substitution map on first use,
                                // shared by every later row of the same column.
                                Dictionary<string, XmlSubstitutionResult> xmlSubsitutionionList;
                                if (!xmlColumnSubstitutions.TryGetValue(columnDefinition.Name, out xmlSubsitutionionList))
                                {
                                    xmlSubsitutionionList = new Dictionary<string, XmlSubstitutionResult>();
                                    xmlColumnSubstitutions.Add(columnDefinition.Name, xmlSubsitutionionList);
                                }

                                // Rewrites the row's XML, replacing matched values with lookup
                                // keys, and appends the escaped result to the VALUES list.
                                ProcessXmlColumn(conn, tableDef.Schema, columnDefinition, xmlSubsitutionionList, row, line);
                            }
                            else
                            {
                                line.Append(GeneralScript.ToEscapedString(row[column.ColumnName], columnDefinition));
                            }
                        }
                    }
                }
                line.Append(");");

                writer.WriteLine(line.ToString());
            }
            dataTable.Dispose();
            writer.WriteLine(string.Empty);

            // Numbers only the XML columns that have XPaths, starting at 1 and following
            // ColumnDefinitions order. For example, columns X1 (XML with XPaths), Y, X2 (XML with
            // XPaths) get subtypes 1 and 2.
            var xmlSubtype = 1;
            foreach (var column in tableDef.ColumnDefinitions)
            {
                if (column.IsXmlColumn && column.XmlColumn.Xpaths.Any())
                {
                    Dictionary<string, XmlSubstitutionResult> xmlSubsitutionionList;
                    // The map is null when no row produced one for this column, for example when
                    // every value was NULL or the table had no rows. That null is passed on to
                    // WriteXmlColumnSql as is.
                    xmlColumnSubstitutions.TryGetValue(column.Name, out xmlSubsitutionionList);
                    XPathColumnScript.WriteXmlColumnSql(Component, writer, tableDef, column, xmlSubsitutionionList,
                        xmlSubtype);
                    xmlSubtype++;
                }
            }

            // Stores the staged row count in the per-table variable named by VariableHelper, then
            // prints it with dbms_output.
            var line2 = new StringBuilder();
            line2.Append("SELECT COUNT(*) INTO ");
            line2.Append(VariableHelper.GetTableRowCountVariableName(tableDef));
            line2.Append(" FROM ");
            line2.Append(Component.GetTempTableName(tableDef));
            line2.Append(";");
            writer.WriteLine(line2.ToString());

            line2.Clear();
            line2.Append("dbms_output.put_line('INFO: ");
            line2.Append(Component.GetTempTableName(tableDef));
            line2.Append(" Table Record Count: ' || " );
            line2.Append(VariableHelper.GetTableRowCountVariableName(tableDef));
            line2.Append(");");
            writer.WriteLine(line2.ToString());
            line2.Clear();

            writer.WriteLine();

            var sb = new StringBuilder();

            // Primary and alternative key definitions drive the transient key resolution below and
            // are fetched once.
            var primaryKeys = tableDef.GetPrimaryKeyDefinitions();
            var alternativeKeys = tableDef.GetAlternativeKeyDefinitions();

            // Transient primary keys are resolved only when an alternative key exists to match on.
            // The MERGE copies the real table's primary key values into staged rows whose
            // alternative keys match. For example, with a transient ID and alternative key CODE, a
            // staged row with CODE 'A' receives the ID of the target row whose CODE is 'A'.
            if (primaryKeys.Any(pk => pk.Transient) && alternativeKeys.Any())
            {
                sb.Append("-- Resolve ");
                sb.Append(Component.GetTempTableName(tableDef));
                sb.Append(" Transient Primary Keys");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("MERGE INTO ");
                sb.Append(Component.GetTempTableName(tableDef));
                sb.Append(" \"TGT\"");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("USING ( ");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("SELECT DISTINCT ");
                var first = true;
                foreach (var pk in primaryKeys.Where(pk => pk.Transient))
                {
                    if (pk.Transient)
                    {
                        if (!first)
                        {
                            sb.Append(", ");
                        }
                        sb.Append("\"");
                        sb.Append(tableDef.Alias);
                        sb.Append("\".\"");
                        sb.Append(pk.Name);
                        sb.Append("\"");
                        first = false;
                    }
                }
                // Alternative key columns follow the transient primary key columns. The loop never
                // sets first itself, which works because the check above guarantees at least one
                // transient key has already been written and first is already false.
                for (var i = 0; i < alternativeKeys.Length; i++)
                {
                    if (!first)
                    {
                        sb.Append(", ");
                    }
                    sb.Append("\"");
                    sb.Append(tableDef.Alias);
                    sb.Append("\"");
                    sb.Append(".");
                    sb.Append("\"");
                    sb.Append(alternativeKeys[i].Name);
                    sb.Append("\"");
                }
                // Indentation(true) and Indentation(false) are paired around the USING subquery so
                // the closing line returns to the MERGE's level.
                writer.Indentation(true); writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("FROM ");
                sb.Append(Component.GetTempTableName(tableDef));
                // The staging table is aliased with the component's temp alias, while the real
                // table uses the table's own alias, so the ON clause can compare the same column
                // name from both.
                sb.Append(" \"" + Component.TempTableAlias + "\"");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("INNER JOIN ");
                sb.Append(GetTableName(tableDef));
                sb.Append(" ");
                sb.Append("\"");
                sb.Append(tableDef.Alias);
                sb.Append("\"");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                sb.Append("ON ");
                for (var i = 0; i < alternativeKeys.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(" AND ");
                    }
                    sb.Append("\"");
                    sb.Append(tableDef.Alias);
                    sb.Append("\"");
                    sb.Append(".");
                    sb.Append("\"");
                    sb.Append(alternativeKeys[i].Name);
                    sb.Append("\"");
                    sb.Append(" = ");
                    sb.Append("\"" + Component.TempTableAlias + "\".");
                    sb.Append("\"");
                    sb.Append(alternativeKeys[i].Name);
                    sb.Append("\"");
                }
                writer.WriteLine(sb.ToString());
                sb.Clear();

                writer.Indentation(false);
                // SRC rows are matched back to staged rows on the alternative key values. DISTINCT
                // in the subquery keeps duplicate staged rows from producing duplicate source
                // rows.
                sb.Append(") SRC ON (");
                for (var i = 0; i < alternativeKeys.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(" AND ");
                    }
                    sb.Append("\"");
                    sb.Append("TGT");
                    sb.Append("\"");
                    sb.Append(".");
                    sb.Append("\"");
                    sb.Append(alternativeKeys[i].Name);
                    sb.Append("\"");
                    sb.Append(" = ");
                    sb.Append("\"SRC\".");
                    sb.Append("\"");
                    sb.Append(alternativeKeys[i].Name);
                    sb.Append("\"");
                }
                sb.Append(")");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                // Only the transient primary key columns are overwritten with values from the real
                // table.
                writer.WriteLine("WHEN MATCHED THEN UPDATE");
                sb.Append("SET ");
                first = true;
                foreach (var pk in primaryKeys.Where(pk => pk.Transient))
                {
                    if (pk.Transient) // update from the source using destination as where
                    {
                        if (!first)
                        {
                            sb.Append(", ");
                        }
                        sb.Append("\"");
                        sb.Append("TGT");
                        sb.Append("\".\"");
                        sb.Append(pk.Name);
                        sb.Append("\" = \"");
                        sb.Append("SRC");
                        sb.Append("\".\"");
                        sb.Append(pk.Name);
                        sb.Append("\"");
                        first = false;
                    }
                }
                sb.Append(";");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                // sql%rowcount is read directly after the MERGE, so it reports how many staged
                // rows received keys.
                sb.Append("dbms_output.put_line('INFO: ");
                sb.Append(GetTableName(tableDef));
                sb.Append(" : Transient Primary Keys Matched : '");
                sb.Append(" || sql%rowcount);");
                writer.WriteLine(sb.ToString());
                sb.Clear();

                writer.WriteLine();
            }

            // Only one-to-many and one-to-one joins have their transient join keys resolved. Other
            // relationships are skipped.
            foreach (var joinTable in tableDef.Table.JoinTables)
            {
                if (!((joinTable.Relationship == Relationship.ONE_TO_MANY) || (joinTable.Relationship == Relationship.ONE_TO_ONE)))
                {
                    continue;
                }
                var referenceKeys = joinTable.ReferenceTable.GetAlternativeKeyDefinitions();
                var joinColumns = joinTable.GetJoinColumns();

                // The MERGE is written only when a join column is transient and the referenced
                // table has alternative keys to match on.
                if (joinColumns.Any(c => c.Key.Transient) && referenceKeys.Any())
                {
                    sb = new StringBuilder();
                    sb.Append("-- Resolve ");
                    sb.Append(Component.GetTempTableName(tableDef));
                    sb.Append(" Transient Join Keys");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("MERGE INTO ");
                    sb.Append(Component.GetTempTableName(tableDef));
                    sb.Append(" \"TGT\"");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("USING ( ");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("SELECT DISTINCT ");
                    var first = true;
                    foreach (var column in joinColumns.Where(c => c.Key.Transient))
                    {
                        if (!first)
                        {
                            sb.Append(", ");
                        }
                        sb.Append("\"");
                        sb.Append(joinTable.ReferenceTable.Alias);
                        sb.Append("\".\"");
                        sb.Append(column.Key.Name);
                        sb.Append("\"");
                        first = false;
                    }
                    for (var i = 0; i < referenceKeys.Length; i++)
                    {
                        if (!first)
                        {
                            sb.Append(", ");
                        }
                        sb.Append("\"");
                        sb.Append(joinTable.ReferenceTable.Alias);
                        sb.Append("\"");
                        sb.Append(".");
                        sb.Append("\"");
                        sb.Append(referenceKeys[i].Name);
                        sb.Append("\"");
                    }
                    writer.Indentation(true); writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("FROM ");
                    sb.Append(Component.GetTempTableName(tableDef));
                    sb.Append(" \"" + Component.TempTableAlias + "\"");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("INNER JOIN ");
                    sb.Append(GetTableName(joinTable.ReferenceTable));
                    sb.Append(" \"");
                    sb.Append(joinTable.ReferenceTable.Alias);
                    sb.Append("\"");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("ON ");
                    if (referenceKeys == null && referenceKeys.Length == 0)
                    {
                        first = true;
                        foreach (var column in joinColumns.Where(c => c.Key.Transient))
                        {
                            if (!first)
                            {
                                sb.Append(" AND ");
                            }
                            sb.Append("\"");
                            sb.Append(joinTable.ReferenceTable.Alias);
                            sb.Append("\"");
                            sb.Append(".");
                            sb.Append("\"");
                            sb.Append(column.Value.Name);
                            sb.Append("\"");
                            sb.Append(" = ");
                            sb.Append("\"" + Component.TempTableAlias + "\".");
                            sb.Append("\"");
                            sb.Append(column.Key.Name);
                            sb.Append("\"");
                            first = false;
                        }
                    }
                    else
                    {
                        // Matches the reference table's alternative keys against staged columns
                        // prefixed with the reference alias. For example, reference alias B and
                        // alternative key CODE give "B"."CODE" = "<temp alias>"."B_CODE", so the
                        // staging table must carry those prefixed columns.
                        for (var i = 0; i < referenceKeys.Length; i++)
                        {
                            if (i > 0)
                            {
                                sb.Append(" AND ");
                            }
                            sb.Append("\"");
                            sb.Append(joinTable.ReferenceTable.Alias);
                            sb.Append("\"");
                            sb.Append(".");
                            sb.Append("\"");
                            sb.Append(referenceKeys[i].Name);
                            sb.Append("\"");
                            sb.Append(" = ");
                            sb.Append("\"" + Component.TempTableAlias + "\".");
                            sb.Append("\"");
                            sb.Append(joinTable.ReferenceTable.Alias);
                            sb.Append("_");
                            sb.Append(referenceKeys[i].Name);
                            sb.Append("\"");
                        }
                    }
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    writer.Indentation(false);

                    sb.Append(") SRC ON (");
                    if (referenceKeys == null && referenceKeys.Length == 0)
                    {
                        first = true;
                        foreach (var column in joinColumns.Where(c => c.Key.Transient))
                        {
                            if (!first)
                            {
                                sb.Append(" AND ");
                            }
                            sb.Append("\"");
                            sb.Append("SRC");
                            sb.Append("\"");
                            sb.Append(".");
                            sb.Append("\"");
                            sb.Append(column.Value.Name);
                            sb.Append("\"");
                            sb.Append(" = ");
                            sb.Append("\"TGT\".");
                            sb.Append("\"");
                            sb.Append(column.Key.Name);
                            sb.Append("\"");
                            first = false;
                        }
                    }
                    else
                    {
                        for (var i = 0; i < referenceKeys.Length; i++)
                        {
                            if (i > 0)
                            {
                                sb.Append(" AND ");
                            }
                            sb.Append("\"");
                            sb.Append("SRC");
                            sb.Append("\"");
                            sb.Append(".");
                            sb.Append("\"");
                            sb.Append(referenceKeys[i].Name);
                            sb.Append("\"");
                            sb.Append(" = ");
                            sb.Append("\"TGT\".");
                            sb.Append("\"");
                            sb.Append(joinTable.ReferenceTable.Alias);
                            sb.Append("_");
                            sb.Append(referenceKeys[i].Name);
                            sb.Append("\"");
                        }
                    }
                    sb.Append(")");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    writer.WriteLine("WHEN MATCHED THEN UPDATE");
                    sb.Append("SET ");
                    first = true;
                    foreach (var column in joinColumns.Where(c => c.Key.Transient))
                    {
                        if (!first)
                        {
                            sb.Append(", ");
                        }
                        sb.Append("\"");
                        sb.Append("TGT");
                        sb.Append("\".\"");
                        sb.Append(column.Key.Name);
                        sb.Append("\" = \"");
                        sb.Append("SRC");
                        sb.Append("\".\"");
                        sb.Append(column.Value.Name);
                        sb.Append("\"");
                        first = false;
                    }
                    sb.Append(";");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("dbms_output.put_line('INFO: ");
                    sb.Append(GetTableName(tableDef));
                    sb.Append(" : Transient Join Keys Matched : '");
                    sb.Append(" || sql%rowcount);");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                    // Separates the join key section from the lookup section that follows.
                    writer.WriteLine();
                }
            }

            // For each column, lookups come first and then the generator. A generator only fills
            // rows that are still NULL, so it acts as the last fallback after every lookup has had
            // its chance.
            foreach (var columnDef in tableDef.ColumnDefinitions)
            {
                if (columnDef.HasLookup)
                {
                    // Counts every lookup of the column, skipped ones included, and makes the
                    // WhenNotFound variable name unique. For example, the second lookup on table
                    // "Item Type" declares item_type_rc2.
                    int lookupCounter = 0;
                    foreach (var lookup in columnDef.Lookups)
                    {
                        lookupCounter++;

                        // A single-criterion lookup whose source and target resolve to the same
                        // column is treated as reference only and produces no SQL. The names are
                        // compared by concatenating alias and column without a separator. For
                        // example, alias LU with column ID against lookup table alias LU with
                        // criterion ID gives "LUID" on both sides, so the lookup is skipped.
                        if (lookup.Criterias.Count == 1)
                        {
                            var criteria = lookup.Criterias.FirstOrDefault();
                            if (criteria != null)
                            {
                                string lookupSourceColumn = (lookup.TableAlias ?? string.Empty) + lookup.Column;
                                string lookupTargetColumn = (lookup.LookupTableDefinition.Alias ?? string.Empty);
                                lookupTargetColumn += criteria.Column;
                                if (lookupSourceColumn.EqualsIgnoreCase(lookupTargetColumn))
                                {
                                    Log.Debug("Source and target columns the same on lookup this treating as ReferenceOnly");
                                    continue;
                                }
                            }
                        }

                        WriteLookup(writer, tableDef, columnDef, lookup);

                        // After the lookup MERGE, an anonymous block counts staged rows whose
                        // column is still NULL and reacts according to the configured action.
                        if (lookup.WhenNotFound != null)
                        {
                            writer.WriteLine("DECLARE");
                            writer.Indentation(true);

                            var rowCountVariableName = lookup.Table.Replace(" ", "_").ToLower() + "_rc" + Convert.ToString(lookupCounter);
                            sb.Append(rowCountVariableName); sb.Append(" INT;");

                            writer.WriteLine(sb.ToString());
                            sb.Clear();
                            writer.Indentation(false);

                            writer.WriteLine("BEGIN");
                            writer.Indentation(true);

                            sb.Append("SELECT COUNT(1) INTO ");
                            sb.Append(rowCountVariableName);
                            sb.Append(" FROM ");
                            sb.Append(Component.GetTempTableName(tableDef));
                            sb.Append(" WHERE \"");
                            sb.Append(columnDef.Name);
                            sb.Append("\" IS NULL");
                            if (lookup.WhenNotFound.IgnoreValues.Count > 0)
                            {
                                sb.Append(" AND \"");
                                sb.Append(columnDef.Name);
                                sb.Append("\" NOT IN (");
                                var first = true;
                                foreach (var ignoreValue in lookup.WhenNotFound.IgnoreValues)
                                {
                                    if (!first)
                                    {
                                        sb.Append(", ");
                                    }
                                    else
                                    {
                                        first = false;
                                    }
                                    sb.Append(ignoreValue);
                                }
                                sb.Append(")");
                            }
                            sb.Append(";");
                            writer.WriteLine(sb.ToString());
                            sb.Clear();

                            // Actions are compared case-sensitively. "Warn" prints the count,
                            // "Error" rolls back and raises application error -20000, which lies
                            // in Oracle's user-defined error range. Any other action computes the
                            // count and does nothing with it.
                            if ("Warn".Equals(lookup.WhenNotFound.Action))
                            {
                                sb.Append("IF ("); sb.Append(rowCountVariableName); sb.Append(" > 0)"); sb.Append(" THEN");
                                writer.WriteLine(sb.ToString());
                                sb.Clear();

                                writer.Indentation(true);
                                sb.Append("dbms_output.put_line('WARN: ' || ");
                                sb.Append(rowCountVariableName);
                                sb.Append(" || ' Lookups Not Found for Table ");
                                sb.Append(GetTableName(tableDef));
                                sb.Append(" Column \"");
                                sb.Append(columnDef.Name);
                                sb.Append("\"");
                                sb.Append("');");
                                writer.WriteLine(sb.ToString());
                                sb.Clear();
                                writer.Indentation(false);
                                writer.WriteLine("END IF;");
                            }
                            else if ("Error".Equals(lookup.WhenNotFound.Action))
                            {
                                sb.Append("IF ("); sb.Append(rowCountVariableName); sb.Append(" > 0)"); sb.Append(" THEN");
                                writer.WriteLine(sb.ToString());
                                sb.Clear();

                                writer.Indentation(true);
                                writer.WriteLine("ROLLBACK;");
                                sb.Append("RAISE_APPLICATION_ERROR(-20000, "); sb.Append(rowCountVariableName);
                                sb.Append(" || ' Lookups Not Found for Table ");
                                sb.Append(GetTableName(tableDef));
                                sb.Append(" Column \"");
                                sb.Append(columnDef.Name);
                                sb.Append("\"");
                                sb.Append("');");
                                writer.WriteLine(sb.ToString());
                                sb.Clear();
                                writer.Indentation(false);
                                writer.WriteLine("END IF;");
                            }

                            writer.Indentation(false);
                            writer.WriteLine("END;");

                            writer.WriteLine();

                            // Assigns a fallback value to rows that are still NULL. With a lookup
                            // Type the value is wrapped as CAST('value' AS type), for example
                            // CAST('0' AS the SQL type built from Type, Length, Precision and
                            // Scale). Without a Type the text is inserted verbatim, so it must
                            // already be valid SQL.
                            if (!string.IsNullOrWhiteSpace(lookup.WhenNotFound.Assign))
                            {
                                sb.Append("-- Apply WhenNotFound Assignments");
                                writer.WriteLine(sb.ToString());
                                sb.Clear();

                                sb.Append("UPDATE ");
                                sb.Append(Component.GetTempTableName(tableDef));
                                sb.Append(" SET "); sb.Append("\""); sb.Append(columnDef.Name); sb.Append("\"");
                                sb.Append(" = ");
                                if (!string.IsNullOrEmpty(lookup.Type))
                                {
                                    sb.Append("CAST('");
                                }
                                sb.Append(lookup.WhenNotFound.Assign);
                                if (!string.IsNullOrEmpty(lookup.Type))
                                {
                                    sb.Append("' AS ");
                                    sb.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                                    sb.Append(")");
                                }
                                sb.Append(" WHERE "); sb.Append("\""); sb.Append(columnDef.Name); sb.Append("\"");
                                sb.Append(" IS NULL;");
                                writer.WriteLine(sb.ToString());
                                sb.Clear();

                                sb.Append("dbms_output.put_line('INFO: ");
                                sb.Append(GetTableName(tableDef));
                                sb.Append(" : WhenNotFound assignments : '");
                                sb.Append(" || sql%rowcount);");
                                writer.WriteLine(sb.ToString());
                                sb.Clear();

                                writer.WriteLine();
                            }
                        }
                    }
                }

                // If the column has a generator then we need to set it out now, after the lookups
                if (!string.IsNullOrEmpty(columnDef.Generator))
                {
                    // Writes a cursor loop over staged rows whose column is still NULL. Each row's
                    // key is produced by the generator text with "@ID" replaced by v_<column> and
                    // then written back with WHERE CURRENT OF. Cursor and variable names
                    // lower-case the column name and replace spaces with underscores. For example,
                    // column "Item Id" gives item_id_cur and v_item_id.
                    writer.WriteLine("-- Key Generator");
                    writer.WriteLine("DECLARE");
                    writer.Indentation(true);

                    sb = new StringBuilder();
                    sb.Append("CURSOR ");
                    sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    sb.Append("_cur IS SELECT \"");
                    sb.Append(columnDef.Name);
                    sb.Append("\" FROM ");
                    sb.Append(Component.GetTempTableName(tableDef));
                    sb.Append(" WHERE \"");
                    sb.Append(columnDef.Name);
                    sb.Append("\" IS NULL FOR UPDATE OF ");
                    sb.Append("\""); sb.Append(columnDef.Name); sb.Append("\"");
                    sb.Append(";");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("v_");
                    sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    sb.Append(" ");
                    // The variable takes the column's own SQL type, without the override, so the
                    // generator statement writes into a variable of the real column's type.
                    sb.Append(GeneralScript.GetDataTypeSql(columnDef, false));
                    sb.Append(";");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    writer.Indentation(false);
                    writer.WriteLine("BEGIN");
                    writer.Indentation(true);

                    sb.Append("OPEN ");
                    sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    sb.Append("_cur;");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    writer.WriteLine("LOOP");
                    writer.Indentation(true);
                    sb.Append("FETCH ");
                    sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    sb.Append("_cur INTO ");
                    sb.Append("v_");
                    sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    sb.Append(";");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("EXIT WHEN ");
                    sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    sb.Append("_cur%NOTFOUND;");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    // Only "@ID" is substituted, and the rest of the generator text is emitted
                    // unchanged followed by a semicolon. For example, "SELECT seq.NEXTVAL INTO @ID
                    // FROM dual" becomes "SELECT seq.NEXTVAL INTO v_item_id FROM dual;".
                    sb.Append(columnDef.Generator.Replace("@ID", "v_" + columnDef.Name.Replace(" ", "_").ToLower()));
                    sb.Append(";");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("UPDATE ");
                    sb.Append(Component.GetTempTableName(tableDef));
                    sb.Append(" TGT");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("SET \"TGT\".\"");
                    sb.Append(columnDef.Name);
                    sb.Append("\" = ");
                    sb.Append("v_");
                    sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    // The clause and the cursor name are written on two lines; SQL ignores the
                    // line break, so together they read as one WHERE CURRENT OF clause.
                    writer.WriteLine("WHERE CURRENT OF ");
                    sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    sb.Append("_cur;");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    writer.Indentation(false);
                    writer.WriteLine("END LOOP;");

                    sb.Append("CLOSE ");
                    sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                    sb.Append("_cur;");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    writer.Indentation(false);
                    writer.WriteLine("END;");

                    writer.WriteLine();
                }
            }

            // The order matters. Each marking statement only updates staged rows whose action is
            // still NULL, so a row marked INSERT is never re-marked UPDATE. Deletes are appended
            // as new staged rows afterwards. All three must run before the MERGE, which reads the
            // action column.
            WriteIdentifyInserts(writer, tableDef);
            writer.WriteLine();

            // The blank line is written only when update marking was emitted, since
            // WriteIdentifyUpdates writes nothing when no column triggers updates.
            if (WriteIdentifyUpdates(writer, tableDef))
            {
                writer.WriteLine();
            }

            if (tableDef.DeleteEnabled)
            {
                WriteIdentifyDeletes(writer, tableDef, itemComponent);
                writer.WriteLine();
            }

            var line3 = new StringBuilder();

            line3.Append("-- MERGE : ");
            line3.Append(tableDef.Name);
            writer.WriteLine(line3.ToString());
            line3.Clear();

            // The MERGE reads only staged rows marked INSERT or UPDATE. Rows marked DELETE are
            // handled separately by ProcessDelete.
            line3.Append("MERGE INTO ");
            line3.Append(GetTableName(tableDef));
            line3.Append(" \"TGT\" USING (");
            writer.WriteLine(line3.ToString());
            line3.Clear();

            writer.Indentation(true);

            line3.Append("SELECT * FROM ");
            line3.Append(Component.GetTempTableName(tableDef));
            writer.WriteLine(line3.ToString());
            line3.Clear();

            line3.Append("WHERE \"");
            line3.Append(Component.GttActionColumn);
            line3.Append("\" IN ('INSERT', 'UPDATE')");
            writer.WriteLine(line3.ToString());
            line3.Clear();

            writer.Indentation(false);

            line3.Append(") \"SRC\" ON (");
            line3.Append(GeneralScript.GetMergeOnJoin(tableDef, "SRC", "TGT"));
            line3.Append(")");
            writer.WriteLine(line3.ToString());
            line3.Clear();

            var updateColumns = tableDef.GetUpdateColumnDefinitions().ToArray();
            // WHEN MATCHED is written under the same condition WriteIdentifyUpdates uses to emit
            // its marking, so UPDATE rows exist exactly when this clause exists. When no trigger
            // column exists, matched rows are left untouched.
            if (updateColumns.Length > 0)
            {
                if (updateColumns.Any(u => !u.IsComputed && u.UpdateTrigger))
                {
                    writer.WriteLine("WHEN MATCHED THEN");
                    writer.Indentation(true);
                    line3.Append("UPDATE SET ");
                    // Each update value follows this order. A CurrentDate setting gives a current
                    // timestamp or date. A value wrapped in percent signs is an inline SQL
                    // expression. A numeric column with Increment of 0 or more becomes a counter.
                    // A non-null Default gives NVL of the source value. Otherwise the source value
                    // is used, cast when OverrideDataType is set.
                    for (var i = 0; i < updateColumns.Length; i++)
                    {
                        if (i > 0)
                        {
                            line3.Append(", ");
                        }
                        line3.Append("\"TGT\".");
                        line3.Append("\"");
                        line3.Append(updateColumns[i].Name);
                        line3.Append("\"");
                        line3.Append(" = ");
                        if (updateColumns[i].CurrentDate != null)
                        {
                            if ("DateTime".Equals(updateColumns[i].CurrentDate))
                            {
                                line3.Append("CURRENT_TIMESTAMP");
                                // The continue skips the remaining rules for this column. The
                                // comma separator is written at the start of the next iteration,
                                // so the list stays well formed.
                                continue;
                            }
                            if ("Date".Equals(updateColumns[i].CurrentDate))
                            {
                                line3.Append("TO_DATE(TO_CHAR(CURRENT_DATE, 'yyyy/mm/dd'),'yyyy/mm/dd')");
                                continue;
                            }
                            if ("Time".Equals(updateColumns[i].CurrentDate))
                            {
                                line3.Append("CURRENT_TIMESTAMP");
                                continue;
                            }
                        }

                        // "%SYSDATE%" is emitted as SYSDATE. A value that is exactly "%%" is too
                        // short and falls through to the other rules.
                        if (!string.IsNullOrEmpty(updateColumns[i].Value) && updateColumns[i].Value.StartsWith("%")
                            && updateColumns[i].Value.EndsWith("%")
                            && updateColumns[i].Value.Length > 2)
                        {
                            line3.Append(updateColumns[i].Value.Substring(1, updateColumns[i].Value.Length - 2));
                        }
                        else if (GeneralScript.IsNumericType(updateColumns[i]) && updateColumns[i].Increment > -1)
                        {
                            // The counter increments the target's current value, starting from an
                            // integer Default when the target is NULL. For example, Default "5"
                            // and Increment 1 give NVL("TGT"."VER", 5) + 1. A missing or
                            // non-integer Default uses 0.
                            line3.Append("NVL(\"TGT\".\"");
                            line3.Append(updateColumns[i].Name);
                            line3.Append("\", ");
                            int value;
                            if (int.TryParse(updateColumns[i].Default, out value))
                            {
                                line3.Append(value);
                            } 
                            else
                            {
                                line3.Append(0);
                            }
                            line3.Append(") + ");
                            line3.Append(updateColumns[i].Increment);
                        }
                        else if (updateColumns[i].Default != null)
                        {
                            line3.Append("NVL(\"SRC\".\"");
                            line3.Append(updateColumns[i].Name);
                            line3.Append("\", ");
                            line3.Append(GeneralScript.ToEscapedString(updateColumns[i].Default, updateColumns[i]));
                            line3.Append(")");
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(updateColumns[i].OverrideDataType))
                            {
                                line3.Append("CAST(");
                            }
                            line3.Append("\"SRC\".");
                            line3.Append("\"");
                            line3.Append(updateColumns[i].Name);
                            line3.Append("\"");
                            if (!string.IsNullOrEmpty(updateColumns[i].OverrideDataType))
                            {
                                line3.Append(" AS ");
                                line3.Append(GeneralScript.GetDataTypeSql(updateColumns[i], true));
                                line3.Append(")");
                            }
                        }
                    }
                    writer.WriteLine(line3.ToString());
                    line3.Clear();

                    // Limits updates to rows marked UPDATE, even though the USING subquery also
                    // carries INSERT rows.
                    line3.Append("WHERE \"SRC\".\"");
                    line3.Append(Component.GttActionColumn);
                    line3.Append("\" = 'UPDATE'");
                    writer.WriteLine(line3.ToString());
                    line3.Clear();

                    writer.Indentation(false);
                }
            }

            line3.Append("WHEN NOT MATCHED THEN");
            writer.WriteLine(line3.ToString());
            line3.Clear();

            writer.Indentation(true);

            // Insert values follow the same order as the update rules, except that a numeric
            // counter column starts at its integer Default, or 0, instead of taking the source
            // value. For example, Default "1" inserts 1.
            line3.Append("INSERT (");
            var insertColumns = tableDef.GetInsertColumnDefinitions();
            for (var i = 0; i < insertColumns.Length; i++)
            {
                if (i > 0)
                {
                    line3.Append(", ");
                }
                line3.Append("\"");
                line3.Append(insertColumns[i].Name);
                line3.Append("\"");
            }
            line3.Append(") VALUES (");
            for (var i = 0; i < insertColumns.Length; i++)
            {
                if (i > 0)
                {
                    line3.Append(", ");
                }

                if (insertColumns[i].CurrentDate != null)
                {
                    if ("DateTime".Equals(insertColumns[i].CurrentDate))
                    {
                        line3.Append("CURRENT_TIMESTAMP");
                        continue;
                    }
                    if ("Date".Equals(insertColumns[i].CurrentDate))
                    {
                        line3.Append("TO_DATE(TO_CHAR(CURRENT_DATE, 'yyyy/mm/dd'),'yyyy/mm/dd')");
                        continue;
                    }
                    if ("Time".Equals(insertColumns[i].CurrentDate))
                    {
                        line3.Append("CURRENT_TIMESTAMP");
                        continue;
                    }
                }

                if (!string.IsNullOrEmpty(insertColumns[i].Value) && insertColumns[i].Value.StartsWith("%")
                    && insertColumns[i].Value.EndsWith("%")
                            && insertColumns[i].Value.Length > 2)
                {
                    line3.Append(insertColumns[i].Value.Substring(1, insertColumns[i].Value.Length - 2));
                } 
                else if (GeneralScript.IsNumericType(insertColumns[i]) && insertColumns[i].Increment > -1)
                {
                    int value;
                    if (int.TryParse(insertColumns[i].Default, out value))
                    {
                        line3.Append(value);
                    }
                    else
                    {
                        line3.Append(0);
                    }
                }
                else if (insertColumns[i].Default != null)
                {
                    line3.Append("NVL(\"SRC\".\"");
                    line3.Append(insertColumns[i].Name);
                    line3.Append("\", ");
                    line3.Append(GeneralScript.ToEscapedString(insertColumns[i].Default, insertColumns[i]));
                    line3.Append(")");
                }
                else
                {
                    if (!string.IsNullOrEmpty(insertColumns[i].OverrideDataType))
                    {
                        line3.Append("CAST(");
                    }
                    line3.Append("\"SRC\".");
                    line3.Append("\"");
                    line3.Append(insertColumns[i].Name);
                    line3.Append("\"");
                    if (!string.IsNullOrEmpty(insertColumns[i].OverrideDataType))
                    {
                        line3.Append(" AS ");
                        line3.Append(GeneralScript.GetDataTypeSql(insertColumns[i], true));
                        line3.Append(")");
                    }
                }
            }
            line3.Append(")");
            writer.WriteLine(line3.ToString());
            line3.Clear();

            // Inserts are limited to rows marked INSERT, so an UPDATE row that somehow fails to
            // match is not inserted.
            line3.Append("WHERE \"SRC\".\"" + Component.GttActionColumn + "\" = 'INSERT';");
            writer.WriteLine(line3.ToString());
            line3.Clear();

            writer.Indentation(false);

            writer.WriteLine();
            // Counts each action with DECODE into the per-table summary variable, then prints it.
            // For example, 3 inserts, 1 update and 0 deletes produce " : Inserted 3 : Updated 1 :
            // Deleted 0".
            line3.Append("SELECT ' : Inserted ' || TO_CHAR(COUNT(DECODE(\""); line3.Append(Component.GttActionColumn); line3.Append("\", 'INSERT', 1, NULL))) || ' : Updated ' || TO_CHAR(COUNT(DECODE(\"");
            line3.Append(Component.GttActionColumn); line3.Append("\", 'UPDATE', 1, NULL))) || ' : Deleted ' || TO_CHAR(COUNT(DECODE(\"");
            line3.Append(Component.GttActionColumn); line3.Append("\", 'DELETE', 1, NULL)))");
            writer.WriteLine(line3.ToString());
            line3.Clear();

            line3.Append("INTO "); line3.Append(VariableHelper.GetTableReportSummaryVariableName(tableDef));
            writer.WriteLine(line3.ToString());
            line3.Clear();

            line3.Append("FROM ");
            line3.Append(Component.GetTempTableName(tableDef));
            line3.Append(";");
            writer.WriteLine(line3.ToString());
            line3.Clear();

            writer.WriteLine();
            line3.Append("dbms_output.put_line('INFO: "); line3.Append(GetTableName(tableDef)); line3.Append("' || "); line3.Append(VariableHelper.GetTableReportSummaryVariableName(tableDef)); line3.Append(");");
            writer.WriteLine(line3.ToString());
            line3.Clear();
            writer.WriteLine();
        }

        /// <summary>
        /// Parses the column value as XML; invalid XML throws here, since only nested documents are
        /// guarded. Each top-level XPath then rewrites the document in place and records its
        /// substitutions in the shared map. The result is serialized without formatting. With a
        /// null line, only the map is filled and nothing is appended.
        /// </summary>
        protected void ProcessXmlColumn(IDbConnection conn, string schema, ColumnDefinition columnDefinition, Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, DataRow row, StringBuilder line = null)
        {
            var xmldoc = XDocument.Parse(row[columnDefinition.Name].ToString());

            // later we are going to recusively handle elements e.g. Multiple xpaths may have the same xpath e.g.
            // <xsl:apply-templates/> so we don't want to keep evaluating this after we have processed an xpath
            // once already
            foreach (var xpath in columnDefinition.XmlColumn.Xpaths)
            {
                ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, xmldoc, xpath);
            }

            if (line != null)
            {
                line.Append(GeneralScript.ToEscapedString(xmldoc.ToString(SaveOptions.DisableFormatting), columnDefinition));
            }
        }

        /// <summary>
        /// Works in two phases. First, each nested XPath re-evaluates this node's select, parses
        /// each selected attribute value or text node as its own XML document, recurses into it,
        /// and writes the rewritten XML back. Second, this node's lookups replace matched values
        /// with lookup keys, recording for each key the lookup column value, the criteria values
        /// and any lookup reference.
        /// </summary>
        private void ProcessXmlColumnXpath(IDbConnection conn, string schema, Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, XDocument xmldoc, XmlColumnXpath xpath)
        {
            if (xpath.Xpaths.Count > 0)
            {
                foreach (var xmlSubColumn in xpath.Xpaths) // Recursively process sub columns, remember the xpath select still need to be evaluated
                {
                    // The select is evaluated again for every nested XPath, so each one sees the
                    // rewrites made by the previous ones.
                    var xdataObjects = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);
                    // For the "Attribute" type, the select must return attributes only; the Cast
                    // throws InvalidCastException on any other node. A rewritten attribute gets
                    // the optional XML Declaration text prepended.
                    if ("Attribute".Equals(xpath.Type))
                    {
                        foreach (var xattrib in xdataObjects.Cast<XAttribute>())
                        {
                            if (xattrib != null)
                            {
                                try
                                {
                                    var xattribSubDoc = XDocument.Parse(xattrib.Value);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, xattribSubDoc, xmlSubColumn);
                                    var sb = new StringBuilder();
                                    if (!string.IsNullOrEmpty(xpath.Declaration))
                                    {
                                        sb.Append(xpath.Declaration);
                                    }
                                    sb.Append(xattribSubDoc.ToString(SaveOptions.DisableFormatting));
                                    xattrib.Value = sb.ToString();
                                }
                                catch (Exception xex)
                                {
                                    Log.Warning(xex, "Nested Xpath Attribute Select {0} contains invalid Xml: {1}", xpath.Select, xattrib.Value);
                                }
                            }
                            else
                            {
                                Log.Warning("Xpath Attribute Select {0} selected null attribute at: {1}", xpath.Select, xdataObjects.ToString());
                            }
                        }
                    }
                    else if ("Element".Equals(xpath.Type))
                    {
                        // For the "Element" type, selected elements contribute their direct text
                        // children, and selected bare text nodes, as from a text() step, are
                        // handled as leaves. Element children and attributes are not parsed here.
                        var xelements = xdataObjects as IList<object> ?? xdataObjects.Cast<object>().ToList();
                        // text within element but element not leaf
                        foreach (var xelem in xelements.OfType<XElement>())
                        {
                            if (xelem != null)
                            {
                                foreach (var xtext in xelem.Nodes().OfType<XText>()) // catch element text
                                {
                                    if (xtext != null)
                                    {
                                        var xvalue = xtext.Value;
                                        try
                                        {
                                            var xeleDoc = XDocument.Parse(xvalue);
                                            ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, xeleDoc, xmlSubColumn);
                                            xtext.Value = xeleDoc.ToString(SaveOptions.DisableFormatting);
                                        }
                                        catch (Exception xex)
                                        {
                                            Log.Warning(xex, "Nested Element Xpath Select {0} contains invalid Xml: {1}", xpath.Select, xvalue);
                                        }
                                    }
                                }
                            }
                        }
                        // leaf element
                        foreach (var xtext in xelements.OfType<XText>())
                        {
                            if (xtext != null)
                            {
                                var xvalue = xtext.Value;
                                try
                                {
                                    var xeleDoc = XDocument.Parse(xvalue);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, xeleDoc, xmlSubColumn);
                                    xtext.Value = xeleDoc.ToString(SaveOptions.DisableFormatting);
                                }
                                catch (Exception xex)
                                {
                                    Log.Warning(xex, "Nested Element Xpath Select {0} contains invalid Xml: {1}", xpath.Select, xvalue);
                                }
                            }
                        }
                    }
                }
            }

            // Substitutions are grouped by the XPath select and shared across rows, so the lookup
            // query only asks for values not already recorded.
            if (xpath.Lookups.Count > 0)
            {
                XmlSubstitutionResult xsubs;
                if (!xmlSubstitutions.TryGetValue(xpath.Select, out xsubs))
                {
                    xsubs = new XmlSubstitutionResult();
                    xmlSubstitutions.Add(xpath.Select, xsubs);
                }

                foreach (var lookup in xpath.Lookups)
                {
                    // XpathLookupResults queries the lookup table for the still-unmatched values.
                    // The select is then evaluated again so the replacement loop works on the
                    // current nodes.
                    var lookupResults = this.XpathLookupResults(conn, xpath.Select, xpath.Type, schema, lookup, xmldoc, xsubs);
                    var xdataObjects = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);
                    if ("Attribute".Equals(xpath.Type))
                    {
                        foreach (var xmlMatchAttrib in xdataObjects)
                        {
                            var xmlattrib = (XAttribute)xmlMatchAttrib;
                            // A value matches a result row when the lookup column, converted to a
                            // string, equals the value exactly, and the first such row wins. For
                            // example, attribute text "ABC" matching a row whose column is "ABC"
                            // and whose HASHBYTES is h becomes h.
                            var lookupResult = AsEnumerable(lookupResults).Where(lu => Convert.ToString(GetField<object>(lu, lookup.Column)) == xmlattrib.Value).FirstOrDefault();
                            if (lookupResult != null)
                            {
                                var sb = new StringBuilder();
                                foreach (var criteria in lookup.Criterias)
                                {
                                    object value = lookupResult[criteria.Column];
                                    if (value == null)
                                    {
                                        value = string.Empty;
                                    }
                                    sb.Append(value);
                                }
                                var key = Convert.ToString(lookupResult["HASHBYTES"]);

                                // A lookup with a ReferenceId records the key against that lookup
                                // each time it matches, including repeats.
                                if (lookup.ReferenceId != null)
                                {
                                    xsubs.AddLookupReference(key, lookup);
                                }

                                // Column and criteria values are stored only the first time a key
                                // is seen. Later rows sharing the key reuse the entry.
                                if (!xsubs.ContainsKey(key))
                                {
                                    xsubs.AddKey(key, lookup.Column, lookupResult[lookup.Column]);

                                    foreach (var criteria in lookup.Criterias)
                                    {
                                        xsubs.AddCriteria(key, criteria.Column, GetField<object>(lookupResult, criteria.Column));
                                    }
                                }

                                xmlattrib.SetValue(key);
                            }
                        }
                    }
                    else if ("Element".Equals(xpath.Type))
                    {
                        var xelements = xdataObjects as IList<object> ?? xdataObjects.Cast<object>().ToList();
                        // element with leaf test
                        foreach (var xelem in xelements.OfType<XElement>())
                        {
                            if (xelem != null)
                            {
                                foreach (var xmlMatchText in xelem.Nodes().OfType<XText>()) // catch element text
                                {
                                    var lookupResult = AsEnumerable(lookupResults).Where(lu => Convert.ToString(GetField<object>(lu, lookup.Column)) == xmlMatchText.Value).FirstOrDefault();
                                    if (lookupResult != null)
                                    {
                                        var key = Convert.ToString(lookupResult["HASHBYTES"]);

                                        if (lookup.ReferenceId != null)
                                        {
                                            xsubs.AddLookupReference(key, lookup);
                                        }

                                        if (!xsubs.ContainsKey(key))
                                        {
                                            xsubs.AddKey(key, lookup.Column, lookupResult[lookup.Column]);

                                            foreach (var criteria in lookup.Criterias)
                                            {
                                                xsubs.AddCriteria(key, criteria.Column, GetField<object>(lookupResult, criteria.Column));
                                            }
                                        }

                                        xmlMatchText.Value = key;
                                    }
                                }
                            }
                        }

                        foreach (var xmlMatchText in xelements.OfType<XText>())
                        {
                            // leaf element
                            if (xmlMatchText != null)
                            {
                                var lookupResult = AsEnumerable(lookupResults).Where(lu => Convert.ToString(GetField<object>(lu, lookup.Column)) == xmlMatchText.Value).FirstOrDefault();
                                if (lookupResult != null)
                                {
                                    var key = Convert.ToString(lookupResult["HASHBYTES"]);

                                    if (lookup.ReferenceId != null)
                                    {
                                        xsubs.AddLookupReference(key, lookup);
                                    }
                                   
                                    if (!xsubs.ContainsKey(key))
                                    {
                                        xsubs.AddKey(key, lookup.Column, lookupResult[lookup.Column]);

                                        foreach (var criteria in lookup.Criterias)
                                        {
                                            xsubs.AddCriteria(key, criteria.Column, GetField<object>(lookupResult, criteria.Column));
                                        }
                                    }

                                    xmlMatchText.Value = key;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same traversal as the overload above, but each key stores a one-line text of its
        /// criteria values instead of a structured result. The attribute branch quotes non-null
        /// values and writes NULL, for example CODE='A', TYPE=NULL. The element branches append
        /// values unquoted. A lookup with no criteria stores nothing for the key.
        /// </summary>
        private void ProcessXmlColumnXpath(IDbConnection conn, string schema, Dictionary<string, Dictionary<string, string>> xmlSubstitutions, XDocument xmldoc, XmlColumnXpath xpath)
        {
            if (xpath.Xpaths.Count > 0)
            {
                foreach (var xmlSubColumn in xpath.Xpaths) // Recursively process sub columns, remember the xpath select still need to be evaluated
                {
                    var xdataObjects = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);
                    if ("Attribute".Equals(xpath.Type))
                    {
                        foreach (var xattrib in xdataObjects.Cast<XAttribute>())
                        {
                            if (xattrib != null)
                            {
                                try
                                {
                                    var xattribSubDoc = XDocument.Parse(xattrib.Value);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, xattribSubDoc, xmlSubColumn);
                                    var sb = new StringBuilder();
                                    if (!string.IsNullOrEmpty(xpath.Declaration))
                                    {
                                        sb.Append(xpath.Declaration);
                                    }
                                    sb.Append(xattribSubDoc.ToString(SaveOptions.DisableFormatting));
                                    xattrib.Value = sb.ToString();
                                }
                                catch (Exception xex)
                                {
                                    Log.Warning(xex, "Nested Xpath Attribute Select {0} contains invalid Xml: {1}", xpath.Select, xattrib.Value);
                                }
                            }
                            else
                            {
                                Log.Warning("Xpath Attribute Select {0} selected null attribute at: {1}", xpath.Select, xdataObjects.ToString());
                            }
                        }
                    }
                    else if ("Element".Equals(xpath.Type))
                    {
                        var xelements = xdataObjects as IList<object> ?? xdataObjects.Cast<object>().ToList();
                        // text within element but element not leaf
                        foreach (var xelem in xelements.OfType<XElement>())
                        {
                            if (xelem != null)
                            {
                                foreach (var xtext in xelem.Nodes().OfType<XText>()) // catch element text
                                {
                                    if (xtext != null)
                                    {
                                        var xvalue = xtext.Value;
                                        try
                                        {
                                            var xeleDoc = XDocument.Parse(xvalue);
                                            ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, xeleDoc, xmlSubColumn);
                                            xtext.Value = xeleDoc.ToString(SaveOptions.DisableFormatting);
                                        }
                                        catch (Exception xex)
                                        {
                                            Log.Warning(xex, "Nested Element Xpath Select {0} contains invalid Xml: {1}", xpath.Select, xvalue);
                                        }
                                    }
                                }
                            }
                        }
                        // leaf element
                        foreach (var xtext in xelements.OfType<XText>())
                        {
                            // Unlike the other overload, whitespace-only leaf text is skipped
                            // before parsing, so formatting text between elements is not parsed
                            // and not logged as a warning.
                            if (!string.IsNullOrWhiteSpace(xtext.Value))
                            {
                                var xvalue = xtext.Value;
                                try
                                {
                                    var xeleDoc = XDocument.Parse(xvalue);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, xeleDoc, xmlSubColumn);
                                    xtext.Value = xeleDoc.ToString(SaveOptions.DisableFormatting);
                                }
                                catch (Exception xex)
                                {
                                    Log.Warning(xex, "Nested Element Xpath Select {0} contains invalid Xml: {1}", xpath.Select, xvalue);
                                }
                            }
                        }
                    }
                }
            }

            if (xpath.Lookups.Count > 0)
            {
                Dictionary<string, string> xsubs;
                if (!xmlSubstitutions.TryGetValue(xpath.Select, out xsubs))
                {
                    xsubs = new Dictionary<string, string>();
                    xmlSubstitutions.Add(xpath.Select, xsubs);
                }

                foreach (var lookup in xpath.Lookups)
                {
                    var lookupResults = this.XpathLookupResults(conn, xpath.Select, xpath.Type, schema, lookup, xmldoc, xsubs);
                    var xdataObjects = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);
                    if ("Attribute".Equals(xpath.Type))
                    {
                        foreach (var xmlMatchAttrib in xdataObjects)
                        {
                            var xmlattrib = (XAttribute)xmlMatchAttrib;
                            var lookupResult = AsEnumerable(lookupResults).Where(lu => Convert.ToString(GetField<object>(lu, lookup.Column)) == xmlattrib.Value).FirstOrDefault();
                            if (lookupResult != null)
                            {
                                var sb = new StringBuilder();
                                foreach (var criteria in lookup.Criterias)
                                {
                                    object value = lookupResult[criteria.Column];
                                    if (value == null)
                                    {
                                        value = string.Empty;
                                    }
                                    sb.Append(value);
                                }
                                // The key comes from the HASHBYTES column computed in the lookup
                                // query. It replaces the attribute text below, whether or not it
                                // was newly added to the map.
                                var key = Convert.ToString(lookupResult["HASHBYTES"]);
                                if (!xsubs.ContainsKey(key))
                                {
                                    StringBuilder sb2 = null;
                                    foreach (var criteria in lookup.Criterias)
                                    {
                                        if (sb2 == null)
                                        {
                                            sb2 = new StringBuilder();
                                        }
                                        else
                                        {
                                            sb2.Append(", ");
                                        }

                                        var value = GetField<object>(lookupResult, criteria.Column);
                                        sb2.Append(criteria.Column);
                                        sb2.Append("=");
                                        if (value == null)
                                        {
                                            sb2.Append("NULL");
                                        }
                                        else
                                        {
                                            sb2.Append("'");
                                            sb2.Append(value);
                                            sb2.Append("'");
                                        }
                                    }

                                    if (sb2 != null)
                                    {
                                        xsubs.Add(key, sb2.ToString());
                                    }
                                }

                                xmlattrib.SetValue(key);
                            }
                        }
                    }
                    else if ("Element".Equals(xpath.Type))
                    {
                        var xelements = xdataObjects as IList<object> ?? xdataObjects.Cast<object>().ToList();
                        // element with leaf test
                        foreach (var xelem in xelements.OfType<XElement>())
                        {
                            if (xelem != null)
                            {
                                foreach (var xmlMatchText in xelem.Nodes().OfType<XText>()) // catch element text
                                {
                                    var lookupResult = AsEnumerable(lookupResults).Where(lu => Convert.ToString(GetField<object>(lu, lookup.Column)) == xmlMatchText.Value).FirstOrDefault();
                                    if (lookupResult != null)
                                    {
                                        var key = Convert.ToString(lookupResult["HASHBYTES"]);
                                        if (!xsubs.ContainsKey(key))
                                        {
                                            StringBuilder sb2 = null;
                                            foreach (var criteria in lookup.Criterias)
                                            {
                                                if (sb2 == null)
                                                {
                                                    sb2 = new StringBuilder();
                                                }
                                                else
                                                {
                                                    sb2.Append(", ");
                                                }
                                                sb2.Append(criteria.Column);
                                                sb2.Append("=");
                                                sb2.Append(GetField<object>(lookupResult, criteria.Column));
                                            }

                                            if (sb2 != null)
                                            {
                                                xsubs.Add(key, sb2.ToString());
                                            }
                                        }

                                        xmlMatchText.Value = key;
                                    }
                                }
                            }
                        }

                        foreach (var xmlMatchText in xelements.OfType<XText>())
                        {
                            // leaf element
                            if (xmlMatchText != null)
                            {
                                var lookupResult = AsEnumerable(lookupResults).Where(lu => Convert.ToString(GetField<object>(lu, lookup.Column)) == xmlMatchText.Value).FirstOrDefault();
                                if (lookupResult != null)
                                {
                                    var key = Convert.ToString(lookupResult["HASHBYTES"]);
                                    if (!xsubs.ContainsKey(key))
                                    {
                                        StringBuilder sb2 = null;
                                        foreach (var criteria in lookup.Criterias)
                                        {
                                            if (sb2 == null)
                                            {
                                                sb2 = new StringBuilder();
                                            }
                                            else
                                            {
                                                sb2.Append(", ");
                                            }
                                            sb2.Append(criteria.Column);
                                            sb2.Append("=");
                                            sb2.Append(GetField<object>(lookupResult, criteria.Column));
                                        }

                                        if (sb2 != null)
                                        {
                                            xsubs.Add(key, sb2.ToString());
                                        }
                                    }
                                        
                                    xmlMatchText.Value = key;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Quotes the identifiers, so Oracle matches them case-sensitively. For example, schema HR
        /// and table EMP give "HR"."EMP", and an empty schema gives "EMP".
        /// </summary>
        private string GetTableName(TableDefinition tableDef)
        {
            var line = new StringBuilder();
            if (!string.IsNullOrEmpty(tableDef.Schema))
            {
                line.Append("\"");
                line.Append(tableDef.Schema);
                line.Append("\"");
                line.Append(".");
            }
            line.Append("\"");
            line.Append(tableDef.Name);
            line.Append("\"");
            return line.ToString();
        }

        /// <summary>
        /// Writes a MERGE that fills a column of the staging table from a lookup table. It selects
        /// distinct lookup values joined to staged rows on the criteria, then updates only rows
        /// where the column is still NULL. Prefix, suffix, an optional CAST and an As alias shape
        /// the selected value.
        /// </summary>
        private void WriteLookup(ISqlWriter writer, TableDefinition tableDef, ColumnDefinition columnDefinition, Lookup lookup)
        {
            var sb = new StringBuilder();

            sb.Append("-- Update the lookup field "); sb.Append(GetTableName(tableDef)); sb.Append(":\""); sb.Append(columnDefinition.Name); sb.Append("\"");
            sb.Append(" via ");
            sb.Append(GetTableName(lookup.LookupTableDefinition));
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("MERGE INTO ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(" \"TGT\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("USING ( ");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("SELECT DISTINCT ");
            // The prefix and suffix are concatenated as string literals around the optionally cast
            // value. For example, prefix "X-" gives 'X-' || "LU"."CODE".
            if (!string.IsNullOrEmpty(lookup.Prefix))
            {
                sb.Append("'");
                sb.Append(lookup.Prefix);
                sb.Append("' || ");
            }
            if (!string.IsNullOrEmpty(lookup.Type))
            {
                sb.Append("CAST(");
            }
            sb.Append("\"");
            sb.Append(lookup.TableAlias);
            sb.Append("\"");
            sb.Append(".");
            sb.Append("\"");
            sb.Append(lookup.Column);
            sb.Append("\"");
            if (!string.IsNullOrEmpty(lookup.Type))
            {
                sb.Append(" AS ");
                sb.Append(GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
                sb.Append(")");
            }
            if (!string.IsNullOrEmpty(lookup.Suffix))
            {
                sb.Append(" || '");
                sb.Append(lookup.Suffix);
                sb.Append("'");
            }
            // The value is exposed under As when set, otherwise under the lookup column name. The
            // SET clause below reads the same name from SRC, so the two must stay in step.
            sb.Append(" AS ");
            sb.Append("\"");
            if (!string.IsNullOrEmpty(lookup.As))
            {
                sb.Append(lookup.As);
            }
            else
            {
                sb.Append(lookup.Column);
            }
            sb.Append("\"");
            foreach (var criteria in lookup.Criterias)
            {
                sb.Append(", ");
                sb.Append("\"");
                sb.Append(lookup.LookupTableDefinition.Alias);
                sb.Append("\"");
                sb.Append(".");
                sb.Append("\"");
                sb.Append(criteria.Column);
                sb.Append("\"");
            }
            writer.Indentation(true);
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("FROM ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(" \"" + Component.TempTableAlias + "\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // A LEFT JOIN keeps staged rows that have no match, which then carry a NULL value. An
            // INNER JOIN drops them, so their column stays NULL for the WhenNotFound handling.
            sb.Append(!lookup.Inner ? "LEFT JOIN " : "INNER JOIN ");
            sb.Append(GetTableName(lookup.LookupTableDefinition));
            sb.Append(" ");
            sb.Append("\"");
            sb.Append(lookup.LookupTableDefinition.Alias);
            sb.Append("\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("ON ");
            var i = 0;

            foreach (var criteria in lookup.Criterias)
            {
                if (i > 0)
                {
                    sb.Append(" AND ");
                }
                // Both sides are wrapped in NVL(..., 'NULL'), so two NULL criteria values compare
                // as equal. For example, a NULL CODE in the lookup table matches a staged LU_CODE
                // that is also NULL.
                sb.Append("NVL(");
                sb.Append("\"");
                sb.Append(lookup.TableAlias);
                sb.Append("\"");
                sb.Append(".");
                sb.Append("\"");
                sb.Append(criteria.Column);
                sb.Append("\"");
                sb.Append(", 'NULL') = ");
                sb.Append("NVL(");
                sb.Append("\"" + Component.TempTableAlias + "\".");
                sb.Append("\"");
                sb.Append(lookup.TableAlias);
                sb.Append("_");
                sb.Append(criteria.Column);
                sb.Append("\"");
                sb.Append(", 'NULL')");
                i++;
            }
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // Only filters marked DeployTime are written. The first one written opens with WHERE
            // and later ones with AND, each on its own line.
            bool first = true;
            if (lookup.Filters.Any())
            {
                foreach (var filter in lookup.Filters)
                {
                    if (filter.Type.Equals(FilterType.VALUE))
                    {
                        var lookupValue = filter as FilterValue;

                        if (!lookupValue.DeployTime)
                        {
                            continue;
                        }

                        if (first)
                        {
                            sb.Append("WHERE ");
                            first = false;
                        }
                        else
                        {
                            sb.Append("AND ");
                        }

                        if (lookupValue != null)
                        {
                            // The "numeric" operator turns into an ISNUMERIC test against 1 when
                            // Value is "true" and against 0 otherwise.
                            if ("numeric".Equals(lookupValue.Operator))
                            {
                                sb.Append("ISNUMERIC(");
                            }
                            if (!string.IsNullOrEmpty(lookupValue.DataType))
                            {
                                sb.Append("CAST(");
                            }
                            sb.Append("\"");
                            sb.Append(lookup.TableAlias);
                            sb.Append("\"");
                            sb.Append(".\"");
                            sb.Append(lookupValue.Column);
                            sb.Append("\"");
                            if (!string.IsNullOrEmpty(lookupValue.DataType))
                            {
                                sb.Append("AS ");
                                sb.Append(GeneralScript.GetDataTypeSql(lookupValue.DataType, lookupValue.Length, lookupValue.Precision, lookupValue.Scale));
                                sb.Append(")");
                            }
                            if ("numeric".Equals(lookupValue.Operator))
                            {
                                sb.Append(")");
                                sb.Append(" = ");
                                sb.Append("true".Equals(lookupValue.Value) ? "1" : "0");
                            }
                            else
                            {
                                sb.Append(" ");
                                sb.Append(lookupValue.EscapedOperator);
                                sb.Append(" ");
                                // The value is emitted unquoted when the filter's declared type,
                                // or else the lookup table column's type, is numeric, and quoted
                                // otherwise. For example, a VARCHAR2 column STATUS with operator
                                // "=" and value A gives "LU"."STATUS" = 'A'. An unknown column is
                                // quoted.
                                if (!string.IsNullOrEmpty(lookupValue.DataType))
                                {
                                    if (OracleDataTypeHelper.IsNumericType(lookupValue.DataType))
                                    {
                                        sb.Append(lookupValue.Value);
                                    }
                                    else
                                    {
                                        sb.Append("'");
                                        sb.Append(lookupValue.Value);
                                        sb.Append("'");
                                    }
                                }
                                else
                                {
                                    var lookupValueColumn = lookup.LookupTableDefinition.GetColumnDefinition(lookupValue.Column);
                                    if (lookupValueColumn != null)
                                    {
                                        if (OracleDataTypeHelper.IsNumericType(lookupValueColumn.DataType))
                                        {
                                            sb.Append(lookupValue.Value);
                                        }
                                        else
                                        {
                                            sb.Append("'");
                                            sb.Append(lookupValue.Value);
                                            sb.Append("'");
                                        }
                                    }
                                    else
                                    {
                                        sb.Append("'");
                                        sb.Append(lookupValue.Value);
                                        sb.Append("'");
                                    }
                                }
                            }
                        }
                    }

                    if (filter.Type.Equals(FilterType.SUBQUERY))
                    {
                        var lookupSubQuery = filter as FilterSubQuery;

                        if (!lookupSubQuery.DeployTime)
                        {
                            continue;
                        }

                        if (first)
                        {
                            sb.Append("WHERE ");
                            first = false;
                        }
                        else
                        {
                            sb.Append("AND ");
                        }

                        if (lookupSubQuery != null)
                        {
                            if (!string.IsNullOrEmpty(lookupSubQuery.DataType))
                            {
                                sb.Append("CAST(");
                            }
                            sb.Append("\"");
                            sb.Append(lookup.TableAlias);
                            sb.Append("\"");
                            sb.Append(".\"");
                            sb.Append(lookupSubQuery.Column);
                            sb.Append("\"");
                            if (!string.IsNullOrEmpty(lookupSubQuery.DataType))
                            {
                                sb.Append("AS ");
                                sb.Append(GeneralScript.GetDataTypeSql(lookupSubQuery.DataType, lookupSubQuery.Length, lookupSubQuery.Precision, lookupSubQuery.Scale));
                                sb.Append(")");
                            }
                            sb.Append(" ");
                            // The subquery filter defaults to IN and upper-cases any given
                            // operator. The subquery text is inserted verbatim inside the
                            // parentheses.
                            if (string.IsNullOrEmpty(lookupSubQuery.EscapedOperator))
                            {
                                sb.Append("IN");
                            }
                            else
                            {
                                sb.Append(lookupSubQuery.EscapedOperator.ToUpperInvariant());
                            }
                            sb.Append(" (");
                            sb.Append(lookupSubQuery.SubQuery);
                            sb.Append(")");
                        }
                    }

                    if (filter.Type.Equals(FilterType.EXISTS))
                    {
                        var lookupExists = filter as FilterExists;

                        if (!lookupExists.DeployTime)
                        {
                            continue;
                        }

                        if (first)
                        {
                            sb.Append("WHERE ");
                            first = false;
                        }
                        else
                        {
                            sb.Append("AND ");
                        }

                        if (lookupExists != null)
                        {
                            // Exists filters insert their subquery verbatim, negated with NOT when
                            // NotExists is set.
                            if (lookupExists.NotExists)
                            {
                                sb.Append("NOT ");
                            }
                            sb.Append("EXISTS (");
                            sb.Append(lookupExists.SubQuery);
                            sb.Append(")");
                        }
                    }

                    // Once a clause has been started, the builder is flushed at the end of each
                    // filter, so each condition is written on its own line.
                    if (!first)
                    {
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                    }
                }
            }

            writer.Indentation(false);

            // The SRC ON condition uses the same NVL pairing, matching the selected criteria
            // columns with the staged "<TableAlias>_<column>" columns.
            sb.Append(") SRC ON (");
            i = 0;
            foreach (var criteria in lookup.Criterias)
            {
                if (i > 0)
                {
                    sb.Append(" AND ");
                }
                sb.Append("NVL(");
                sb.Append("\"");
                sb.Append("SRC");
                sb.Append("\"");
                sb.Append(".");
                sb.Append("\"");
                sb.Append(criteria.Column);
                sb.Append("\"");
                sb.Append(", 'NULL') = ");
                sb.Append("NVL(");
                sb.Append("\"TGT\".");
                sb.Append("\"");
                sb.Append(lookup.TableAlias);
                sb.Append("_");
                sb.Append(criteria.Column);
                sb.Append("\"");
                sb.Append(", 'NULL')");
                i++;
            }
            sb.Append(")");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // Only rows whose column is still NULL are updated. Values set from source data, from
            // a fixed Value, or by an earlier lookup are kept, so several lookups on one column
            // act as fallbacks in configuration order.
            writer.WriteLine("WHEN MATCHED THEN UPDATE");
            sb.Append("SET ");
            sb.Append("\"");
            sb.Append("TGT");
            sb.Append("\".\"");
            sb.Append(columnDefinition.Name);
            sb.Append("\" = \"");
            sb.Append("SRC");
            sb.Append("\".\"");
            if (!string.IsNullOrEmpty(lookup.As))
            {
                sb.Append(lookup.As);
            }
            else
            {
                sb.Append(lookup.Column);
            }
            sb.Append("\"");
            writer.WriteLine(sb.ToString());

            sb.Clear();
            sb.Append("WHERE \"TGT\".");
            sb.Append("\""); sb.Append(columnDefinition.Name); sb.Append("\"");
            sb.Append(" IS NULL;");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("dbms_output.put_line('INFO: ");
            sb.Append(GetTableName(tableDef));
            sb.Append(" : ");
            sb.Append(columnDefinition.Name);
            sb.Append(" Lookup Via ");
            sb.Append(GetTableName(lookup.LookupTableDefinition));
            sb.Append(" Identifiers Matched : ' || sql%rowcount);");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.WriteLine();
        }

        /// <summary>
        /// Marks as INSERT the staged rows whose key has no counterpart in the real table. The
        /// correlated subquery selects the outer row's key from the staging table and removes it
        /// with MINUS when the real table, joined to staging on the key, holds the same key. The
        /// subquery aliases are fixed at numbers 1 to 3, independent of NextAlias.
        /// </summary>
        private void WriteIdentifyInserts(ISqlWriter writer, TableDefinition tableDef)
        {
            var sb = new StringBuilder();

            sb.Append("-- IDENTIFY INSERTS : ");
            sb.Append(tableDef.Name);
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("UPDATE ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(" " + Component.TempTableAlias);
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("SET \"" + Component.TempTableAlias + "\".\"" + Component.GttActionColumn + "\" = 'INSERT' WHERE EXISTS");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.WriteLine("(");
            writer.Indentation(true);

            var ta = 1;
            var ta1 = TableAliasUtil.IntToAA(ta);
            sb.Append("SELECT ");
            sb.Append(GeneralScript.GetKeyColumns(tableDef, ta1));
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("FROM ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(" \"" + ta1 + "\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("WHERE ");
            sb.Append(GeneralScript.GetKeyColumnJoined(tableDef, ta1, Component.TempTableAlias));
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.WriteLine("MINUS");

            var ta2 = ta + 1;
            var ta2s = TableAliasUtil.IntToAA(ta2);
            sb.Append("SELECT ");
            sb.Append(GeneralScript.GetKeyColumns(tableDef, ta2s));
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("FROM ");
            sb.Append(GetTableName(tableDef));
            sb.Append(" \"" + ta2s + "\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            var ta3 = ta2 + 1;
            var ta3s = TableAliasUtil.IntToAA(ta3);
            sb.Append("INNER JOIN ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(" \"" + ta3s + "\"");
            sb.Append(" ON");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            sb.Append(GeneralScript.GetKeyColumnJoined(tableDef, ta2s, ta3s));
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.Indentation(false);
            // The subquery closes here, and only rows still unmarked are touched.
            sb.Append(") AND \"" + Component.TempTableAlias + "\".\""); sb.Append(Component.GttActionColumn); sb.Append("\" IS NULL;");
            writer.WriteLine(sb.ToString());
            sb.Clear();
        }

        /// <summary>
        /// Marks as UPDATE the staged rows whose trigger columns differ from the real row with the
        /// same key, and returns whether it wrote anything. Returning false when there are no
        /// non-computed trigger columns lets ProcessTable omit both this statement and the WHEN
        /// MATCHED clause. For example, staged NAME 'A' against target NAME 'B' leaves one row
        /// after MINUS, so EXISTS holds and the row becomes UPDATE.
        /// </summary>
        private bool WriteIdentifyUpdates(ISqlWriter writer, TableDefinition tableDef)
        {
            var columns = tableDef.GetUpdateColumnDefinitions().ToArray();

            if (columns.Length == 0)
            {
                return false;
            }

            if (!columns.Any(u => !u.IsComputed && u.UpdateTrigger))
            {
                return false;
            }

            var sb = new StringBuilder();

            sb.Append("-- IDENTIFY UPDATES : ");
            sb.Append(tableDef.Name);
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("UPDATE ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(" " + Component.TempTableAlias);
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("SET \"" + Component.TempTableAlias + "\".\"" + Component.GttActionColumn + "\" = 'UPDATE' WHERE EXISTS");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.WriteLine("(");
            writer.Indentation(true);

            var ta = 1;
            var ta1 = TableAliasUtil.IntToAA(ta);
            sb.Append("SELECT ");

            var first = true;
            for (var i = 0; i < columns.Length; i++)
            {
                if (!columns[i].IsComputed && columns[i].UpdateTrigger)
                {
                    if (!first)
                    {
                        sb.Append(", ");
                    }
                    first = false;

                    // Oracle does not accept LOB columns in set operators such as MINUS, so CLOB,
                    // NCLOB and XMLTYPE values are compared through dbms_crypto hashes. A NULL
                    // stays NULL through the CASE, and MINUS treats NULLs as equal, so NULL on
                    // both sides counts as unchanged.
                    if ("CLOB".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase)
                     || "NCLOB".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append("CASE WHEN \""); sb.Append(ta1); sb.Append("\".\""); sb.Append(columns[i].Name);
                        sb.Append("\" IS NULL THEN NULL ELSE ");
                        sb.Append("dbms_crypto.HASH(");
                        // Only the staging side wraps the value in TO_CLOB when OverrideDataType
                        // differs from DataType. The real-table side below hashes the column as
                        // stored.
                        if (columns[i] != null && (columns[i].OverrideDataType != columns[i].DataType))
                        {
                            sb.Append("TO_CLOB(");
                        }
                    }
                    if ("XMLTYPE".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append("CASE WHEN \""); sb.Append(ta1); sb.Append("\".\""); sb.Append(columns[i].Name);
                        sb.Append("\" IS NULL THEN NULL ELSE ");
                        sb.Append("dbms_crypto.HASH(");
                    }
                    sb.Append("\"");
                    sb.Append(ta1);
                    sb.Append("\".\"");
                    sb.Append(columns[i].Name);
                    sb.Append("\"");

                    if ("XMLTYPE".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append(".getClobVal(), dbms_crypto.hash_sh256) END");
                    }
                    if ("CLOB".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase)
                     || "NCLOB".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        if (columns[i] != null && (columns[i].OverrideDataType != columns[i].DataType))
                        {
                            sb.Append(")");
                        }
                        sb.Append(", dbms_crypto.hash_sh256) END");
                    }
                }
            }
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("FROM ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(" \"" + ta1 + "\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("WHERE ");
            // Ties the first select to the outer staged row through its key.
            sb.Append(GeneralScript.GetKeyColumnJoined(tableDef, ta1, Component.TempTableAlias));
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.WriteLine("MINUS");

            ta++;
            var ta1a = TableAliasUtil.IntToAA(ta);
            sb.Append("SELECT ");
            first = true;
            for (var i = 0; i < columns.Length; i++)
            {
                if (!columns[i].IsComputed && columns[i].UpdateTrigger)
                {
                    if (!first)
                    {
                        sb.Append(", ");
                    }
                    first = false;

                    if ("CLOB".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase)
                     || "NCLOB".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append("CASE WHEN \""); sb.Append(ta1a); sb.Append("\".\""); sb.Append(columns[i].Name);
                        sb.Append("\" IS NULL THEN NULL ELSE ");
                        sb.Append("dbms_crypto.HASH(");
                    }
                    if ("XMLTYPE".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append("CASE WHEN \""); sb.Append(ta1a); sb.Append("\".\""); sb.Append(columns[i].Name);
                        sb.Append("\" IS NULL THEN NULL ELSE ");
                        sb.Append("dbms_crypto.HASH(");
                    }
                    sb.Append("\"");
                    sb.Append(ta1a);
                    sb.Append("\".\"");
                    sb.Append(columns[i].Name);
                    sb.Append("\"");

                    if ("XMLTYPE".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append(".getClobVal(), dbms_crypto.hash_sh256) END");
                    }
                    if ("CLOB".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase)
                     || "NCLOB".Equals(columns[i].DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append(", dbms_crypto.hash_sh256) END");
                    }
                }
            }
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("FROM ");
            sb.Append(GetTableName(tableDef));
            sb.Append(" \"" + ta1a + "\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            ta++;
            var ta2 = TableAliasUtil.IntToAA(ta);
            sb.Append("INNER JOIN ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(" \"" + ta2 + "\"");
            sb.Append(" ON");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            // The real table is joined to staging on the key, and staging is then tied to the
            // outer row, so the MINUS side holds the real row for that same key.
            sb.Append(GeneralScript.GetKeyColumnJoined(tableDef, ta1a, ta2));
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("WHERE ");
            sb.Append(GeneralScript.GetKeyColumnJoined(tableDef, ta2, Component.TempTableAlias));
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.Indentation(false);

            sb.Append(") AND \"" + Component.TempTableAlias + "\".\""); sb.Append(Component.GttActionColumn); sb.Append("\" IS NULL;");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            return true;
        }

        /// <summary>
        /// Adds DELETE rows to the staging table for keys that exist in the real table, within the
        /// table's joins and filters, but are absent from staging. With delete cascade, it also
        /// adds real rows whose referenced parent rows are staged as DELETE. Both queries produce
        /// the same key columns plus the literal 'DELETE', so MINUS and UNION line up.
        /// </summary>
        private void WriteIdentifyDeletes(ISqlWriter writer, TableDefinition tableDef, EldeTia.Data.Model.Component itemComponent)
        {
            var sb = new StringBuilder();

            sb.Append("-- IDENTIFY DELETES : ");
            sb.Append(tableDef.Name);
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // Collects primary then alternative key names without duplicates. After sorting, for
            // example, PK ID with AK CODE, ID gives [CODE, ID].
            var references = new List<string>();

            sb.Append("INSERT INTO ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(" (");
            foreach (var column in tableDef.GetPrimaryKeyDefinitions())
            {
                if (!references.Contains(column.Name))
                    references.Add(column.Name);
            }
            foreach (var column in tableDef.GetAlternativeKeyDefinitions())
            {
                if (!references.Contains(column.Name))
                    references.Add(column.Name);
            }

            var first = true;

            // The same sorted list orders the INSERT column list and every SELECT list, so the
            // column positions always correspond.
            references.Sort(StringComparer.OrdinalIgnoreCase);

            foreach (var pk in references)
            {
                if (!first)
                {
                    sb.Append(", ");
                }
                sb.Append("\"");
                sb.Append(pk);
                sb.Append("\"");
                first = false;
            }
            if (!first)
            {
                sb.Append(", ");
            }
            sb.Append("\"");
            sb.Append(Component.GttActionColumn);
            sb.Append("\"");
            sb.Append(")");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("SELECT ");
            first = true;

            foreach (var pk in references)
            {
                if (!first)
                {
                    sb.Append(", ");
                }
                sb.Append("\"");
                sb.Append(tableDef.Alias);
                sb.Append("\".\"");
                sb.Append(pk);
                sb.Append("\"");
                first = false;
            }
            if (!first)
            {
                sb.Append(", ");
            }
            sb.Append("'DELETE'");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("FROM ");
            sb.Append(GetTableName(tableDef));
            sb.Append(" \"");
            sb.Append(tableDef.Alias);
            sb.Append("\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // Every join except one-to-zero is written by QueryHelper, restricting the real rows
            // in the same way the source query does.
            foreach (var join in tableDef.Table.JoinTables)
            {
                if (!join.Relationship.Equals(Relationship.ONE_TO_ZERO))
                {
                    sb.Append(QueryHelper.ProcessJoinTable(tableDef, join).Trim());
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }
            }

            // The first criterion opens the WHERE clause by dropping its first four characters, so
            // a criterion beginning with "AND " becomes "WHERE ...". Later criteria are appended
            // with a leading space added when missing.
            var firstFilter = false;

            var table = tableDef.Table;
            if (table != null)
            {
                foreach (var filter in table.Filters)
                {
                    if (!firstFilter)
                    {
                        var crit = QueryHelper.GetFilterCriterion(tableDef, filter).Trim();
                        sb.Append("WHERE ");
                        sb.Append(crit.Substring(4));
                        firstFilter = true;
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                    }
                    else
                    {
                        var crit = QueryHelper.GetFilterCriterion(tableDef, filter);
                        if (!crit.StartsWith(" "))
                        {
                            sb.Append(" ");
                        }

                        sb.Append(crit);
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                    }
                }

                // Join filters continue the same WHERE clause and open it themselves when the
                // table has no filters.
                foreach (
                    var join in table.JoinTables.Where(join => !join.Relationship.Equals(Relationship.ONE_TO_ZERO)))
                {
                    if (!firstFilter)
                    {
                        var crit = QueryHelper.ProcessJoinFilter(join).Trim();
                        sb.Append("WHERE ");
                        sb.Append(crit.Substring(4));
                        firstFilter = true;
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                    }
                    else
                    {
                        var crit = QueryHelper.ProcessJoinFilter(join);
                        if (!crit.StartsWith(" "))
                        {
                            sb.Append(" ");
                        }

                        sb.Append(crit);
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                    }
                }

                if (sb.Length > 0)
                {
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }
            }

            // MINUS removes real keys that are still staged, leaving only keys that have
            // disappeared from the source.
            writer.WriteLine("MINUS");

            sb.Append("SELECT ");

            first = true;
            foreach (var pk in references)
            {
                if (!first)
                {
                    sb.Append(", ");
                }
                sb.Append("\"");
                sb.Append(Component.TempTableAlias ?? "");
                sb.Append("\".\"");
                sb.Append(pk);
                sb.Append("\"");
                first = false;
            }

            if (!first)
            {
                sb.Append(", ");
            }
            sb.Append("'DELETE'");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("FROM ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(" \"" + Component.TempTableAlias + "\"");

            // A cascade branch is added only for joins whose referenced table has a lower Id, when
            // this table has DeleteCascade set and the join is not one-to-zero. The branch selects
            // real rows joined to the parent's staging table through the join columns and keeps
            // only parents marked DELETE.
            foreach (var join in tableDef.Table.JoinTables)
            {
                if (tableDef.Table.Id > join.ReferenceTable.Table.Id)
                {
                    var cascade = tableDef.Table.DeleteCascade != null && tableDef.Table.DeleteCascade.Value;

                    if (!join.Relationship.Equals(Relationship.ONE_TO_ZERO) && cascade)
                    {
                        if (sb.Length > 0)
                        {
                            writer.WriteLine(sb.ToString());
                            sb.Clear();
                        }

                        writer.WriteLine("UNION");

                        sb.Append("SELECT ");

                        first = true;
                        foreach (var column in references)
                        {
                            if (!first)
                            {
                                sb.Append(", ");
                            }
                            sb.Append("\"");
                            sb.Append(tableDef.Alias);
                            sb.Append("\".\"");
                            sb.Append(column);
                            sb.Append("\"");
                            first = false;
                        }

                        if (!first)
                        {
                            sb.Append(", ");
                        }
                        sb.Append("'DELETE'");
                        writer.WriteLine(sb.ToString());
                        sb.Clear();

                        sb.Append("FROM ");
                        sb.Append(GetTableName(tableDef));
                        sb.Append(" \"");
                        sb.Append(tableDef.Alias);
                        sb.Append("\"");
                        writer.WriteLine(sb.ToString());
                        sb.Clear();

                        sb.Append("INNER JOIN ");
                        sb.Append(Component.GetTempTableName(join.ReferenceTable));
                        sb.Append(" \"" + join.ReferenceTable.Alias + "\"");

                        sb.Append(" ON ");
                        {
                            var i = 0;
                            foreach (var jc in join.JoinColumns)
                            {
                                if (i > 0)
                                {
                                    sb.Append(" AND ");
                                }
                                sb.Append("\"");
                                sb.Append(join.ReferenceTable.Alias);
                                sb.Append("\"");
                                sb.Append(".");
                                sb.Append("\"");
                                sb.Append(jc.ReferenceColumn);
                                sb.Append("\"");
                                sb.Append(" = ");
                                sb.Append("\"");
                                sb.Append(tableDef.Alias);
                                sb.Append("\"");
                                sb.Append(".");
                                sb.Append("\"");
                                sb.Append(jc.Column);
                                sb.Append("\"");
                                i++;
                            }
                            writer.WriteLine(sb.ToString());
                            sb.Clear();

                            sb.Append("WHERE ");
                            sb.Append("\"");
                            sb.Append(join.ReferenceTable.Alias);
                            sb.Append("\"");
                            sb.Append(".\"" + Component.GttActionColumn + "\" = 'DELETE'");
                        }
                    }
                }
            }
            // The builder always holds the last pending line here, either the MINUS FROM line or
            // the last cascade WHERE line, and the semicolon ends the whole INSERT ... SELECT
            // statement.
            if (sb.Length > 0)
            {
                sb.Append(";");
                writer.WriteLine(sb.ToString());
                sb.Clear();
            }
        }

        /// <summary>
        /// Builds and runs one query for the lookup values found at the XPath that are not yet keys
        /// in the map. It returns HASHBYTES, computed with dbms_crypto over the concatenated
        /// criteria columns, together with the lookup column and each criterion. When no value
        /// qualifies, it returns an empty table without querying, so no empty IN list is ever
        /// executed.
        /// </summary>
        private DataTable XpathLookupResults(IDbConnection conn, string xpathSelect, string xpathType, string schema, Lookup lookup, XDocument xmldoc, Dictionary<string, string> xmlsubs)
        {
            bool found = false;
            var sb = new StringBuilder();
            sb.Append("SELECT CAST(DBMS_CRYPTO.HASH(UTL_I18N.STRING_TO_RAW(");
            var first = 0;
            foreach (var criteria in lookup.Criterias)
            {
                if (first > 0)
                {
                    sb.Append(" || ");
                }
                sb.Append("\"");
                sb.Append(criteria.Column);
                sb.Append("\"");
                first++;
            }
            sb.Append("),2) AS VARCHAR2(32)) AS HASHBYTES, ");
            sb.Append("\"");
            sb.Append(lookup.Column);
            sb.Append("\"");
            foreach (var criteria in lookup.Criterias)
            {
                sb.Append(", ");
                sb.Append("\"");
                sb.Append(criteria.Column);
                sb.Append("\"");
            }
            sb.Append(" FROM ");
            // The owning table's schema is used first, falling back to the lookup's own schema.
            // When both are empty, the table name is left unqualified.
            var sch = schema;
            if (string.IsNullOrEmpty(sch))
            {
                sch = lookup.Schema;
            }
            if (!string.IsNullOrEmpty(sch))
            {
                sb.Append("\"");
                sb.Append(sch);
                sb.Append("\".");
            }
            sb.Append("\"");
            sb.Append(lookup.Table);
            sb.Append("\"");
            sb.Append(" WHERE ");
            sb.Append("\"");
            sb.Append(lookup.Column);
            sb.Append("\"");
            sb.Append(" IN (");

            DatabaseTable databaseTable;
            if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("@"))
            {
                databaseTable = LoadTempDatabaseTable(lookup.Table);
            }
            else
            {
                databaseTable = _databaseModelService.LoadDatabaseTable(conn, sch, lookup.Table, false);
            }

            // SingleOrDefault throws when two model columns match the lookup column ignoring case.
            // With no model or no match, the values are treated as non-numeric.
            var dbColumn = databaseTable?.Columns.SingleOrDefault(cc => cc.Name.Equals(lookup.Column, StringComparison.OrdinalIgnoreCase));

            var isNumeric = false;
            if (dbColumn != null)
            {
                isNumeric = OracleDataTypeHelper.IsNumericType(dbColumn.DataType);
            }

            var count = 0;
            var xdataObjects = (IEnumerable)xmldoc.XPathEvaluate(xpathSelect);
            if ("Attribute".Equals(xpathType))
            {
                foreach (var xattrib in xdataObjects.Cast<XAttribute>())
                {
                    if (!string.IsNullOrEmpty(xattrib.Value) && !xmlsubs.ContainsKey(xattrib.Value))
                    {
                        double test;
                        // For numeric lookup columns, only values that parse as double are
                        // included, unquoted. Other values are quoted with embedded quotes
                        // doubled, for example O'Neil becomes 'O''Neil'.
                        if (!isNumeric || double.TryParse(xattrib.Value, out test))
                        {
                            if (count > 0)
                            {
                                sb.Append(", ");
                            }
                            if (!isNumeric)
                            {
                                sb.Append("'");
                            }
                            sb.Append(isNumeric ? xattrib.Value : xattrib.Value.Replace("'", "''"));
                            if (!isNumeric)
                            {
                                sb.Append("'");
                            }
                            found = true;
                            count++;
                        }
                    }
                }
            }
            else if ("Element".Equals(xpathType))
            {
                var xelements = xdataObjects as object[] ?? xdataObjects.Cast<object>().ToArray();
                foreach (var xelem in xelements.OfType<XElement>())
                {
                    if (xelem != null)
                    {
                        foreach (var xtext in xelem.Nodes().OfType<XText>())
                        {
                            // catch element text
                            if (!string.IsNullOrEmpty(xtext.Value) && !xmlsubs.ContainsKey(xelem.Value))
                            {
                                double test;
                                if (!isNumeric || double.TryParse(xtext.Value, out test))
                                {
                                    if (count > 0)
                                    {
                                        sb.Append(", ");
                                    }
                                    if (!isNumeric)
                                    {
                                        sb.Append("'");
                                    }
                                    sb.Append(isNumeric ? xtext.Value : xtext.Value.Replace("'", "''"));
                                    if (!isNumeric)
                                    {
                                        sb.Append("'");
                                    }
                                    found = true;
                                    count++;
                                }
                            }
                        }
                    }
                }

                foreach (var xtext in xelements.OfType<XText>())
                {
                    // leaf element
                    if (xtext != null && !string.IsNullOrEmpty(xtext.Value) && !xmlsubs.ContainsKey(xtext.Value))
                    {
                        double test;
                        if (!isNumeric || double.TryParse(xtext.Value, out test))
                        {
                            if (count > 0)
                            {
                                sb.Append(", ");
                            }
                            if (!isNumeric)
                            {
                                sb.Append("'");
                            }
                            sb.Append(isNumeric ? xtext.Value : xtext.Value.Replace("'", "''"));
                            if (!isNumeric)
                            {
                                sb.Append("'");
                            }
                            found = true;
                            count++;
                        }
                    }
                }
            }
            sb.Append(")");

            // A table with no columns and no rows is returned when nothing qualified, so the
            // caller's match loops find nothing and leave the XML unchanged.
            var dataTable = new DataTable();
            if (found)
            {
                dataTable = FillDataTable(sb.ToString(), conn);
            }

            return dataTable;
        }

        /// <summary>
        /// Same query construction as the overload above; already-substituted values are detected
        /// through the structured result's ContainsKey instead of a plain dictionary.
        /// </summary>
        private DataTable XpathLookupResults(IDbConnection conn, string xpathSelect, string xpathType, string schema, Lookup lookup, XDocument xmldoc, XmlSubstitutionResult xmlsubs)
        {
            bool found = false;
            var sb = new StringBuilder();
            sb.Append("SELECT CAST(DBMS_CRYPTO.HASH(UTL_I18N.STRING_TO_RAW(");
            var first = 0;
            foreach (var criteria in lookup.Criterias)
            {
                if (first > 0)
                {
                    sb.Append(" || ");
                }
                sb.Append("\"");
                sb.Append(criteria.Column);
                sb.Append("\"");
                first++;
            }
            sb.Append("),2) AS VARCHAR2(32)) AS HASHBYTES, ");
            sb.Append("\"");
            sb.Append(lookup.Column);
            sb.Append("\"");
            foreach (var criteria in lookup.Criterias)
            {
                sb.Append(", ");
                sb.Append("\"");
                sb.Append(criteria.Column);
                sb.Append("\"");
            }
            sb.Append(" FROM ");
            var sch = schema;
            if (string.IsNullOrEmpty(sch))
            {
                sch = lookup.Schema;
            }
            if (!string.IsNullOrEmpty(sch))
            {
                sb.Append("\"");
                sb.Append(sch);
                sb.Append("\".");
            }
            sb.Append("\"");
            sb.Append(lookup.Table);
            sb.Append("\"");
            sb.Append(" WHERE ");
            sb.Append("\"");
            sb.Append(lookup.Column);
            sb.Append("\"");
            sb.Append(" IN (");

            DatabaseTable databaseTable;
            if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("@"))
            {
                databaseTable = LoadTempDatabaseTable(lookup.Table);
            }
            else
            {
                databaseTable = _databaseModelService.LoadDatabaseTable(conn, sch, lookup.Table, false);
            }

            var dbColumn = databaseTable?.Columns.SingleOrDefault(cc => cc.Name.Equals(lookup.Column, StringComparison.OrdinalIgnoreCase));

            var isNumeric = false;
            if (dbColumn != null)
            {
                isNumeric = OracleDataTypeHelper.IsNumericType(dbColumn.DataType);
            }

            var count = 0;
            var xdataObjects = (IEnumerable)xmldoc.XPathEvaluate(xpathSelect);
            if ("Attribute".Equals(xpathType))
            {
                foreach (var xattrib in xdataObjects.Cast<XAttribute>())
                {
                    if (!string.IsNullOrEmpty(xattrib.Value) && !xmlsubs.ContainsKey(xattrib.Value))
                    {
                        double test;
                        if (!isNumeric || double.TryParse(xattrib.Value, out test))
                        {
                            if (count > 0)
                            {
                                sb.Append(", ");
                            }
                            if (!isNumeric)
                            {
                                sb.Append("'");
                            }
                            sb.Append(isNumeric ? xattrib.Value : xattrib.Value.Replace("'", "''"));
                            if (!isNumeric)
                            {
                                sb.Append("'");
                            }
                            found = true;
                            count++;
                        }
                    }
                }
            }
            else if ("Element".Equals(xpathType))
            {
                var xelements = xdataObjects as object[] ?? xdataObjects.Cast<object>().ToArray();
                foreach (var xelem in xelements.OfType<XElement>())
                {
                    if (xelem != null)
                    {
                        foreach (var xtext in xelem.Nodes().OfType<XText>())
                        {
                            // catch element text
                            if (!string.IsNullOrEmpty(xtext.Value) && !xmlsubs.ContainsKey(xelem.Value))
                            {
                                double test;
                                if (!isNumeric || double.TryParse(xtext.Value, out test))
                                {
                                    if (count > 0)
                                    {
                                        sb.Append(", ");
                                    }
                                    if (!isNumeric)
                                    {
                                        sb.Append("'");
                                    }
                                    sb.Append(isNumeric ? xtext.Value : xtext.Value.Replace("'", "''"));
                                    if (!isNumeric)
                                    {
                                        sb.Append("'");
                                    }
                                    found = true;
                                    count++;
                                }
                            }
                        }
                    }
                }

                foreach (var xtext in xelements.OfType<XText>())
                {
                    // leaf element
                    if (xtext != null && !string.IsNullOrEmpty(xtext.Value) && !xmlsubs.ContainsKey(xtext.Value))
                    {
                        double test;
                        if (!isNumeric || double.TryParse(xtext.Value, out test))
                        {
                            if (count > 0)
                            {
                                sb.Append(", ");
                            }
                            if (!isNumeric)
                            {
                                sb.Append("'");
                            }
                            sb.Append(isNumeric ? xtext.Value : xtext.Value.Replace("'", "''"));
                            if (!isNumeric)
                            {
                                sb.Append("'");
                            }
                            found = true;
                            count++;
                        }
                    }
                }
            }
            sb.Append(")");

            var dataTable = new DataTable();
            if (found)
            {
                dataTable = FillDataTable(sb.ToString(), conn);
            }

            return dataTable;
        }

        /// <summary>
        /// Builds a model for a declared temp table, caching it by name. Declarations are matched
        /// ignoring case, and their name, type, length, precision and scale are copied into new
        /// column objects. A missing declaration logs and returns null without caching, so each
        /// later request searches and logs again.
        /// </summary>
        private DatabaseTable LoadTempDatabaseTable(string name)
        {
            DatabaseTable databaseTable;
            if (_tempDatabaseTableDictionary.TryGetValue(name, out databaseTable))
            {
                return databaseTable;
            }

            var tempTable = Component.TableDefinitions.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (tempTable == null)
            {
                Log.Info("Temp Table " + name + " not found, consider adding the <TempTable> element");
                return null;
            }

            databaseTable = new DatabaseTable
            {
                TableName = tempTable.Name
            };

            foreach (var column in tempTable.Columns)
            {
                databaseTable.Columns.Add(new DatabaseColumn
                {
                    Name = column.Name,
                    DataType = column.DataType,
                    Length = column.Length,
                    Precision = column.Precision,
                    Scale = column.Scale
                });
            }

            // TryAdd keeps an entry that is already present, so the first model stored under a
            // name is the one that stays in the cache.
            _tempDatabaseTableDictionary.TryAdd(name, databaseTable);
            return databaseTable;
        }

        /// <summary>
        /// Data access hooks for the subclass. FillDataTable runs a SQL text on the connection and
        /// returns the result. AsEnumerable and GetField let the XPath lookup matching read rows
        /// without assuming a particular provider.
        /// </summary>
        protected abstract DataTable FillDataTable(string sqlquery, IDbConnection conn);
        protected abstract IEnumerable<DataRow> AsEnumerable(DataTable dataTable);
        protected abstract T GetField<T>(DataRow dataRow, string column);

        /// <summary>
        /// Convenience overload that passes false for isRollbackScript. The deleteAll argument
        /// lands in the excludeData position of the abstract overload.
        /// </summary>
        public void GenerateScript(ISqlWriter writer, EldeTia.Data.Model.Component component, IDbConnection conn, bool deleteMode, bool deleteAll, CancellationToken cancellationToken)
        {
            GenerateScript(writer, component, conn, deleteMode, deleteAll, false, cancellationToken);
        }

        public abstract void GenerateScript(ISqlWriter writer, EldeTia.Data.Model.Component component, IDbConnection conn, bool deleteMode, bool excludeData, bool isRollbackScript, CancellationToken cancellationToken);

        /// <summary>
        /// Empties the staging table, but only for tables with delete enabled. Other tables write
        /// nothing.
        /// </summary>
        protected void ProcessCleanUp(int tableId, ISqlWriter writer)
        {
            var tableDef = TableDictionary[tableId];
            if (!tableDef.DeleteEnabled)
            {
                return;
            }
            var sb = new StringBuilder();

            sb.Append("-- CLEAN UP : ");
            sb.Append(Component.GetTempTableName(tableDef));
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("DELETE FROM ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(";");
            writer.WriteLine(sb.ToString());
            sb.Clear();
        }

        /// <summary>
        /// Deletes real rows whose key matches a staged row marked DELETE, using the same key join
        /// as the MERGE. It runs when the table has delete enabled or deleteMode is set, and it
        /// relies on ProcessTable having already marked the staging rows in the same session.
        /// </summary>
        protected void ProcessDelete(int tableId, ISqlWriter writer, bool deleteMode)
        {
            var tableDef = TableDictionary[tableId];

            if (!tableDef.DeleteEnabled && !deleteMode)
            {
                return;
            }

            var sb = new StringBuilder();

            sb.Append("-- DELETE : ");
            sb.Append(GetTableName(tableDef));
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("DELETE FROM ");
            sb.Append(GetTableName(tableDef));
            sb.Append(" \"TGT\"");

            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.WriteLine("WHERE EXISTS (");
            writer.Indentation(true);

            sb.Append("SELECT 1 FROM ");
            sb.Append(Component.GetTempTableName(tableDef));
            sb.Append(" \"SRC\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("WHERE \"SRC\".\""); sb.Append(Component.GttActionColumn); sb.Append("\" = 'DELETE'");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("AND "); sb.Append(GeneralScript.GetMergeOnJoin(tableDef, "SRC", "TGT"));
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.Indentation(false);
            writer.WriteLine(");");
        }

        protected abstract void ProcessSetups(ISqlWriter writer, List<StateSetUp> setups, IDbConnection conn);

        protected abstract void ProcessTearDowns(ISqlWriter writer, List<StateTearDown> teardowns, IDbConnection conn);

        /// <summary>
        /// Passes a null writer to the abstract overload, so an implementation reached through this
        /// path must accept a missing writer.
        /// </summary>
        protected void ProcessSetups(List<StateSetUp> setups, IDbConnection conn)
        {
            ProcessSetups(null, setups, conn);
        }

        /// <summary>
        /// Same null-writer convention as the setup overload above, applied to tear-downs.
        /// </summary>
        protected void ProcessTearDowns(List<StateTearDown> teardowns, IDbConnection conn)
        {
            ProcessTearDowns(null, teardowns, conn);
        }

        /// <summary>
        /// Writes the temporary table definitions for every configured table, and writes nothing
        /// when the component has a PttTablePrefix. Every configured table must have resolved
        /// during Initialize, because each one is read through the map's indexer.
        /// </summary>
        public void GetGlobalTempTableScript(ISqlWriter writer)
        {
            foreach (var table in Component.Tables)
            {
                var tableDef = TableDictionary[table.Id];
                if (string.IsNullOrEmpty(Component.PttTablePrefix))
                {
                    GeneralScript.WriteTempTable(writer, Component, tableDef);
                }
            }
        }
    }
}

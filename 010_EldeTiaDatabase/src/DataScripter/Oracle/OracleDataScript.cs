/*
 * Builds an in-memory model of a template component's tables from an Oracle connection, then
 * writes a data script from that model. Initialize must run first: it loads each table (from the
 * database, or from the component's own temp-table definitions for names starting with "#"), gives
 * it an alias, links joins and resolves lookups. GenerateScript then reads the resulting
 * _tableDefinitions to emit a Declare/Begin block. The block holds variable declarations, setups,
 * inserts in template order, updates last-table-first, teardowns, and sequence adjustments
 * last-table-first. Aliases come from one shared counter, so tables and lookups draw from the same
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using Catel;
using Catel.Logging;
using EldeTia.Data.Model;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.DataScripter.Oracle.Helpers;
using EldeTia.Database.DataScripter.Oracle.Model;
using EldeTia.Database.DataScripter.Oracle.Statements;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Database.Template;
using EldeTia.Database.Utils;
using EldeTia.Foundation.Database;
using OracleConnection = Oracle.ManagedDataAccess.Client.OracleConnection;

namespace EldeTia.Database.DataScripter.Oracle
{
    public partial class OracleDataScript : IScript
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(OracleDataScript));

        private readonly IDatabaseModelService _databaseModelService;
        /// <summary>
        /// Counter behind CurrentTableAlias; starts at 0 and is only ever incremented, so every
        /// table and lookup alias in one instance is distinct.
        /// </summary>
        private int _currentTableAlias;
        /// <summary>
        /// Stays empty unless the component names a schema; it is then the fallback schema for
        /// tables without their own.
        /// </summary>
        private string _databaseSchema;

        /// <summary>
        /// Reading this property has a side effect: each read advances the counter, so the first
        /// alias comes from IntToAA(1), the second from IntToAA(2), and so on.
        /// </summary>
        private string CurrentTableAlias
        {
            get
            {
                _currentTableAlias++;
                return TableAliasUtil.IntToAA(_currentTableAlias);
            }
        }

        private readonly DataComponent _component;
        /// <summary>
        /// Keyed by template Table.Id; filled by Initialize and read by GenerateScript, which
        /// assumes every template table has an entry.
        /// </summary>
        private readonly Dictionary<int, TableDefinition> _tableDefinitions;
        /// <summary>
        /// Cache of temp-table models by name, so repeated references to the same "#" table share
        /// one DatabaseTable.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseTable> _tempDatabaseTables;

        /// <summary>
        /// The collections are created before the argument checks; a null component or service
        /// throws before any field is assigned.
        /// </summary>
        public OracleDataScript(DataComponent component, IDatabaseModelService databaseModelService)
        {
            _databaseSchema = string.Empty;
            _tableDefinitions = new Dictionary<int, TableDefinition>();
            _tempDatabaseTables = new ConcurrentDictionary<string, DatabaseTable>();

            Argument.IsNotNull(() => component);
            Argument.IsNotNull(() => databaseModelService);
            _component = component;
            _databaseModelService = databaseModelService;
        }

        /// <summary>
        /// Works in two passes: the first loads every table so that the second can resolve joins
        /// whose ReferenceId points to any table, regardless of its position in the list.
        /// </summary>
        public void Initialize(IDbConnection conn)
        {
            if (!String.IsNullOrEmpty(_component.Schema))
            {
                _databaseSchema = _component.Schema;
            }

            foreach (Table templateTable in _component.Tables)
            {
                Table table = templateTable;
                
                // Stays null when IncludeSchema is off, so the table is loaded and later scripted
                // without a schema.
                string tableSchema = null;
                if (_component.IncludeSchema)
                {
                    if (!String.IsNullOrEmpty(table.Schema))
                    {
                        tableSchema = table.Schema;
                    }
                    else
                    {
                        tableSchema = _databaseSchema;
                    }
                }

                DatabaseTable databaseTable;

                if (table.TableName.StartsWith("#") || table.TableName.StartsWith("##"))
                {
                    databaseTable = LoadTempTable(table.TableName);
                }
                else
                {
                    databaseTable = _databaseModelService.LoadDatabaseTable(conn, tableSchema, table.TableName, false);
                }

                // A table that failed to load gets no definition and consumes no alias; later
                // passes skip it or fail on it.
                if (databaseTable != null)
                {
                    string tableAlias = CurrentTableAlias;
                    TableDefinition tableDefinition = new TableDefinition(tableAlias, tableSchema, table, databaseTable);

                    // Net effect: when the table specifies DeleteEnabled, its own value wins;
                    // otherwise the component's value applies.
                    if (table.DeleteEnabledSpecified && table.DeleteEnabled != _component.DeleteEnabled)
                    {
                        tableDefinition.DeleteEnabled = table.DeleteEnabled;
                    }
                    else
                    {
                        tableDefinition.DeleteEnabled = _component.DeleteEnabled;
                    }

                    // Add throws ArgumentException if two template tables share an Id.
                    _tableDefinitions.Add(table.Id, tableDefinition);
                }
            }

            foreach (Table table in _component.Tables)
            {
                if (!_tableDefinitions.TryGetValue(table.Id, out TableDefinition tableDefinition))
                {
                    continue;
                }

                foreach (JoinTable joinTable in table.JoinTables)
                {
                    // The indexer throws KeyNotFoundException if the referenced table is absent,
                    // for example because it failed to load.
                    TableDefinition referenceTableDefinition = _tableDefinitions[joinTable.ReferenceId];
                    joinTable.Table = tableDefinition;
                    joinTable.ReferenceTable = referenceTableDefinition;

                    List<KeyValuePair<ColumnDefinition, ColumnDefinition>> joinColumns = joinTable.GetJoinColumns();
                    foreach (KeyValuePair<ColumnDefinition, ColumnDefinition> joinColumn in joinColumns)
                    {
                        // If the referenced column is transient, the matching column on this table
                        // is marked transient too; a missing local column is ignored.
                        if (joinColumn.Value.Transient)
                        {
                            var td = tableDefinition.GetColumnDefinition(joinColumn.Key.Name);
                            if (td != null) td.Transient = true;
                        }
                    }
                }

                foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
                {
                    if (columnDefinition.HasLookup)
                    {
                        foreach (Lookup lookup in columnDefinition.Lookups)
                        {
                            LookupColumn(conn, tableDefinition.Schema, lookup);
                        }
                    }

                    if (columnDefinition.IsXmlColumn)
                    {
                        foreach (XmlColumnXpath xmlColumnXpath in columnDefinition.XmlColumn.Xpaths)
                        {
                            XmlColumnXpath(conn, tableDefinition.Schema, xmlColumnXpath);
                        }
                    }
                }

                // Sorting happens after lookups and XPaths are resolved, so it runs on fully
                // populated column definitions.
                tableDefinition.ColumnDefinitions.Sort(new ColumnComparer());
            }
        }

        /// <summary>
        /// Builds a DatabaseTable from the component's TableDefinitions instead of querying the
        /// database, copying name, type, length, precision and scale for each column.
        /// </summary>
        private DatabaseTable LoadTempTable(string table)
        {
            string key = table;

            if (_tempDatabaseTables.TryGetValue(key, out var tempDatabaseTable))
            {
                return tempDatabaseTable;
            }

            TempTable tempTable = _component.TableDefinitions.FirstOrDefault(t => t.Name == table);
            // A missing definition is logged and returns null without being cached, so each later
            // reference retries the search and logs again.
            if (tempTable == null)
            {
                Log.Error("Can't find temp table definition for {0}", key);
                return null;
            }

            tempDatabaseTable = new DatabaseTable();
            tempDatabaseTable.TableName = tempTable.Name;
            foreach (var column in tempTable.Columns)
            {
                tempDatabaseTable.Columns.Add(new DatabaseColumn
                {
                    Name = column.Name,
                    DataType = column.DataType,
                    Length = column.Length,
                    Precision = column.Precision,
                    Scale = column.Scale
                });
            }

            // TryAdd keeps an entry that is already present, so the first model stored under a
            // name stays in the cache.
            _tempDatabaseTables.TryAdd(key, tempDatabaseTable);
            return tempDatabaseTable;
        }


        /// <summary>
        /// Walks the XPath tree depth-first, resolving nested XPaths before this node's own
        /// lookups.
        /// </summary>
        private void XmlColumnXpath(IDbConnection conn, string schema, XmlColumnXpath xmlColumnXpath)
        {
            foreach (XmlColumnXpath subXmlColumnXpath in xmlColumnXpath.Xpaths)
            {
                XmlColumnXpath(conn, schema, subXmlColumnXpath);
            }

            foreach (Lookup lookup in xmlColumnXpath.Lookups)
            {
                LookupColumn(conn, schema, lookup);
            }
        }

        /// <summary>
        /// Gives the lookup its own aliased TableDefinition. Schema follows the same rule as
        /// tables: the lookup's schema if set, else the owning table's, and none when IncludeSchema
        /// is off.
        /// </summary>
        private void LookupColumn(IDbConnection conn, string tableSchema, Lookup lookup)
        {
            string schema = null;
            if (_component.IncludeSchema)
            {
                if (!String.IsNullOrEmpty(lookup.Schema))
                {
                    schema = lookup.Schema;
                }
                else
                {
                    schema = tableSchema;
                }
            }

            DatabaseTable databaseTable;

            if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("##"))
            {
                databaseTable = LoadTempTable(lookup.Table);
            }
            else
            {
                databaseTable = _databaseModelService.LoadDatabaseTable(conn, schema, lookup.Table, false);
            }

            if (databaseTable != null)
            {
                string tableAlias = CurrentTableAlias;
                lookup.LookupTableDefinition = new TableDefinition(tableAlias, schema, databaseTable);

                // A length below 1 (0 or negative) counts as unset and is filled from the lookup
                // column's definition; if the column is not found, the value stays as it was.
                if (lookup.Length < 1)
                {
                    ColumnDefinition columnDefinition = lookup.LookupTableDefinition.GetColumnDefinition(lookup.Column);
                    if (columnDefinition != null) lookup.Length = columnDefinition.Length;
                }

                // Criteria lengths use the same rule, each looked up by its own column name.
                foreach (Criteria criteria in lookup.Criterias)
                {
                    if (criteria.Length < 1)
                    {
                        ColumnDefinition columnDefinition = lookup.LookupTableDefinition.GetColumnDefinition(criteria.Column);
                        if (columnDefinition != null) criteria.Length = columnDefinition.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Produces a normal (non-rollback) script.
        /// </summary>
        public void GenerateScript(ISqlWriter writer, Data.Model.Component component, IDbConnection conn, bool deleteMode, bool excludeData)
        {
            GenerateScript(writer, component, conn, deleteMode, excludeData, false);
        }

        public void GenerateScript(ISqlWriter writer, Data.Model.Component component, IDbConnection conn, bool deleteMode, bool excludeData, bool isRollbackScript)
        {
            // The is-check also fails for a null connection, which is reported as "null".
            if (!(conn is OracleConnection))
            {
                throw Log.ErrorAndCreateException<ApplicationException>("Was expecting a SqlConnection connection type but instead received {0}",
                    conn == null ? "null" : conn.GetType().FullName);
            }

            var scriptMetadata = new ScriptMetadata
            {
                Category = component.Category,
                Name     = component.Name,
                Variables = component.Variables,
                Template = _component.FileName
            };

            var connectionBuilder = new global::Oracle.ManagedDataAccess.Client.OracleConnectionStringBuilder(conn.ConnectionString);

            // An empty string stands in when the connection string has no data source.
            string source = connectionBuilder.DataSource ?? "";
            GeneralScript.BeginScript(writer, _component.Options, source, scriptMetadata, isRollbackScript);

            // Declarations for every table go into one Declare section, indented, before the Begin
            // body.
            writer.WriteLine("Declare");
            writer.Indentation(true);
            foreach (Table templateTable in _component.Tables)
            {
                // Throws KeyNotFoundException if Initialize has not run, or if this table failed
                // to load there.
                TableDefinition tableDefinition = _tableDefinitions[templateTable.Id];
                GeneralScript.WriteVariableDeclarations(writer, tableDefinition);
            }
            writer.Indentation(false);
            writer.WriteLine("Begin");
            writer.Indentation(true);

            GeneralScript.WriteStartedScriptMessage(writer, component.Category, component.Name);
            writer.WriteLine();

            GeneralScript.ProcessSetups(writer, _component.SetUps, conn);

            Stack<Table> stackForward = new Stack<Table>();
            Stack<Table> stackReverse = new Stack<Table>();

            // Inserts are written in template order while both stacks are filled, so each stack
            // pops the last template table first.
            foreach (Table templateTable in _component.Tables)
            {
                stackForward.Push(templateTable);
                stackReverse.Push(templateTable);

                WriteInsertTableData(templateTable.Id, writer, conn, component, deleteMode, excludeData);
            }

            // Updates run last-table-first; with tables A, B, C the order is C, B, A.
            while (stackForward.Count > 0)
            {
                Table templateTable = stackForward.Pop();
                WriteUpdateTableData(templateTable.Id, writer, deleteMode);
                writer.WriteLine();
            }


            // Teardowns are written after all updates and before the sequence adjustments.
            GeneralScript.ProcessTearDowns(writer, _component.TearDowns, conn);


            // Sequence adjustments also run last-table-first and are the final steps before the
            // script is closed.
            while (stackReverse.Count > 0)
            {
                Table templateTable = stackReverse.Pop();
                WriteDbSequenceAdjustment(templateTable.Id, writer);
                writer.WriteLine();
            }

            GeneralScript.EndScript(writer);

        }
    }
}

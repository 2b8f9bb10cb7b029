/*
 * Turns a data component template into a SQL Server data script over an open SqlConnection.
 * GenerateScript checks the connection, then calls Initialize, which builds a TableDefinition for
 * each template table from either live metadata or a declared temp-table layout. Initialize then
 * wires join references, lookups and XML xpath lookups into those definitions. The state is shared
 * across calls: definitions are rebuilt only when the server or database changes, and temp-table
 * layouts stay cached for the instance's lifetime. Script output then runs in a fixed order:
 * header, setups, each table, teardowns, end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using Catel;
using Catel.Logging;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Database.Template;
using EldeTia.Database.Utils;
using EldeTia.Foundation.Database;
using Command = EldeTia.Database.Template.Command;
using ColumnComparer = EldeTia.Database.DataScripter.Builder.ColumnComparer;
using ColumnDefinition = EldeTia.Database.DataScripter.Builder.ColumnDefinition;
using Table = EldeTia.Database.Template.Table;
using TableDefinition = EldeTia.Database.DataScripter.Builder.TableDefinition;
using EldeTia.Database.DataScripter.Microsoft.Helpers;
using DataComponent = EldeTia.Database.Template.DataComponent;
using Option = EldeTia.Database.Template.Option;

namespace EldeTia.Database.DataScripter.Microsoft
{
    public partial class MicrosoftDataScript : IScript
    {
        private readonly IDatabaseModelService _databaseModelService;
        /// <summary>
        /// Counter behind NextTableAlias; Initialize resets it to zero only when it rebuilds the
        /// definitions.
        /// </summary>
        private int _tableIndex = 0;
        /// <summary>
        /// Fallback schema for tables and lookups; starts as "dbo" and is replaced by the
        /// component's Schema when that is set.
        /// </summary>
        private string _schemaName;
        /// <summary>
        /// Server and database of the last SqlConnection seen, compared by Initialize to skip
        /// rebuilding definitions.
        /// </summary>
        private string _serverName = string.Empty;
        private string _databaseName = string.Empty;
        private static readonly ILog Log = LogManager.GetLogger(typeof(MicrosoftDataScript));

        /// <summary>
        /// Returns the name column of sys.objects rows matching the filter, with the N'tempdb..#'
        /// prefix replaced by N'##'; ExecuteScalar takes only the first row, or null when there are
        /// none.
        /// </summary>
        private static readonly string GetGlobalTempTable =
            @"SELECT REPLACE(R.name,N'tempdb..#',N'##') AS [name]
FROM sys.objects R  WITH(NOLOCK)
WHERE R.schema_id = 3
AND R.name LIKE N'#gl%'";

        private readonly DataComponent _componentSchema;
        /// <summary>
        /// Keyed by template table Id; a later table with the same Id replaces the earlier
        /// definition.
        /// </summary>
        private readonly Dictionary<int, TableDefinition> _tableDefinitions;
        /// <summary>
        /// Keyed by temp table name and never cleared in Initialize, so layouts persist across
        /// connections for this instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseTable> _tempTableCache; 
        private string NextTableAlias
        {
            // Each read advances the counter first, so the first alias after a reset comes from
            // index 1. Table definitions and lookups both draw from it, which keeps aliases
            // distinct within one Initialize run.
            get
            {
                _tableIndex++;
                return TableAliasUtil.IntToAA(_tableIndex);
            }
        }

        public MicrosoftDataScript(DataComponent component,
            IDatabaseModelService databaseModelService)
        {
            _schemaName = "dbo";
            _tableDefinitions = new Dictionary<int, TableDefinition>();
            _tempTableCache = new ConcurrentDictionary<string, DatabaseTable>();
            Argument.IsNotNull(() => component);
            Argument.IsNotNull(() => databaseModelService);

            _componentSchema = component;
            _databaseModelService = databaseModelService;
        }

        public void Initialize(IDbConnection conn)
        {
            // Only a SqlConnection can skip the rebuild; any other connection type falls through
            // and always resets the definitions.
            if (conn is SqlConnection sqlConnection)
            {
                if (sqlConnection.DataSource == _serverName
                    && sqlConnection.Database == _databaseName)
                {
                    Log.Debug("Using the same database connection as last run. Server=" + _serverName + ", Database=" + _databaseName);
                    return;
                }
                else
                {
                    _databaseName = sqlConnection.Database;
                    _serverName = sqlConnection.DataSource;
                    Log.Debug("Resetting table def. Server=" + _serverName + ", Database=" + _databaseName);
                }
            }

            // Resetting the alias counter together with the definitions makes the aliases restart
            // for each rebuild.
            _tableIndex = 0;
            _tableDefinitions.Clear();

            if (!string.IsNullOrEmpty(_componentSchema.Schema))
            {
                _schemaName = _componentSchema.Schema;
            }

            //Add TableDefinitions
            foreach (var table in _componentSchema.Tables)
            {
                // Stays null when IncludeSchema is off; a table's own Schema takes precedence over
                // the component-level fallback.
                string schemaName = null;
                if (_componentSchema.IncludeSchema)
                {
                    if (!string.IsNullOrEmpty(table.Schema))
                    {
                        schemaName = table.Schema;
                    }
                    else
                    {
                        schemaName = _schemaName;
                    }
                }

                DatabaseTable databaseTable;
                // Names starting with "##" or "#t" are taken from the template's declared table
                // layouts instead of from database metadata. If no layout is found, GetTempTable
                // returns null and the table is skipped.
                if (table.TableName.StartsWith("##") || table.TableName.StartsWith("#t"))
                {
                    databaseTable = GetTempTable(table.TableName);
                }
                else
                {
                    databaseTable = _databaseModelService.LoadDatabaseTable(conn, schemaName, table.TableName, false);
                }

                if (databaseTable != null)
                {
                    string tableAlias = NextTableAlias;

                    var tableDefinition = new TableDefinition(tableAlias, schemaName, table, databaseTable);

                    // A specified per-table flag wins, for example component true and table
                    // specified false gives false; otherwise the component flag applies.
                    if (table.DeleteEnabledSpecified && table.DeleteEnabled != _componentSchema.DeleteEnabled)
                    {
                        tableDefinition.DeleteEnabled = table.DeleteEnabled;
                    }
                    else
                    {
                        tableDefinition.DeleteEnabled = _componentSchema.DeleteEnabled;
                    }

                    // Remove before Add avoids the exception Dictionary.Add throws on a duplicate
                    // Id; the earlier definition's alias stays consumed.
                    if (_tableDefinitions.ContainsKey(table.Id))
                    {
                        var removed = _tableDefinitions.Remove(table.Id);
                    }

                    _tableDefinitions.Add(table.Id, tableDefinition);
                }
            }

            //Add References to TableDefinitions
            foreach (var table in _componentSchema.Tables)
            {
                if (!_tableDefinitions.ContainsKey(table.Id))
                {
                    continue;
                }

                var tableDefinition = _tableDefinitions[table.Id];

                foreach (var joinTable in table.JoinTables)
                {
                    // Each join's ReferenceId must have a loaded definition; otherwise the indexer
                    // throws KeyNotFoundException.
                    var referenceDefinition = _tableDefinitions[joinTable.ReferenceId];
                    joinTable.Table = tableDefinition;
                    joinTable.ReferenceTable = referenceDefinition;

                    var joinColumns = joinTable.GetJoinColumns();

                    foreach (var columnPair in joinColumns)
                    {
                        // A column joined to a transient counterpart is itself marked transient in
                        // this table's definition.
                        if (columnPair.Value.Transient)
                        {
                            var columnDefinition = tableDefinition.GetColumnDefinition(columnPair.Key.Name);
                            if (columnDefinition != null) columnDefinition.Transient = true;
                        }
                    }
                }

                //Lookups
                foreach (var column in tableDefinition.ColumnDefinitions)
                {
                    if (column.HasLookup)
                    {
                        foreach (var lookup in column.Lookups)
                        {
                            InitializeLookup(conn, tableDefinition.Schema, lookup);
                        }
                    }

                    if (column.IsXmlColumn)
                    {
                        foreach (var xmlColumnXpath in column.XmlColumn.Xpaths)
                        {
                            InitializeXpathLookup(conn, tableDefinition.Schema, xmlColumnXpath);
                        }
                    }
                }

                // Sorting happens after lookups are initialized, so GetColumnDefinition lookups
                // above work on the unsorted list.
                tableDefinition.ColumnDefinitions.Sort(new ColumnComparer());
            }
        }

        private DatabaseTable GetTempTable(string tableName)
        {
            // A cache hit returns the same DatabaseTable instance that earlier callers received.
            if (_tempTableCache.TryGetValue(tableName, out var databaseTable))
            {
                return databaseTable;
            }

            // Matches the declared layout by exact name; a missing declaration is logged and
            // yields null.
            var table = _componentSchema.TableDefinitions.FirstOrDefault(td => td.Name == tableName);
            if (table == null)
            {
                Log.Error("Temp table reference not found {0}", tableName);
                return null;
            }

            databaseTable = new DatabaseTable
            {
                TableName = table.Name
            };
            foreach (var column in table.Columns)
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

            // If another entry already exists under this name, TryAdd returns false and the newly
            // built table is returned uncached.
            var result = _tempTableCache.TryAdd(tableName, databaseTable);
            return databaseTable;
        }

        private void InitializeXpathLookup(IDbConnection conn, string schema, XmlColumnXpath columnXPath)
        {
            // Recurses through nested xpaths depth first, initializing the child xpaths before
            // this xpath's own lookups.
            foreach (XmlColumnXpath columnXpath in columnXPath.Xpaths)
            {
                InitializeXpathLookup(conn, schema, columnXpath);
            }

            foreach (var lookup in columnXPath.Lookups)
            {
                InitializeLookup(conn, schema, lookup);
            }
        }

        private void InitializeLookup(IDbConnection conn, string schema, Lookup lookup)
        {
            // Same schema rule as for tables: the lookup's own Schema, otherwise the owning
            // table's schema; null when IncludeSchema is off.
            string schemaName = null;
            if (_componentSchema.IncludeSchema)
            {
                if (!string.IsNullOrEmpty(lookup.Schema))
                {
                    schemaName = lookup.Schema;
                }
                else
                {
                    schemaName = schema;
                }
            }

            DatabaseTable databaseTable;
            if (lookup.Table.StartsWith("##") || lookup.Table.StartsWith("#t"))
            {
                databaseTable = GetTempTable(lookup.Table);
                // Only "#t" names fall back to the real table with the leading '#' dropped, e.g.
                // "#tCodes" loads "tCodes". Undeclared "##" names stay null.
                if (databaseTable == null && lookup.Table.StartsWith("#t"))
                {
                    databaseTable = _databaseModelService.LoadDatabaseTable(conn, schemaName, lookup.Table.Substring(1), false);
                }
            }
            else
            {
                databaseTable = _databaseModelService.LoadDatabaseTable(conn, schemaName, lookup.Table, false);
            }

            // When the lookup table cannot be loaded, no definition is attached and the lookup's
            // lengths remain unchanged.
            if (databaseTable != null)
            {
                var alias = NextTableAlias;
                lookup.LookupTableDefinition = new TableDefinition(alias, schemaName, databaseTable);


                // A length below 1 is treated as unset and copied from the lookup table's column,
                // if that column exists.
                if (lookup.Length < 1)
                {
                    var columnDef = lookup.LookupTableDefinition.GetColumnDefinition(lookup.Column);
                    if (columnDef != null) lookup.Length = columnDef.Length;
                }

                foreach (var criteria in lookup.Criterias)
                {
                    // Criteria use the same rule, filling an unset length from the matching column
                    // of the lookup table.
                    if (criteria.Length < 1)
                    {
                        var columnDef = lookup.LookupTableDefinition.GetColumnDefinition(criteria.Column);
                        if (columnDef != null) criteria.Length = columnDef.Length;
                    }
                }
            }
        }

        public void GenerateScript(ISqlWriter writer, EldeTia.Data.Model.Component component, IDbConnection conn, bool deleteMode, bool deleteAll)
        {
            // Produces a forward script by passing isRollbackScript as false.
            GenerateScript(writer, component, conn, deleteMode, deleteAll, false);
        }

        // ReSharper disable once CognitiveComplexity
        public void GenerateScript(ISqlWriter writer, EldeTia.Data.Model.Component component, IDbConnection conn, bool deleteMode, bool deleteAll, bool isRollbackScript)
        {
            // The as-string check also rejects null, reporting "null" as the type name in the
            // exception.
            if (!(conn is SqlConnection))
            {
                throw Log.ErrorAndCreateException<ApplicationException>("Cannot script Microsoft Data component with {0} connection.", conn?.GetType().FullName ?? "null");
            }

            if (conn.State != ConnectionState.Open)
            {
                throw Log.ErrorAndCreateException<ApplicationException>("Connection is not open. {0}", conn.GetType().FullName);
            }

            //Load Table Definitions
            Initialize(conn);

            var scriptMetadata = new ScriptMetadata
            {
                Category = component.Category,
                Name = component.Name,
                Variables = component.Variables,
                Template = _componentSchema.FileName
            };

            var scb = new SqlConnectionStringBuilder(conn.ConnectionString);

            // The hash algorithm is set before anything is written, and EndScript later receives
            // the same IncludeHash flag.
            if (_componentSchema.IncludeHash)
            {
                writer.SetHashAlgorithm(new SHA256Managed(), "EldeTia Script Hash");
            }

            string databaseFromOracle = null;
            var option = _componentSchema.Options?.FirstOrDefault(o => o.Name == Option.UseOracleDBName);
            // The option must parse as a boolean true; a missing, unparsable or false value leaves
            // databaseFromOracle null.
            if (option != null && bool.TryParse(option.Value, out bool useOracleDBName) && useOracleDBName)
            {
                try
                {
                    var cmd = new SqlCommand(GetGlobalTempTable, (SqlConnection) conn);
                    databaseFromOracle = cmd.ExecuteScalar() as string;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Could not get database name from Oracle. Query:" + GetGlobalTempTable);
                }
            }

            GeneralScript.BeginScript(
                writer, 
                _componentSchema.Options, 
                scb, 
                scriptMetadata,
                databaseFromOracle,
                isRollbackScript);

            // Every ".xml" occurrence in the file name is removed, e.g. "Orders.xml" becomes
            // "Orders".
            GeneralScript.WriteStartedScriptMessage(writer, component.Category, component.FileName.Replace(".xml", ""));
            writer.WriteLine();
            GeneralScript.ProcessSetups(writer, _componentSchema.SetUps, scriptMetadata.Variables, conn);

            // Tables are written in template order, keyed by Id into the definitions built during
            // Initialize.
            foreach (var table in _componentSchema.Tables)
            {
                WriteTable(table.Id, writer, conn, component, deleteMode, deleteAll);
            }

            // Teardowns come after every table is written, mirroring the setups that run before
            // them.
            GeneralScript.ProcessTearDowns(writer, _componentSchema.TearDowns, scriptMetadata.Variables, conn);
            GeneralScript.EndScript(writer, _componentSchema.IncludeHash);
        }
    }
}

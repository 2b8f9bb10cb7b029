/*
 * Turns a DataTemplate into SQL data scripts, captured row data and per-component checksums.
 * Initialization runs once per instance under a semaphore. It resolves each template table against
 * the database model or a temp-table declaration, gives each a sequential alias, wires join tables
 * to the definitions they reference, and prepares lookups and XPath columns. GenerateScript,
 * CaptureData and CaptureChecksums each enter the template's database scope and then call
 * InitializeCore without entering it again. They then read rows through the injected
 * IRowDataSource or through a source built on the live SqlConnection. The table dictionary and the
 * alias counter are filled during initialization and read by every later call.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using EldeTia.Common;
using EldeTia.Common.Utils;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Database.Utils;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using EldeTia.SqlServer.Scripting.Helpers;

namespace EldeTia.SqlServer.Scripting
{
    public partial class MicrosoftDataScript : IScript
    {
        private const string ChangesetAfterAlias = "DS_AFTER";
        private const string ChangesetBeforeAlias = "DS_BEFORE";
        private const int ChangesetConflictsListed = 50;

        private readonly IDatabaseModelService _databaseModelService;

        public  IRowDataSource? RowDataSource { get; set; }

        /// <summary>
        /// Replaced by the template's Schema when that is set, and used for tables without their
        /// own schema only when IncludeSchema is on.
        /// </summary>
        private string _defaultSchema = "dbo";
        private string _dataSource = String.Empty;
        private string _database = String.Empty;
        private bool _isInitialized;
        /// <summary>
        /// Reset to 0 at each initialization and incremented before use, so the first alias handed
        /// out comes from 1.
        /// </summary>
        private int _aliasIndex;

        /// <summary>
        /// Reading this property has a side effect: every read advances the counter, so two reads
        /// yield two different aliases. Tables get aliases first, in template order, and resolved
        /// lookups follow during the second pass.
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
        /// With a count of 1, only one InitializeCore runs at a time; a second caller waits and
        /// then returns early once _isInitialized is set.
        /// </summary>
        private readonly SemaphoreSlim _initializeSemaphore = new(1, 1);
        /// <summary>
        /// Keyed by logical table id and holding only tables whose DatabaseTable was resolved;
        /// every later pass skips ids that are missing here.
        /// </summary>
        private readonly Dictionary<Int32, TableDefinition> _tableDictionary = new();
        /// <summary>
        /// Holds the reason for each table id whose database object could not be loaded, filled in
        /// the first initialization pass.
        /// </summary>
        private readonly Dictionary<Int32, string> _unreadableTables = new();
        /// <summary>
        /// The cache uses the default ordinal, case-sensitive key comparison, while the declaration
        /// search below ignores case. So "#T" and "#t" are cached separately but built from the
        /// same declaration.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseTable> _tempTatabaseTableDictionary = new();
        private readonly DataTemplate _component;

        public MicrosoftDataScript(DataTemplate component, IDatabaseModelService databaseModelService)
        {
            ArgumentNullException.ThrowIfNull(component);
            ArgumentNullException.ThrowIfNull(databaseModelService);

            _component = component;
            _databaseModelService = databaseModelService;
        }
        
        /// <summary>
        /// Public entry point that enters the template's database scope for the duration of
        /// initialization.
        /// </summary>
        public void Initialize(
            IDbConnection conn)
        {
            InitializeCore(conn, applyDatabaseScope: true);
        }

        // Callers that have already entered the template's database scope
        // pass applyDatabaseScope false so it is not entered twice.
        private void InitializeCore(IDbConnection conn, bool applyDatabaseScope)
        {
            // Template problems are checked on every call, before the semaphore and before the
            // initialized check, and only the first problem reported is thrown.
            string? problem = LookupCondition.ProblemsIn(_component).FirstOrDefault();
            if (problem is not null)
            {
                throw new InvalidOperationException(problem);
            }

            _initializeSemaphore.Wait();
            DatabaseContextScope? contextScope = null;

            try
            {
                // Once initialized, later calls reuse the definitions built on the first
                // connection, even if they pass a different connection or database.
                if (_isInitialized)
                {
                    Log.LogDebug("MicrosoftDataScript already initialized for {DataSource} : {Database}", _dataSource, _database);

                    return;
                }

                // The scope entered here is disposed in the finally block, after initialization
                // ends or throws.
                if (applyDatabaseScope)
                {
                    contextScope = DatabaseContextScope.Enter(conn, _component.Database);
                }

                // Only a SqlConnection supplies the names used in log messages; for other
                // connection types they stay empty.
                if (conn is SqlConnection sqlConnection)
                {
                    _database = sqlConnection.Database;
                    _dataSource = sqlConnection.DataSource;
                    
                    Log.LogDebug("MicrosoftDataScript initializing {DataSource} : {Database}", _dataSource, _database);
                }

                _aliasIndex = 0;
            
                if (!String.IsNullOrEmpty(_component.Schema))
                {
                    _defaultSchema = _component.Schema;
                }
                                
                // First pass: every table is resolved before any join is wired, so joins can refer
                // to tables declared later in the template. The schema stays null when
                // IncludeSchema is off.
                foreach (Table table in _component.Tables)
                {
                    string? schema = null;
                    if (_component.IncludeSchema)
                    {
                        if (!String.IsNullOrEmpty(table.Schema))
                        {
                            schema = table.Schema;
                        }
                        else
                        {
                            schema = _defaultSchema;
                        }
                    }

                    DatabaseTable? dbTable;
                    if (table.TableName.StartsWith("#") || table.TableName.StartsWith("@"))
                    {
                        // Temp table or table variable -- not in INFORMATION_SCHEMA; columns come from the template
                        dbTable = LoadTempDatabaseTable(table.TableName);
                    }
                    else
                    {
                        dbTable = _databaseModelService.LoadDatabaseTable(conn, schema, table.TableName);
                        if (dbTable is null)
                        {
                            // An unloadable table gets no definition; its reason is kept and
                            // logged, and both the join pass and the data reads skip it.
                            _unreadableTables[table.Id] = WhyUnreadable(conn, schema, table.TableName);
                            Log.LogWarning("{Reason}", _unreadableTables[table.Id]);
                        }
                    }
                    
                    if (dbTable is not null)
                    {
                        // Aliases follow template order among resolved tables. With three tables
                        // where the second fails to load, the first and third take counter values
                        // 1 and 2.
                        TableDefinition tableDefinition = new( NextAlias, schema, table, dbTable);
                        // The per-table flag wins only when it is specified. A specified value
                        // equal to the component's gives the same result through the else branch.
                        if (table.DeleteEnabledSpecified && table.DeleteEnabled != _component.DeleteEnabled)
                        {
                            tableDefinition.DeleteEnabled = table.DeleteEnabled;
                        }
                        else
                        {
                            tableDefinition.DeleteEnabled = _component.DeleteEnabled;
                        }

                        // For a duplicate table id, the later table's definition replaces the
                        // earlier one.
                        if (_tableDictionary.ContainsKey(table.Id))
                        {
                            _tableDictionary.Remove(table.Id);
                        }
                        _tableDictionary.Add(table.Id, tableDefinition);
                    }
                }

                // Second pass: every resolved definition now exists, so join references and
                // lookups can be wired regardless of declaration order.
                foreach (Table table in _component.Tables)
                {
                    if (_tableDictionary.ContainsKey(table.Id))
                    {
                        TableDefinition tableDefinition = _tableDictionary[table.Id];

                        foreach (JoinTable jt in table.JoinTables)
                        {
                            // A join whose reference was not resolved is skipped and keeps its
                            // Table and ReferenceTable unset.
                            if (!_tableDictionary.TryGetValue(jt.ReferenceId, out TableDefinition? referenceDefinition))
                            {
                                Log.LogWarning("Join reference Id {ReferenceId} not found for table {TableName}, skipping", jt.ReferenceId, table.TableName);
                                continue;
                            }

                            jt.Table = tableDefinition;
                            jt.ReferenceTable = referenceDefinition;
                        
                            foreach (var columns in jt.GetJoinColumns())
                            {
                                // A transient join column marks the same-named column of this
                                // table transient; a name not found on the table is ignored.
                                if (columns.Value.Transient)
                                {
                                    ColumnDefinition? columnDefinition = tableDefinition.GetColumnDefinition(columns.Key.Name);
                                    if (columnDefinition is not null)
                                    {
                                        columnDefinition.Transient = true;
                                    }
                                }
                            }
                        }

                        foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
                        {
                            if (columnDefinition.HasLookup)
                            {
                                foreach (var lookup in columnDefinition.Lookups)
                                {
                                    // A failing lookup throws here, leaving _isInitialized false.
                                    // The finally block still releases the semaphore, and the next
                                    // call reruns both passes, replacing the entries added so far.
                                    string? lookupProblem = LookupCondition.ProblemWith(tableDefinition, lookup);
                                    if (lookupProblem is not null)
                                    {
                                        throw new InvalidOperationException(lookupProblem);
                                    }

                                    InitializeLookup(conn, tableDefinition.Schema, lookup);
                                }
                            }

                            if (columnDefinition.IsXmlColumn)
                            {
                                foreach (XmlColumnXpath xmlColumn in columnDefinition.XmlColumn.Xpaths)
                                {
                                    InitializeXpathColumn(conn, tableDefinition.Schema, xmlColumn);
                                }
                            }
                        }

                        // Sorting happens only after lookups and XPath columns have been prepared
                        // for each column.
                        tableDefinition.ColumnDefinitions.Sort(new ColumnComparer());
                    }
                }

                // Set only when both passes complete without an exception.
                _isInitialized = true;
            }
            finally
            {
                contextScope?.Dispose();
                _initializeSemaphore.Release();
            }
        }

        /// <summary>
        /// Builds a DatabaseTable from a TempTable declaration, whose name is matched ignoring
        /// case, and caches it by name. Null column names and data types become empty strings;
        /// length, precision and scale are copied as they are.
        /// </summary>
        private DatabaseTable? LoadTempDatabaseTable(string name)
        {
            if (_tempTatabaseTableDictionary.TryGetValue(name, out DatabaseTable? dbTable))
            {
                return dbTable;
            }

            TempTable? tempTable = _component.TableDefinitions
                .FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            if (tempTable is null)
            {
                Log.LogDebug("No <TempTable> declaration found for '{Name}'", name);

                return null;
            }

            dbTable = new DatabaseTable
            {
                TableName = tempTable.Name
            };

            foreach (Column column in tempTable.Columns)
            {
                dbTable.Columns.Add(new DatabaseColumn
                {
                    Name = column.Name ?? String.Empty,
                    DataType = column.DataType ?? String.Empty,
                    Length = column.Length,
                    Precision = column.Precision,
                    Scale = column.Scale
                });
            }

            // If another thread added the same name first, TryAdd leaves that entry in place, and
            // this call still returns its own newly built object.
            _tempTatabaseTableDictionary.TryAdd(name, dbTable);

            return dbTable;
        }
        
        /// <summary>
        /// Recurses depth-first into nested XPaths before handling this XPath's own lookups, so
        /// nested lookups take aliases first.
        /// </summary>
        private void InitializeXpathColumn(IDbConnection conn, string schema, XmlColumnXpath xpathColumn)
        {
            foreach (XmlColumnXpath xmlColumn in xpathColumn.Xpaths)
            {
                InitializeXpathColumn(conn, schema, xmlColumn);
            }

            foreach (Lookup lookup in xpathColumn.Lookups)
            {
                InitializeLookup(conn, schema, lookup);
            }
        }

        private void InitializeLookup(IDbConnection conn, string tableSchema, Lookup lookup)
        {
            string? schema = null;
            if (_component.IncludeSchema)
            {
                // The lookup's own schema wins over the owning table's; with IncludeSchema off
                // both are ignored and the schema stays null.
                schema = !String.IsNullOrEmpty(lookup.Schema) ? lookup.Schema : tableSchema;
            }

            DatabaseTable? dbTable;
            if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("@"))
            {
                // A <TempTable> declaration wins; otherwise a @-prefixed name falls
                // back to the database object of the same name without the prefix.
                dbTable = LoadTempDatabaseTable(lookup.Table);
                if (dbTable is null && lookup.Table.StartsWith("@"))
                {
                    // The range drops only the first character, so "@Codes" with no declaration is
                    // loaded as "Codes" under the chosen schema.
                    dbTable = _databaseModelService.LoadDatabaseTable(conn, schema, lookup.Table[1..]);
                }
            }
            else
            {
                dbTable = _databaseModelService.LoadDatabaseTable(conn, schema, lookup.Table);
            }

            // An unresolved lookup keeps LookupTableDefinition unset and consumes no alias.
            if (dbTable is null)
            {
                Log.LogWarning(
                    "Lookup table '{Table}' on column '{Column}' could not be resolved (no <TempTable> declaration and no matching database object); its join cannot be built and script generation for this component will fail",
                    lookup.Table, lookup.Column);
            }

            if (dbTable is not null)
            {
                string alias = NextAlias;
                lookup.LookupTableDefinition = new TableDefinition(alias, schema, dbTable);

                // An unset length (below 1) is taken from the lookup table's column.
                if (lookup.Length < 1)
                {
                    ColumnDefinition? valueColumn = lookup.LookupTableDefinition.GetColumnDefinition(lookup.Column);
                    if (valueColumn is not null)
                    {
                        lookup.Length = valueColumn.Length;
                    }
                }

                // Criteria lengths are filled the same way; a criteria column not found on the
                // lookup table leaves its length unchanged.
                foreach (Criteria criteria in lookup.Criterias)
                {
                    if (criteria.Length < 1)
                    {
                        ColumnDefinition? criteriaColumn = lookup.LookupTableDefinition.GetColumnDefinition(criteria.Column);
                        if (criteriaColumn is not null)
                        {
                            criteria.Length = criteriaColumn.Length;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload for a forward script; isRollbackScript is false.
        /// </summary>
        public void GenerateScript(
            ISqlWriter writer,
            ISqlComponent component,
            IDbConnection conn,
            bool deleteMode,
            bool deleteAll,
            System.Threading.CancellationToken cancellationToken)
        {
            GenerateScript(writer, component, conn, deleteMode, deleteAll, isRollbackScript: false, cancellationToken);
        }

        public void GenerateScript(
            ISqlWriter writer,
            ISqlComponent component,
            IDbConnection conn,
            bool deleteMode,
            bool deleteAll,
            bool isRollbackScript,
            System.Threading.CancellationToken cancellationToken)
        {
            // Version 1 templates merge deletes into per-table processing; every other version
            // gets the separate reverse-order delete pass further down. deleteAll turns off data
            // output.
            MicrosoftDataScriptOptions options = new()
            {
                MergeDelete = _component.Version == 1,
                ExcludeData = deleteAll,
                DeleteMode = deleteMode,
                IsRollbackScript = isRollbackScript
            };

            // Without an injected source a SqlConnection is required, because the live row source
            // is built from it.
            if (RowDataSource is null && conn is not SqlConnection)
            {
                string message = $"Unsupported connection type {conn?.GetType().FullName ?? "null"}";
                Log.LogError(message);

                throw new ApplicationException(message);
            }

            // The connection must be open even when rows come from an injected source.
            if (conn.State != ConnectionState.Open)
            {
                string message = $"Database connection is not open {conn.GetType().FullName}";
                Log.LogError(message);

                throw new ApplicationException(message);
            }

            // Without an injected source the rows are read from the live connection.
            IRowDataSource rowDataSource = RowDataSource ?? new LiveConnectionRowDataSource((SqlConnection)conn);

            string? resolvedDatabase = DatabaseNameResolver.SubstituteVariables(_component.Database, component.Variables);
            DatabaseContextScope? contextScope = DatabaseContextScope.Enter(conn, resolvedDatabase);
            try
            {
                // A non-blank resolved name marks the script as database-scoped, which sets the
                // target database expression in the metadata and drops includedatabasecontext.
                bool databaseScoped = !String.IsNullOrWhiteSpace(resolvedDatabase);

                // The scope was already entered above with the resolved name, so initialization
                // must not enter it again.
                InitializeCore(conn, applyDatabaseScope: false);

                ChangesetStaging? changeset = rowDataSource.Changeset;
                if (changeset is not null)
                {
                    // Changeset support is checked with a flag that is true when either a delete
                    // run or deleteAll is requested.
                    RequireChangesetSupport(changeset, deleteMode || deleteAll);
                    options.Changeset = changeset;
                }

                ScriptMetadata scriptMetaData = new()
                {
                    Category = component.Category,
                    Name = component.Name,
                    Variables = component.Variables,
                    Template = _component.FileName ?? String.Empty,
                    TargetDatabaseExpression = databaseScoped ? resolvedDatabase : null,
                    WorkItem = options.Changeset?.WorkItem
                };

                // The parsed connection string goes to BeginScript for the script header.
                SqlConnectionStringBuilder sqlConnectionStringBuilder = new(conn.ConnectionString);

                // The placeholder token passed with SHA-256 is where the writer's hash is meant to
                // appear.
                if (_component.IncludeHash)
                {
                    writer.SetHashAlgorithm(SHA256.Create(), "${ELDETIA_HASHCODE}");
                }

                // With a Database override the includedatabasecontext option is dropped;
                // otherwise the current database name is read for the script header.
                List<Option> options2 = _component.Options;
                string? databaseBeforeScope = null;

                // The option name is matched ignoring case, and only a value that Boolean.TryParse
                // reads as true enables it; any other value is ignored.
                Option? includeDatabaseContext = _component.Options.FirstOrDefault(o => o.Name.Equals("includedatabasecontext", StringComparison.OrdinalIgnoreCase));
                if (includeDatabaseContext is not null && Boolean.TryParse(includeDatabaseContext.Value, out bool includeContext) && includeContext)
                {
                    if (databaseScoped)
                    {
                        Log.LogWarning("Template '{Template}' sets includedatabasecontext, which is ignored because the template declares a Database override", _component.FileName);
                        options2 = _component.Options.Where(o => !o.Name.Equals("includedatabasecontext", StringComparison.OrdinalIgnoreCase)).ToList();
                    }
                    else
                    {
                        try
                        {
                            // If the query fails, the warning is logged and the header is written
                            // with a null database name.
                            databaseBeforeScope = rowDataSource.ExecuteScalarString(DatabaseNameSql);
                        }
                        catch (Exception e)
                        {
                            Log.LogWarning(e, "Failed to execute: {DatabaseNameSql}", DatabaseNameSql);
                        }
                    }
                }

                // BeginScript receives the possibly filtered option list, so a scoped script never
                // carries includedatabasecontext.
                MicrosoftGeneralScript.BeginScript(writer, options2, sqlConnectionStringBuilder, scriptMetaData, databaseBeforeScope, options, rowDataSource.LicensedTo);
                // Apostrophes are stripped from the file name before it goes into the message,
                // e.g. "a'b.xml" becomes "ab.xml".
                MicrosoftGeneralScript.WriteStartedScriptMessage(writer, component.Category, component.FileName.Replace("'", ""));

                // The changeset banner is written only when a changeset was accepted above.
                if (options.Changeset is { } activeChangeset)
                {
                    WriteChangesetBanner(writer, component, activeChangeset);
                }
                writer.WriteLine();

                // Setups are written after the header and banner and before any table data.
                MicrosoftGeneralScript.ProcessSetups(writer, _component.SetUps, scriptMetaData.Variables, rowDataSource);

                // Alternative-key checks are written only for full data scripts.
                Dictionary<int, DataTable> alternativeKeySchemas = new();
                // alternativeKeySchemas is filled by the checks and handed to ProcessTable; for
                // changeset and deleteAll runs it stays empty.
                if (options.Changeset is null && !options.ExcludeData)
                {
                    foreach (Table table in _component.Tables)
                    {
                        WriteAlternativeKeyCheck(table.Id, writer, component, rowDataSource, alternativeKeySchemas);
                    }
                }

                // Tables are pushed as they are processed, so deletes run in reverse template
                // order: tables A, B, C are scripted A, B, C and deleted C, B, A.
                Stack<Table> tablesToDelete = new();
                foreach (Table table in _component.Tables)
                {
                    tablesToDelete.Push(table);
                    ProcessTable(table.Id, writer, conn, component, options, rowDataSource, alternativeKeySchemas);
                }

                // Version 1 templates skip this pass because their deletes were merged into
                // ProcessTable.
                if (!options.MergeDelete)
                {
                    while (tablesToDelete.Count > 0)
                    {
                        Table table = tablesToDelete.Pop();
                        ProcessDelete(table.Id, writer, deleteMode);
                        writer.WriteLine();
                    }
                }

                // Tear-downs come after all table and delete output, and EndScript is told whether
                // a hash was requested.
                MicrosoftGeneralScript.ProcessTearDowns(writer, _component.TearDowns, scriptMetaData.Variables, rowDataSource);

                MicrosoftGeneralScript.EndScript(writer, _component.IncludeHash);
            }
            finally
            {
                // The scope entered above is disposed even when script generation throws.
                contextScope?.Dispose();
            }
        }

        /// <summary>
        /// Reads each resolved table's rows in template order without writing a script. Unresolved
        /// tables are left out of the result, and, unlike GenerateScript, the connection is not
        /// checked for being open.
        /// </summary>
        public IReadOnlyList<CapturedTable> CaptureData(
            ISqlComponent component,
            IDbConnection conn,
            System.Threading.CancellationToken cancellationToken)
        {
            if (RowDataSource is null && conn is not SqlConnection)
            {
                string message = $"Unsupported connection type {conn?.GetType().FullName ?? "null"}";
                Log.LogError(message);

                throw new ApplicationException(message);
            }

            string? resolvedDatabase = DatabaseNameResolver.SubstituteVariables(_component.Database, component.Variables);
            DatabaseContextScope? contextScope = DatabaseContextScope.Enter(conn, resolvedDatabase);
            try
            {
                InitializeCore(conn, applyDatabaseScope: false);

                // The live source is built only when none was injected, reusing the connection
                // that initialization used.
                IRowDataSource rowSource = RowDataSource ?? new LiveConnectionRowDataSource((SqlConnection)conn);
                List<CapturedTable> captured = new();

                MicrosoftGeneralScript.ProcessSetups(_component.SetUps, component.Variables, rowSource);
                // Tear-downs run in finally, so they follow the setups even when a read fails or
                // cancellation is thrown.
                try
                {
                    foreach (Table logicalTable in _component.Tables)
                    {
                        // Cancellation is checked only between tables, not while one table's rows
                        // are being read.
                        cancellationToken.ThrowIfCancellationRequested();

                        if (_tableDictionary.TryGetValue(logicalTable.Id, out TableDefinition? tableDefinition))
                        {
                            DataTable data = rowSource.GetTableData(tableDefinition, component, false);
                            CapturedTable capturedTable = new(logicalTable.Id, tableDefinition.Schema, tableDefinition.Name, data)
                            {
                                ResolvedTable = tableDefinition.DbTable
                            };

                            // XML substitutions are read and attached to each captured table
                            // before it is added to the list.
                            CaptureXmlSubstitutions(rowSource, conn, tableDefinition, data, capturedTable);
                            captured.Add(capturedTable);
                        }
                    }
                }
                finally
                {
                    MicrosoftGeneralScript.ProcessTearDowns(_component.TearDowns, component.Variables, rowSource);
                }

                return captured;
            }
            finally
            {
                contextScope?.Dispose();
            }
        }

        /// <summary>
        /// Returns one checksum per component, at the same index as its input, by running batched
        /// checksum queries per resolved database.
        /// </summary>
        public IReadOnlyList<DataDocumentChecksum> CaptureChecksums(
            IReadOnlyList<ISqlComponent> components,
            IDbConnection conn,
            System.Threading.CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(components);
            ArgumentNullException.ThrowIfNull(conn);

            // A SqlConnection is required even with an injected source, because the checksum batch
            // runs as a SqlCommand directly on it.
            if (conn is not SqlConnection connection)
            {
                throw new ApplicationException($"Unsupported connection type {conn.GetType().FullName}");
            }

            DataDocumentChecksum[] results = new DataDocumentChecksum[components.Count];
            // An empty component list returns an empty array without initializing or touching the
            // connection.
            if (components.Count == 0)
            {
                return results;
            }

            // Indexed like components; an entry stays null until a returned row names that
            // component index.
            List<TableChecksum>[] parts = new List<TableChecksum>[components.Count];

            // Components may resolve to different databases, so they are grouped by
            // the resolved name and each group runs under its own database scope.
            foreach (IGrouping<string, int> databaseGroup in Enumerable.Range(0, components.Count)
                .GroupBy(i => DatabaseNameResolver.SubstituteVariables(_component.Database, components[i].Variables) ?? String.Empty))
            {
                using DatabaseContextScope? contextScope = DatabaseContextScope.Enter(conn, String.IsNullOrWhiteSpace(databaseGroup.Key) ? null : databaseGroup.Key);
                // Called in every group, but after the first successful run it returns early and
                // keeps the definitions already built.
                InitializeCore(conn, applyDatabaseScope: false);

                (List<(TableDefinition Table, IReadOnlyList<ChecksumColumn> Columns, bool DateIsolation)> Tables, Dictionary<int, int> Order) checksumTables = ChecksumTables();

                // With build-time setups present, each batch holds one component so its own
                // variables drive the setups; otherwise up to 25 components share a batch. With 60
                // components and no setups, the batches hold 25, 25 and 10.
                bool setUpsPresent = HasBuildTimeSetUps;

                IRowDataSource rowSource = RowDataSource ?? new LiveConnectionRowDataSource(connection);
                foreach (int[] bundle in databaseGroup.Chunk(setUpsPresent ? 1 : 25))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var queries = new List<string>();
                    foreach (int componentIndex in bundle)
                    {
                        foreach ((TableDefinition table, IReadOnlyList<ChecksumColumn> columns, bool dateIsolation) in checksumTables.Tables)
                        {
                            // One query per component per resolved table, tagged with the
                            // component index so returned rows can be routed back. For example, 25
                            // components and 4 tables give 100 queries in one batch.
                            queries.Add(MicrosoftChecksumQuery.ComponentTableQuery(table, components[componentIndex], componentIndex, columns));
                        }
                    }

                    // With no resolved tables there is nothing to run; those components still get
                    // a checksum folded from an empty list below.
                    if (queries.Count == 0)
                    {
                        continue;
                    }

                    // Variables are needed only when setups run, and then the bundle holds exactly
                    // one component.
                    Dictionary<string, string>? runVariables = setUpsPresent ? components[bundle[0]].Variables : null;

                    WithBuildTimeSetUps(rowSource, runVariables, () =>
                    {
                        using SqlCommand command = new(MicrosoftChecksumQuery.Batch(queries), connection)
                        {
                            CommandTimeout = 600
                        };

                        using CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(command.Cancel);
                        using SqlDataReader reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            // Each row carries, in order, the component index, the logical table
                            // id, the checksum as a 64-bit integer and a count that may be NULL.
                            int componentIndex = reader.GetInt32(0);
                            int logicalId = reader.GetInt32(1);
                            // Order maps the logical id to the table's position in Tables, which
                            // supplies that table's date-isolation flag.
                            bool dateIsolation = checksumTables.Tables[checksumTables.Order[logicalId]].DateIsolation;

                            // A NULL count is recorded as "0"; other counts use invariant
                            // formatting, so the decimal separator does not depend on the current
                            // culture.
                            string count = reader.IsDBNull(3)
                                ? decimal.Zero.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                : reader.GetDecimal(3).ToString(System.Globalization.CultureInfo.InvariantCulture);

                            (parts[componentIndex] ??= new List<TableChecksum>()).Add(
                                new TableChecksum(logicalId, reader.GetInt64(2), count, dateIsolation));
                        }
                    });
                }

                // A component the batch returned no rows for still gets a checksum,
                // folded from an empty list.
                foreach (int componentIndex in databaseGroup)
                {
                    // Every component in the group gets a result, so no entry of the returned
                    // array is left unset for a processed group.
                    results[componentIndex] = DataDocumentChecksums.Fold(parts[componentIndex] ?? new List<TableChecksum>());
                }
            }

            return results;
        }

        // Build-time setups and tear-downs run around each read with the
        // variables of the component being read, so such reads are done
        // one component at a time.
        private bool HasBuildTimeSetUps =>
            _component.SetUps.Any(s => s.BuildTime)
            || _component.TearDowns.Any(t => t.BuildTime);

        /// <summary>
        /// Runs the read directly when the template has no build-time setups or tear-downs.
        /// Otherwise the setups run first, and the tear-downs run in finally even if the read
        /// throws.
        /// </summary>
        private void WithBuildTimeSetUps(IRowDataSource rowSource, Dictionary<string, string>? variables, Action read)
        {
            if (!HasBuildTimeSetUps)
            {
                read();
                return;
            }

            MicrosoftGeneralScript.ProcessSetups(_component.SetUps, variables, rowSource);
            try
            {
                read();
            }
            finally
            {
                MicrosoftGeneralScript.ProcessTearDowns(_component.TearDowns, variables, rowSource);
            }
        }

        // One entry per declared table with a resolved definition, in template
        // order, together with each entry's index keyed by logical table id.
        private (List<(TableDefinition Table, IReadOnlyList<ChecksumColumn> Columns, bool DateIsolation)> Tables, Dictionary<int, int> Order) ChecksumTables()
        {
            var tables = new List<(TableDefinition Table, IReadOnlyList<ChecksumColumn> Columns, bool DateIsolation)>();
            var order = new Dictionary<int, int>();

            foreach (Table logicalTable in _component.Tables)
            {
                if (_tableDictionary.TryGetValue(logicalTable.Id, out TableDefinition? tableDefinition))
                {
                    // ChecksumColumns.Of receives the table definition and
                    // MicrosoftChecksumQuery.IsHashable and returns both the column list and the
                    // date-isolation flag.
                    var (columns, dateIsolation) = ChecksumColumns.Of(tableDefinition, MicrosoftChecksumQuery.IsHashable);

                    // The index is recorded before the add, so it equals the entry's position:
                    // with tables 7 and 9 resolved, Order maps 7 to 0 and 9 to 1.
                    order[logicalTable.Id] = tables.Count;
                    tables.Add((tableDefinition, columns, dateIsolation));
                }
            }

            return (tables, order);
        }
    }
}

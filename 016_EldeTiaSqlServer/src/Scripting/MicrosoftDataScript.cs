using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using EldeTia.Common.Utils;

using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Database.Utils;
using EldeTia.Foundation;
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace EldeTia.SqlServer.Scripting
{
    public partial class MicrosoftDataScript : IScript
    {
        public IRowDataSource RowDataSource { get; set; }

        private readonly DataTemplate _component;
        private readonly IDatabaseModelService _databaseModelService;
        /// <summary>
        /// This schema is used when the component gives none.
        /// </summary>
        private string _defaultSchema = "dbo";
        private int _aliasIndex;
        private bool _isInitialized;
        private string _dataSource = string.Empty;
        private string _database = string.Empty;

        /// <summary>
        /// The semaphore has one permit, so only one caller initializes at a time. Other callers
        /// wait and then find the work already done.
        /// </summary>
        private readonly SemaphoreSlim _initializeSemaphore = new SemaphoreSlim(1, 1);

        private const string ChangesetAfterAlias = "DS_AFTER";
        private const string ChangesetBeforeAlias = "DS_BEFORE";

        private const int ChangesetConflictsListed = 50;

        /// <summary>
        /// Table definitions that have been loaded, keyed by component <see cref="Table.Id"/>.
        /// </summary>
        private readonly Dictionary<int, TableDefinition> _tableDictionary = [];

        /// <summary>
        /// Component tables whose database objects could not be read, keyed by component
        /// <see cref="Table.Id"/> and mapped to the reason why.
        /// </summary>
        private readonly Dictionary<int, string> _unreadableTables = [];

        /// <summary>
        /// These are temp table shapes built from TempTable declarations, cached by name.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseTable> _tempDatabaseTableDictionary = [];

        public MicrosoftDataScript(DataTemplate component, IDatabaseModelService databaseModelService)
        {
            ArgumentNullException.ThrowIfNull(component);
            ArgumentNullException.ThrowIfNull(databaseModelService);
            _component = component;
            _databaseModelService = databaseModelService;
        }

        /// <summary>
        /// Each read hands out a new alias. The index is raised before converting, so after a reset
        /// the first alias is TableAliasUtil.IntToAA(1). Lookup tables draw from the same sequence,
        /// so their aliases interleave with those of the component tables.
        /// </summary>
        private string NextAlias
        {
            get
            {
                _aliasIndex++;
                return TableAliasUtil.IntToAA(_aliasIndex);
            }
        }

        public void Initialize(IDbConnection conn)
        {
            InitializeCore(conn, applyDatabaseScope: true);
        }

        private void InitializeCore(IDbConnection conn, bool applyDatabaseScope)
        {
            // This is checked before the semaphore is taken, so a template problem throws on every
            // call, even after initialization.
            var loadProblem = LookupCondition.ProblemsIn(_component).FirstOrDefault();
            if (loadProblem != null)
            {
                throw new InvalidOperationException(loadProblem);
            }

            _initializeSemaphore.Wait();
            try
            {
                // Only the first call that gets through to the end does the loading. Every later
                // call, from whichever method and for whichever connection or database, returns
                // here, so the definitions stay the ones read the first time.
                if (_isInitialized)
                {
                    Log.LogDebug("MicrosoftDataScript already initialized for {DataSource} : {Database}", _dataSource, _database);
                    return;
                }

                // Inert unless the component carries a Database override; then the schema reads
                // below must run inside the target database.
                DatabaseContextScope contextScope = null;
                if (applyDatabaseScope)
                {
                    contextScope = DatabaseContextScope.Enter(conn, _component.Database);
                }

                try
                {
                    if (conn is SqlConnection sqlConnection)
                    {
                        _database = sqlConnection.Database;
                        _dataSource = sqlConnection.DataSource;
                        Log.LogDebug("MicrosoftDataScript initializing {DataSource} : {Database}", _dataSource, _database);
                    }

                    // This restarts the aliases, so each load hands them out from the first one
                    // again.
                    _aliasIndex = 0;
                    if (string.IsNullOrEmpty(_component.Schema) == false)
                    {
                        _defaultSchema = _component.Schema;
                    }

                    foreach (var table in _component.Tables)
                    {
                        // The schema stays null unless IncludeSchema is true. When it is true, the
                        // table's own schema wins, then the component's, then dbo.
                        string schema = null;
                        if (_component.IncludeSchema == true)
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
                        // A # or @ name with no TempTable declaration loads as null. The table is
                        // then dropped without an entry in _unreadableTables.
                        if (table.TableName.StartsWith("#") || table.TableName.StartsWith("@"))
                        {
                            // Temporary (or table-variable) tables have no permanent schema.
                            databaseTable = LoadTempDatabaseTable(table.TableName);
                        }
                        else
                        {
                            databaseTable = _databaseModelService.LoadDatabaseTable(conn, schema, table.TableName);
                            // Null is either a missing table (with a "similar" suggestion when one is easy
                            // to find) or one we could not read at all. Say which, quietly here: the
                            // Validator's report is the verbose facility, and this runs on every build.
                            if (databaseTable == null)
                            {
                                _unreadableTables[table.Id] = WhyUnreadable(conn, schema, table.TableName);
                                Log.LogWarning("{Reason}", _unreadableTables[table.Id]);
                            }
                        }

                        if (databaseTable != null)
                        {
                            // This is done before the definition is built, so the removed columns
                            // appear in no part of the script.
                            databaseTable = WithoutServerGenerated(table, databaseTable);
                            var tableDefinition = new TableDefinition(NextAlias, schema, table, databaseTable);

                            // The table's value counts only when it is specified and differs from
                            // the component's. An equal value gives the same result either way.
                            if (table.DeleteEnabledSpecified && (table.DeleteEnabled != _component.DeleteEnabled))
                            {
                                // table DeleteEnabled overrides
                                tableDefinition.DeleteEnabled = table.DeleteEnabled;
                            }
                            else
                            {
                                // use component DeleteEnabled
                                tableDefinition.DeleteEnabled = _component.DeleteEnabled;
                            }

                            // A call that threw part way can leave entries behind. Removing first
                            // keeps Add from throwing when the load is retried.
                            if (_tableDictionary.ContainsKey(table.Id))
                            {
                                _tableDictionary.Remove(table.Id);    // Remove the existing table definition to avoid duplicates
                            }

                            _tableDictionary.Add(table.Id, tableDefinition);
                        }
                    }

                    // A second pass is needed because a join may refer to a table later in the
                    // template, and that table must already be loaded.
                    foreach (var table in _component.Tables)
                    {
                        if (_tableDictionary.ContainsKey(table.Id))
                        {
                            var tableDefinition = _tableDictionary[table.Id];
                            foreach (var join in table.JoinTables)
                            {
                                // The referenced table may have failed to load. The join is then
                                // left without its tables.
                                if (!_tableDictionary.TryGetValue(join.ReferenceId, out TableDefinition joinReference))
                                {
                                    Log.LogWarning("Join reference Id {ReferenceId} not found for table {TableName}, skipping", join.ReferenceId, table.TableName);
                                    continue;
                                }

                                join.Table = tableDefinition;
                                join.ReferenceTable = joinReference;

                                // Mark transient columns in the joining table
                                foreach (var kvp in join.GetJoinColumns())
                                {
                                    // A transient right column makes the matching column of the
                                    // joining table transient too.
                                    if (kvp.Value.Transient) // Right column (ReferenceTable)
                                    {
                                        var colDef = tableDefinition.GetColumnDefinition(kvp.Key.Name);
                                        if (colDef != null)
                                        {
                                            colDef.Transient = true;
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
                                        // This throws out of initialization. The finally blocks
                                        // still end the scope and release the semaphore, and
                                        // nothing is marked initialized.
                                        var problem = LookupCondition.ProblemWith(tableDefinition, lookup);
                                        if (problem != null)
                                        {
                                            throw new InvalidOperationException(problem);
                                        }

                                        InitializeLookup(conn, tableDefinition.Schema, lookup);
                                    }
                                }

                                if (columnDefinition.IsXmlColumn)
                                {
                                    foreach (var xpathColumn in columnDefinition.XmlColumn.Xpaths)
                                    {
                                        InitializeXpathColumn(conn, tableDefinition.Schema, xpathColumn);
                                    }
                                }
                            }

                            // Columns are sorted only after the lookups and xpath columns on each
                            // column are set up.
                            tableDefinition.ColumnDefinitions.Sort(new ColumnComparer());
                        }
                    }

                    // This is set only after every table, join and lookup is in place. A call that
                    // threw part way leaves it false, and the next call loads again.
                    _isInitialized = true;
                }
                finally
                {
                    // The scope ends before the semaphore is released, so the next caller starts
                    // in the connection's own database.
                    contextScope?.Dispose();
                }
            }
            finally
            {
                _initializeSemaphore.Release();
            }
        }

        // SQL Server gives these columns values of its own, so they are taken out of the table the
        // script is built from, unless the template already keeps them out of the script itself.
        private static DatabaseTable WithoutServerGenerated(Table table, DatabaseTable dbTable)
        {
            var generated = dbTable.Columns
                .Where(c => MicrosoftGeneralScript.IsServerGenerated(c.DataType) && !IsKeptOutOfTheScript(table, c))
                .ToList();

            if (generated.Count == 0)
            {
                return dbTable;
            }

            foreach (var column in generated)
            {
                Log.LogInformation("Column {Column} of table {Table} is a {Type}, which SQL Server sets itself: it is left out of the script", column.Name, dbTable.TableName, column.DataType);
            }

            // This builds a new table rather than editing the loaded one, which keeps all its
            // columns. Only Schema, TableName and Columns carry over.
            return new DatabaseTable
            {
                Schema = dbTable.Schema,
                TableName = dbTable.TableName,
                Columns = dbTable.Columns.Except(generated).ToList()
            };
        }

        // True when the template declares the column and keeps it out of the script already: either
        // not included at all, or computed and excluded from both inserts and updates.
        private static bool IsKeptOutOfTheScript(Table table, DatabaseColumn column)
        {
            // Names match ordinally. A template column that differs only in case counts as
            // undeclared, so a server-generated column of that name is removed.
            var declared = table.Columns.FirstOrDefault(c =>
                string.Equals(c.Name, column.Name, StringComparison.Ordinal));

            if (declared == null)
            {
                return false;
            }

            var definition = new ColumnDefinition(declared, column);
            // Either condition alone is enough: the column is not included, or it is computed and
            // excluded from both inserts and updates.
            return !definition.Include || (definition.IsComputed && definition.InsertExclude && definition.UpdateExclude);
        }

        private DatabaseTable LoadTempDatabaseTable(string name)
        {
            // The cache key is compared case-sensitively, while the declaration is found ignoring
            // case. Names that differ only in case therefore get separate entries built from the
            // same declaration.
            if (_tempDatabaseTableDictionary.TryGetValue(name, out DatabaseTable tempTable))
            {
                return tempTable;
            }

            var tempTableDef = _component.TableDefinitions
                .FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (tempTableDef == null)
            {
                Log.LogDebug("No <TempTable> declaration found for '{Name}'", name);
                return null;
            }

            tempTable = new DatabaseTable
            {
                TableName = tempTableDef.Name
            };

            foreach (var column in tempTableDef.Columns)
            {
                tempTable.Columns.Add(new DatabaseColumn()
                {
                    Name = column.Name ?? string.Empty,
                    DataType = column.DataType ?? string.Empty,
                    Length = column.Length,
                    Precision = column.Precision,
                    Scale = column.Scale
                });
            }

            // If two callers build the same name, TryAdd keeps whichever entry got in first.
            _tempDatabaseTableDictionary.TryAdd(name, tempTable);

            return tempTable;
        }

        private void InitializeXpathColumn(IDbConnection conn, string schema, XmlColumnXpath xpathColumn)
        {
            // This runs depth first: child xpaths are set up before this xpath's own lookups.
            foreach (var childColumn in xpathColumn.Xpaths)
            {
                InitializeXpathColumn(conn, schema, childColumn);
            }
            foreach (var lookup in xpathColumn.Lookups)
            {
                InitializeLookup(conn, schema, lookup);
            }
        }

        private void InitializeLookup(IDbConnection conn, string tableSchema, Lookup lookup)
        {
            string lookupSchema = null;
            if (_component.IncludeSchema == true)
            {
                if (!string.IsNullOrEmpty(lookup.Schema))
                {
                    lookupSchema = lookup.Schema;
                }
                else
                {
                    lookupSchema = tableSchema;
                }
            }

            DatabaseTable lookupTable;
            // Detect temp (#temp) and @table; LoadTempDatabaseTable handles @name via the
            // per-component <TempTable> declaration too.
            if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("@"))
            {
                lookupTable = LoadTempDatabaseTable(lookup.Table);
                if (lookupTable == null && lookup.Table.StartsWith("@"))
                {
                    // no TempTable declaration -> fall back to a permanent object under that name
                    lookupTable = _databaseModelService.LoadDatabaseTable(conn, lookupSchema, lookup.Table.Substring(1));
                }
            }
            else
            {
                lookupTable = _databaseModelService.LoadDatabaseTable(conn, lookupSchema, lookup.Table);
            }

            if (lookupTable == null)
            {
                // Without the lookup table there is nothing to join the column to, and script generation for
                // this component will fail. Say what is missing rather than letting that surface as an
                // empty-sequence or null-reference error further on.
                Log.LogWarning(
                    "Lookup table '{Table}' on column '{Column}' could not be resolved (no <TempTable> declaration and no matching database object); its join cannot be built and script generation for this component will fail",
                    lookup.Table, lookup.Column);
            }

            if (lookupTable != null)
            {
                // An alias is taken only for a lookup table that loaded.
                var aliasForTable = NextAlias;
                lookup.LookupTableDefinition = new TableDefinition(aliasForTable, lookupSchema, lookupTable);

                // A length below 1 means none was given, so it is taken from the lookup table's
                // column. If that column is absent, the length stays as it was.
                if (lookup.Length < 1)
                {
                    var lookupColumn = lookup.LookupTableDefinition.GetColumnDefinition(lookup.Column);
                    if (lookupColumn != null)
                    {
                        lookup.Length = lookupColumn.Length;
                    }
                }
                foreach (var criteria in lookup.Criterias)
                {
                    // The same rule applies to each criteria column.
                    if (criteria.Length < 1)
                    {
                        var criteriaColumn = lookup.LookupTableDefinition.GetColumnDefinition(criteria.Column);
                        if (criteriaColumn != null)
                        {
                            criteria.Length = criteriaColumn.Length;
                        }
                    }
                }
            }
        }

        public void GenerateScript(ISqlWriter writer, ISqlComponent component, IDbConnection conn, bool deleteMode, bool deleteAll, CancellationToken cancellationToken)
        {
            GenerateScript(writer, component, conn, deleteMode, deleteAll, false, cancellationToken);
        }

        public void GenerateScript(ISqlWriter writer, ISqlComponent component, IDbConnection conn, bool deleteMode, bool deleteAll, bool isRollbackScript, CancellationToken cancellationToken)
        {
            var options = new MicrosoftDataScriptOptions()
            {
                MergeDelete = _component.Version == 1, // Version 1 scripts use SQL 2008 Merge with delete syntax
                ExcludeData = deleteAll,
                DeleteMode = deleteMode,
                IsRollbackScript = isRollbackScript
            };

            // Rows come from the given row source if there is one; otherwise from the SQL Server connection.
            if (RowDataSource == null && conn is not SqlConnection)
            {
                // A null connection with no row source reports "null" here instead of failing on
                // the type lookup.
                string message = $"Unsupported connection type {conn?.GetType().FullName ?? "null"}";
                Log.LogError(message);
                throw new ApplicationException(message);
            }

            // The connection must be open even when a row data source is set.
            if (conn.State != ConnectionState.Open)
            {
                string message = $"Database connection is not open {conn.GetType().FullName}";
                Log.LogError(message);
                throw new ApplicationException(message);
            }

            var dataSource = RowDataSource ?? new LiveConnectionRowDataSource((SqlConnection)conn);

            var compiledTargetDatabase = DatabaseNameResolver.SubstituteVariables(_component.Database, component.Variables);

            // Applies the component's Database override for the duration of script
            // generation (no-op when none is declared).
            using var contextScope = DatabaseContextScope.Enter(conn, compiledTargetDatabase);

            // When non-blank, the GO batches and USE stay; only the
            // @@SERVERNAME guard and the env-var assignment block are dropped.
            bool databaseContextOverrideActive = !string.IsNullOrWhiteSpace(compiledTargetDatabase);

            // The scope entered above already covers this, using the Database name after variable
            // substitution. Entering the scope again here would use the raw, unsubstituted name.
            InitializeCore(conn, applyDatabaseScope: false);

            var changeset = dataSource.Changeset;
            if (changeset != null)
            {
                // This is told whether the script deletes at all, through either delete mode or
                // delete all.
                RequireChangesetSupport(changeset, deleteMode || deleteAll);

                options.Changeset = changeset;
            }

            var metadata = new ScriptMetadata()
            {
                Category = component.Category,
                Name = component.Name,
                Variables = component.Variables,
                Template = _component.FileName ?? string.Empty,
                TargetDatabaseExpression = databaseContextOverrideActive ? compiledTargetDatabase : null,
                WorkItem = options.Changeset?.WorkItem
            };
            SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder(conn.ConnectionString);

            if (_component.IncludeHash)
            {
                // This applies only when the template asks for a hash; EndScript is given the same
                // flag.
                writer.SetHashAlgorithm(SHA256.Create(), "${ELDETIA_HASHCODE}");
            }

            var templateOptions = _component.Options;
            string defaultDatabase = null;

            // Option asking for the database context block.
            var includeDatabaseContextOpt = _component.Options.FirstOrDefault(o =>
                o.Name.Equals("includedatabasecontext", StringComparison.OrdinalIgnoreCase));
            if (includeDatabaseContextOpt != null)
            {
                // Only a value that parses as true counts. With a Database override, the option is
                // dropped from the options the script begins with.
                if (bool.TryParse(includeDatabaseContextOpt.Value, out var includeContext) && includeContext)
                {
                    if (databaseContextOverrideActive)
                    {
                        Log.LogWarning(
                            "Template '{Template}' sets includedatabasecontext, which is ignored because the template declares a Database override",
                            _component.FileName);
                        templateOptions = _component.Options
                            .Where(o => !o.Name.Equals("includedatabasecontext", StringComparison.OrdinalIgnoreCase))
                            .ToList();
                    }
                    else
                    {
                        try
                        {
                            // A failure is logged and defaultDatabase stays null; the script is
                            // still written.
                            defaultDatabase = dataSource.ExecuteScalarString(DatabaseNameSql);
                        }
                        catch (Exception ex)
                        {
                            Log.LogWarning(ex, "Failed to execute: {DatabaseNameSql}", DatabaseNameSql);
                        }
                    }
                }
            }

            MicrosoftGeneralScript.BeginScript(writer, templateOptions, sqlConnectionStringBuilder, metadata, defaultDatabase, options, dataSource.LicensedTo);
            // Single quotes are removed so the file name can sit inside the quoted message.
            MicrosoftGeneralScript.WriteStartedScriptMessage(writer, component.Category, component.FileName.Replace("'", ""));

            var changesetOut = options.Changeset;
            if (changesetOut != null)
            {
                WriteChangesetBanner(writer, component, changesetOut);
            }
            writer.WriteLine();

            MicrosoftGeneralScript.ProcessSetups(writer, _component.SetUps, metadata.Variables, dataSource);

            // What each table's alternative key check measured, handed on to the table processing below.
            var alternativeKeyMeasurements = new Dictionary<int, DataTable>();

            // Alternative keys are checked only for a full data script without a changeset.
            if (options.Changeset == null && !options.ExcludeData)
            {
                // Each check adds what it measured to alternativeKeyMeasurements. When the checks
                // do not run, the dictionary stays empty.
                foreach (var table in _component.Tables)
                {
                    WriteAlternativeKeyCheck(table.Id, writer, component, dataSource, alternativeKeyMeasurements);
                }
            }

            foreach (var table in _component.Tables)
            {
                if (_tableDictionary.TryGetValue(table.Id, out TableDefinition tableDefinition))
                {
                    // Each loaded table's declared variables start out in NotFoundVariables.
                    options.NotFoundVariables.UnionWith(DeclaredVariables(tableDefinition));
                }
            }

            // Tables are pushed in template order and popped in reverse, so deletes run last table
            // first. With MergeDelete, the deletes are left to the table processing instead.
            var stack = new Stack<Table>();
            foreach (var table in _component.Tables)
            {
                stack.Push(table);
                ProcessTable(table.Id, writer, conn, component, options, dataSource, alternativeKeyMeasurements);
            }

            if (options.MergeDelete == false)
            {
                while (stack.Count > 0)
                {
                    Table table = stack.Pop();
                    ProcessDelete(table.Id, writer, deleteMode);
                    writer.WriteLine();
                }
            }

            MicrosoftGeneralScript.ProcessTearDowns(writer, _component.TearDowns, metadata.Variables, dataSource);
            MicrosoftGeneralScript.EndScript(writer, _component.IncludeHash);
        }

        /// <summary>
        /// Reads a baseline straight off the database, without recording a script to do it.
        /// </summary>
        /// <returns>One capture per component table that could be loaded, in the template's table order.</returns>
        public IReadOnlyList<CapturedTable> CaptureData(ISqlComponent component, IDbConnection conn, CancellationToken cancellationToken)
        {
            // Unlike GenerateScript there is no writer: rows are read through the given row source,
            // or otherwise through the SQL Server connection.
            if (RowDataSource == null && conn is not SqlConnection)
            {
                string message = $"Unsupported connection type {conn?.GetType().FullName ?? "null"}";
                Log.LogError(message);
                throw new ApplicationException(message);
            }

            var compiledTargetDatabase = DatabaseNameResolver.SubstituteVariables(_component.Database, component.Variables);
            using var contextScope = DatabaseContextScope.Enter(conn, compiledTargetDatabase);

            InitializeCore(conn, applyDatabaseScope: false);

            // This is built after initialization, and the set ups, reads and tear downs all go
            // through it.
            var dataSource = RowDataSource ?? new LiveConnectionRowDataSource((SqlConnection)conn);
            var captures = new List<CapturedTable>();

            // Set ups run outside the try, so if one fails, no tear down runs. Once they have run,
            // the tear downs run even if a read fails or is cancelled.
            MicrosoftGeneralScript.ProcessSetups(_component.SetUps, component.Variables, dataSource);
            try
            {
                foreach (var table in _component.Tables)
                {
                    // Cancellation is checked per table, so a cancel stops the work before the
                    // next table is read.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (_tableDictionary.TryGetValue(table.Id, out var tableDefinition))
                    {
                        // All columns are read; none are skipped.
                        var rows = dataSource.GetTableData(tableDefinition, component, excludeData: false);
                        var capture = new CapturedTable(table.Id, tableDefinition.Schema, tableDefinition.Name, rows)
                        {
                            ResolvedTable = tableDefinition.DbTable
                        };
                        CaptureXmlSubstitutions(dataSource, conn, tableDefinition, rows, capture);
                        captures.Add(capture);
                    }
                }
            }
            finally
            {
                MicrosoftGeneralScript.ProcessTearDowns(_component.TearDowns, component.Variables, dataSource);
            }

            return captures;
        }

        /// <summary>
        /// Computes the data checksum of each component's tables, reading the components that share a target
        /// database together in chunks.
        /// </summary>
        /// <param name="components">The components to checksum.</param>
        /// <returns>One <see cref="DataDocumentChecksum"/> per component, in the order given; a component whose
        /// tables yield no checksum folds an empty list.</returns>
        public IReadOnlyList<DataDocumentChecksum> CaptureChecksums(IReadOnlyList<ISqlComponent> components, IDbConnection conn, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(components);
            ArgumentNullException.ThrowIfNull(conn);

            // Everything this generator checksums reads from SQL Server, so the other connection types
            // report an error rather than a checksum.
            var connection = conn as SqlConnection;
            if (connection == null)
            {
                throw new ApplicationException($"Unsupported connection type {conn.GetType().FullName}");
            }

            // Results are filled by index, so each checksum lands at its component's position.
            // With no components, this is an empty array.
            var checksums = new DataDocumentChecksum[components.Count];
            if (components.Count == 0)
            {
                return checksums;
            }

            // Each component's parts keep their own component and table order through the grouping below, which
            // makes no promise about how it returns them.
            var parts = new List<TableChecksum>[components.Count];

            // Components that resolve to the same target database are read together.
            foreach (var group in Enumerable.Range(0, components.Count).GroupBy(index => DatabaseNameResolver.SubstituteVariables(_component.Database, components[index].Variables)))
            {
                // A blank name enters no override, so those components are read in the
                // connection's own database.
                using var contextScope = DatabaseContextScope.Enter(
                    conn, string.IsNullOrWhiteSpace(group.Key) ? null : group.Key);

                // This does work only for the first group; later groups reuse the definitions
                // loaded then.
                InitializeCore(conn, applyDatabaseScope: false);

                var (checksumTables, order) = ChecksumTables();
                var buildTimeSetUps = HasBuildTimeSetUps;
                var dataSource = RowDataSource ?? new LiveConnectionRowDataSource(connection);

                // A build-time set up only runs with the component carrying it, so those components are
                // read one round trip apiece; everything else packs.
                foreach (var batch in group.Chunk(buildTimeSetUps ? 1 : MicrosoftChecksumQuery.BatchSize))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var queries = new List<string>();
                    foreach (var index in batch)
                    {
                        var component = components[index];
                        // Each query carries the component's index, and the tables come in
                        // checksum table order.
                        foreach (var (tableDefinition, checksumColumns, _notForTriggers) in checksumTables)
                        {
                            queries.Add(EldeTia.SqlServer.Scripting.Helpers.MicrosoftChecksumQuery.ComponentTableQuery(tableDefinition, component, index, checksumColumns));
                        }
                    }

                    if (queries.Count == 0)
                    {
                        continue;
                    }

                    // This is null when nothing runs at build time, because no variables are
                    // needed then.
                    var variables = buildTimeSetUps ? components[batch[0]].Variables : null;
                    WithBuildTimeSetUps(dataSource, variables, () =>
                    {
                        using var command = connection.Command(EldeTia.SqlServer.Scripting.Helpers.MicrosoftChecksumQuery.Batch(queries));
                        using var registration = cancellationToken.Register(command.Cancel);
                        using var reader = command.Read(command.ExecuteReader, cancellationToken);

                        // Each row carries [c] component index, [t] table id, [n] row count and [s] hash sum.
                        while (reader.Read())
                        {
                            var index = reader.GetInt32(0);
                            var id = reader.GetInt32(1);
                            var sum = reader.IsDBNull(3) ? decimal.Zero : reader.GetDecimal(3);
                            (parts[index] ??= []).Add(new TableChecksum(id, reader.GetInt64(2),
                                sum.ToString(System.Globalization.CultureInfo.InvariantCulture), checksumTables[order[id]].HasPrimaryStamp));
                        }
                    });
                }

                foreach (var index in group)
                {
                    // A component with no parsed checksum folds an empty list.
                    checksums[index] = DataDocumentChecksums.Fold(parts[index] ?? []);
                }
            }

            return checksums;
        }

        /// <summary>
        /// Reports lookup values that find no row in their lookup table, by querying the tables themselves through <paramref name="conn"/>.
        /// </summary>
        /// <param name="component">The component whose variables the tables are read with.</param>
        /// <param name="conn">An open connection to the target server.</param>
        /// <returns>Null when a row data source is set; otherwise one entry for each value that does not resolve,
        /// an empty list when all do.</returns>
        public IReadOnlyList<LostLookupValue> FindLostLookupValues(ISqlComponent component, IDbConnection conn, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(component);
            ArgumentNullException.ThrowIfNull(conn);

            // Only the live database is checked; with a row data source set there is nothing to do.
            if (RowDataSource != null)
            {
                // Null tells the caller that no check was made. An empty list means every value
                // resolved.
                return null;
            }

            var connection = conn as SqlConnection;
            if (connection == null)
            {
                throw new ApplicationException($"Unsupported connection type {conn.GetType().FullName}");
            }

            // Read inside the component's target database, as the script would run.
            var compiledTargetDatabase = DatabaseNameResolver.SubstituteVariables(_component.Database, component.Variables);
            using var contextScope = DatabaseContextScope.Enter(conn, string.IsNullOrWhiteSpace(compiledTargetDatabase) ? null : compiledTargetDatabase);
            InitializeCore(conn, applyDatabaseScope: false);

            // The tables with lookup columns to check, in template order.
            var tables = new List<(TableDefinition Table, IReadOnlyList<ColumnDefinition> References)>();
            foreach (var table in _component.Tables)
            {
                if (_tableDictionary.TryGetValue(table.Id, out var definition))
                {
                    var references = LostLookupRule.Columns(definition);
                    if (references.Count > 0)
                    {
                        tables.Add((definition, references));
                    }
                }
            }

            var lost = new List<LostLookupValue>();
            if (tables.Count == 0)
            {
                return lost;
            }

            // Build-time set ups run around the reads, one statement per table on the same connection.
            WithBuildTimeSetUps(new LiveConnectionRowDataSource(connection), component.Variables, () =>
            {
                foreach (var (table, references) in tables)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var command = connection.Command(MicrosoftLostLookupQuery.TableQuery(table, component, references));
                    using var registration = cancellationToken.Register(command.Cancel);
                    using var reader = command.Read(command.ExecuteReader, cancellationToken);
                    lost.AddRange(EldeTia.Database.Helper.LostLookupWarning.Read(table, references, reader));
                }
            });

            return lost;
        }

        // True when any set up or tear down runs at build time, which decides how the
        // checksum reads are batched.
        private bool HasBuildTimeSetUps =>
            _component.SetUps.Any(s => s.BuildTime) || _component.TearDowns.Any(t => t.BuildTime);
    }
}

/*
 * Builds an Oracle PL/SQL script that deploys a data template: each template table's source rows
 * are staged in a temporary table, keys and lookups are resolved there, each staged row is flagged
 * as an insert, update or delete against the target, and the flagged rows are then merged into the
 * target. Initialize must run first. It resolves the template's tables and lookups into
 * TableDefinition objects in TableDictionary, which every later step reads, and a semaphore
 * serialises it. Derived classes supply the data access (FillDataTable, GetField, AsEnumerable)
 * and the overall script through GenerateScript; the protected per-table steps here are for them
 * to call. Rows come from RowDataSource when one is set and otherwise from queries on the
 * connection, and a changeset on that source switches several statements to their changeset form.
 * Looked-up values inside XML columns are replaced by hashes of their lookup criteria, and the
 * mapping is kept for the script and for CaptureData.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Database.Utils;
using EldeTia.LicenseManager;
using EldeTia.Oracle.Scripting.Extensions;
using EldeTia.Oracle.Scripting.Helpers;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using EldeTia.Database.DataScripter.Interfaces;
using Microsoft.Extensions.Logging;

namespace EldeTia.Oracle;

public abstract class OracleBaseDataScript
{
    /// <summary>
    /// Shared by all instances. It logs unreadable tables, dropped join references, unresolved
    /// lookup tables and nested XML that could not be parsed.
    /// </summary>
    static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    
    /// <summary>
    /// Resolves template table names to database table models on a given connection. Initialize,
    /// InitializeLookup and XpathLookupResults use it.
    /// </summary>
    private readonly IDatabaseModelService _databaseModelService;
    /// <summary>
    /// The template being scripted. Initialize writes into it: blank table and lookup aliases are
    /// filled in, join tables get their resolved definitions, and missing lookup lengths are copied
    /// from the lookup table.
    /// </summary>
    protected readonly DataTemplate Component;
    /// <summary>
    /// Counter behind NextAlias. Initialize resets it to 0, and table aliases and lookup aliases
    /// draw from it alike, so no two aliases assigned in one initialization are the same.
    /// </summary>
    private int _aliasIndex;
    /// <summary>
    /// Set only at the end of a successful Initialize. An exception leaves it false, so the next
    /// caller runs initialization again from the start.
    /// </summary>
    private bool _isInitialized;

    /// <summary>
    /// When set, table rows, XML substitutions and lookup query results come from this source
    /// rather than from the connection. Its changeset, if any, switches on the changeset form of
    /// the generated statements.
    /// </summary>
    public IRowDataSource? RowDataSource { get; set; }
    /// <summary>
    /// A non-null value marks a changeset run, and every changeset-specific branch in this class
    /// tests this property.
    /// </summary>
    protected ChangesetStaging? Changeset => RowDataSource?.Changeset;
    
    /// <summary>
    /// Each read increments the counter before converting it, so the first alias after Initialize
    /// comes from index 1. Reading the property consumes an index, so read it only when an alias is
    /// actually assigned.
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
    /// Called from Initialize before any table is loaded, while the initialization semaphore is
    /// held.
    /// </summary>
    protected abstract void InitializeDataSource(IDbConnection conn);

    /// <summary>
    /// The non-abstract six-argument overload forwards here with isRollbackScript set to false.
    /// </summary>
    public abstract void GenerateScript(ISqlWriter writer, ISqlComponent component, IDbConnection conn, bool deleteMode, bool excludeData, bool isRollbackScript, CancellationToken cancellationToken);

    /// <summary>
    /// The two-argument overload further down passes a null writer. CaptureData uses that overload.
    /// </summary>
    protected abstract void ProcessSetups(ISqlWriter? writer, List<StateSetUp> setups, IDbConnection conn);

    protected abstract void ProcessTearDowns(ISqlWriter? writer, List<StateTearDown> teardowns, IDbConnection conn);

    /// <summary>
    /// Keyed by template table Id. It holds only tables whose database model loaded; tables that
    /// could not be read are in _unreadableTables instead, and TableFor reports their reason.
    /// </summary>
    protected readonly Dictionary<int, TableDefinition> TableDictionary = new();
    /// <summary>
    /// The WhyUnreadable text for each table Id that failed to load, kept so that TableFor can
    /// explain a later request for that table.
    /// </summary>
    private readonly Dictionary<int, string> _unreadableTables = new();
    /// <summary>
    /// Cache of table models built from the template's own temporary table declarations, keyed by
    /// the exact name string that was asked for. TryAdd keeps the first model stored if two callers
    /// build the same one.
    /// </summary>
    private readonly ConcurrentDictionary<string, DatabaseTable> _tempDatabaseTableDictionary = new();
    /// <summary>
    /// Holds Component.Schema when it is set. When IncludeSchema is on, tables without a schema of
    /// their own fall back to it.
    /// </summary>
    private string _defaultSchema = string.Empty;
    
    protected string DataSource = string.Empty;
    protected string Database = string.Empty;

    /// <summary>
    /// One-slot semaphore that serialises Initialize. CaptureData and CaptureContext also call
    /// Initialize, so without it concurrent callers could fill TableDictionary at the same time.
    /// </summary>
    private readonly SemaphoreSlim _initializeSemaphore = new(1, 1);
    
    /// <summary>
    /// Both arguments are required. The component is kept by reference, and Initialize later
    /// changes it in place.
    /// </summary>
    protected OracleBaseDataScript(DataTemplate component, IDatabaseModelService databaseModelService)
    {
        ArgumentNullException.ThrowIfNull(component, nameof(component));
        ArgumentNullException.ThrowIfNull(databaseModelService, nameof(databaseModelService));

        Component = component;
        _databaseModelService = databaseModelService;
    }

    /// <summary>
    /// Resolves the template against the database once per instance. The first pass loads a model
    /// for every table and records a reason for each table that fails. The second pass wires up
    /// joins, validates and loads lookups, walks XML xpaths and sorts columns. Joins are wired only
    /// after all tables are loaded, so a join may refer to a table listed later in the template.
    /// </summary>
    public void Initialize(IDbConnection conn)
    {
        // Waits without a timeout or cancellation token. The finally block below always releases
        // the semaphore, even when a template problem throws.
        _initializeSemaphore.Wait();

        try
        {
            if (_isInitialized) return;

            // A template-wide lookup problem stops initialization before any table is loaded. Only
            // the first problem found is reported.
            var problem = LookupCondition.ProblemsIn(Component).FirstOrDefault();
            if (problem != null)
                throw new InvalidOperationException(problem);
        
            InitializeDataSource(conn);
            // Resetting the counter here keeps aliases repeatable when a failed initialization is
            // retried.
            _aliasIndex = 0;

            if (!string.IsNullOrEmpty(Component.Schema))
                _defaultSchema = Component.Schema;

            foreach (var t in Component.Tables)
            {
                string? schema = null;

                // Without IncludeSchema the schema stays null, so the table is loaded and named
                // without a schema qualifier. Example: IncludeSchema on, t.Schema empty and
                // Component.Schema "HR" gives schema "HR".
                if (Component.IncludeSchema)
                {
                    if (!string.IsNullOrEmpty(t.Schema))
                        schema = t.Schema;
                    else
                        schema = _defaultSchema;
                }

                DatabaseTable? databaseTable;
                // Names starting with # or @ are temporary tables declared in the template. Their
                // models are built from those declarations rather than read from the database.
                if (t.TableName.StartsWith("#") || t.TableName.StartsWith("@"))
                {
                    databaseTable = LoadTempDatabaseTable(t.TableName);
                }
                else
                {
                    databaseTable = _databaseModelService.LoadDatabaseTable(conn, schema, t.TableName);
                    // An unreadable table does not stop initialization. It is left out of
                    // TableDictionary, and any later step that needs it throws from TableFor with
                    // the reason recorded here.
                    if (databaseTable == null)
                    {
                        _unreadableTables[t.Id] = WhyUnreadable(conn, schema, t.TableName);
                        Log.LogWarning("{Reason}", _unreadableTables[t.Id]);
                    }
                }

                if (databaseTable != null)
                {
                    // A template alias is kept. Otherwise the next alias is taken and written back
                    // into the template, so joins, lookups and every statement use the same alias.
                    if (string.IsNullOrWhiteSpace(t.Alias))
                        t.Alias = NextAlias;

                    var tableDefinition = new TableDefinition(t.Alias, schema, t, databaseTable);

                    // The table's own DeleteEnabled wins only when it is explicitly specified.
                    // Example: component true and table specified false gives false; table not
                    // specified gives the component's true.
                    if (t.DeleteEnabledSpecified && t.DeleteEnabled != Component.DeleteEnabled)
                    {
                        tableDefinition.DeleteEnabled = t.DeleteEnabled;
                    }
                    else
                    {
                        tableDefinition.DeleteEnabled = Component.DeleteEnabled;
                    }

                    // A retry after a failed initialization can find an entry already present.
                    // Removing it first keeps Add from throwing on a duplicate key.
                    if (TableDictionary.ContainsKey(t.Id))
                        TableDictionary.Remove(t.Id);

                    TableDictionary.Add(t.Id, tableDefinition);
                }
            }

            // Second pass. It runs only after every readable table is in TableDictionary, so that
            // join references can be resolved whatever the table order.
            foreach (var t in Component.Tables)
            {
                if (TableDictionary.ContainsKey(t.Id))
                {
                    var tableDefinition = TableDictionary[t.Id];

                    foreach (var joinTable in t.JoinTables)
                    {
                        // A join whose reference Id is unknown, or whose table failed to load, is
                        // dropped with a warning rather than failing initialization.
                        if (!TableDictionary.TryGetValue(joinTable.ReferenceId, out var refTableDef))
                        {
                            Log.LogWarning("Join reference Id {ReferenceId} not found for table {TableName}, skipping", joinTable.ReferenceId, t.TableName);
                            continue;
                        }

                        // These back-references are what RequireReferenceTable and GetJoinColumns
                        // rely on later in ProcessTable, WriteIdentifyDeletes and CascadeJoins.
                        joinTable.Table = tableDefinition;
                        joinTable.ReferenceTable = refTableDef;

                        foreach (var columns in joinTable.GetJoinColumns())
                        {
                            // If the source column is transient to the target and in the target's primary or alternative key then we must mark the target column as transient.
                            if (columns.Value.Transient)
                            {
                                // columns.Key names this table's side of the join. A column
                                // missing from the table definition is simply not marked.
                                var cd = tableDefinition.GetColumnDefinition(columns.Key.Name);
                                if (cd != null) cd.Transient = true;
                            }
                        }
                    }

                    foreach (var columnDefinition in tableDefinition.ColumnDefinitions)
                    {
                        if (columnDefinition.HasLookup)
                        {
                            foreach (var lu in columnDefinition.Lookups)
                            {
                                // Each lookup is checked against its owning table before its
                                // lookup table is loaded. The first problem aborts initialization.
                                var lookupProblem = LookupCondition.ProblemWith(tableDefinition, lu);
                                if (lookupProblem != null)
                                    throw new InvalidOperationException(lookupProblem);

                                // The owning table's resolved schema is passed as the fallback for
                                // lookups that name no schema.
                                InitializeLookup(conn, tableDefinition.Schema, lu);
                            }
                        }

                        if (columnDefinition.IsXmlColumn)
                        {
                            // The whole xpath tree of each XML column is walked, so that lookups
                            // nested at any depth get their lookup tables too.
                            foreach (var xpath in columnDefinition.XmlColumn!.Xpaths)
                            {
                                InitializeXpathColumn(conn, tableDefinition.Schema, xpath);
                            }
                        }
                    }

                    // Sorting happens after lookups and xpaths are set up. The resulting order
                    // drives the order of lookup MERGEs, generator blocks and XML blocks in
                    // ProcessTable, and the numbers given to XML blocks.
                    tableDefinition.ColumnDefinitions.Sort(new EldeTia.Database.DataScripter.Builder.ColumnComparer());
                }
            }

            // Reached only when both passes finish without an exception.
            _isInitialized = true;
        }
        finally
        {
            _initializeSemaphore.Release();
        }
    }

    /// <summary>
    /// Reads the template's rows without writing a script. It initializes, runs setups, reads each
    /// loaded table in template order, rewrites XML columns through their lookups, and runs
    /// teardowns. Tables that failed to load are skipped without a message, and cancellation is
    /// checked before each table is read.
    /// </summary>
    public IReadOnlyList<CapturedTable> CaptureData(ISqlComponent component, IDbConnection conn,
        CancellationToken cancellationToken)
    {
        Initialize(conn);

        var captured = new List<CapturedTable>();
        // Setups run before the try block, so a setup that throws leaves teardowns unrun.
        ProcessSetups(Component.SetUps, conn);

        try
        {
            foreach (var table in Component.Tables)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (TableDictionary.TryGetValue(table.Id, out var tableDef))
                {
                    // False is passed in the same position as ProcessTable's excludeData, so rows
                    // are read in full.
                    var data = RowDataSource != null
                        ? RowDataSource.GetTableData(tableDef, component, false)
                        : FillDataTable(OracleQueryHelper.GetTableDataQuery(tableDef, component, false, true), conn);

                    var captured1 = new CapturedTable(table.Id, tableDef.Schema, tableDef.Name, data)
                    {
                        ResolvedTable = tableDef.DbTable
                    };
                    // Rewrites the XML values in data in place before the table is kept, so the
                    // captured rows hold hashes where looked-up values were.
                    CaptureXmlSubstitutions(conn, tableDef, data, captured1);

                    captured.Add(captured1);
                }
            }
        }
        finally
        {
            // Teardowns run whether the reads finish, throw or are cancelled.
            ProcessTearDowns(Component.TearDowns, conn);
        }

        return captured;
    }

    /// <summary>
    /// For each row and each XML column with xpaths, parses the document, applies the same xpath
    /// processing as script generation, and writes the rewritten XML back into the row. The
    /// collected substitutions are then stored on the captured table. Substitutions build up across
    /// rows per column, so a value that already became a hash in an earlier row is not queried
    /// again. A table without such columns stores nothing.
    /// </summary>
    private void CaptureXmlSubstitutions(IDbConnection conn, TableDefinition tableDef, DataTable data,
        CapturedTable capturedTable)
    {
        var xmlColumns = tableDef.ColumnDefinitions.Where(cd => cd.IsXmlColumn && cd.XmlColumn!.Xpaths.Any()).ToList();
        if (xmlColumns.Count == 0)
            return;

        // Per column, per destination the XML value a finished row must hold.
        var substitutions =
            new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();

        foreach (DataRow row in data.Rows)
        {
            foreach (var columnDef in xmlColumns)
            {
                var xmlColumn = columnDef.XmlColumn;
                // Skips columns the read did not return and null values. Any other value must be
                // well-formed XML, or XDocument.Parse throws and ends the capture.
                if (xmlColumn == null || !data.Columns.Contains(columnDef.Name) || row.IsNull(columnDef.Name))
                    continue;

                if (!substitutions.TryGetValue(columnDef.Name, out var resolved))
                {
                    resolved = new Dictionary<string, XmlSubstitutionResult>();
                    substitutions[columnDef.Name] = resolved;
                }

                var xmldoc = XDocument.Parse(Convert.ToString(row[columnDef.Name]) ?? string.Empty);
                foreach (var xpath in xmlColumn.Xpaths)
                    ProcessXmlColumnXpath(conn, tableDef.Schema, resolved, xmldoc, xpath);

                // The generation statement regenerates this XML without indentation
                // (ProcessXmlColumn applies the same SaveOptions.DisableFormatting). After
                // dereferencing, the row therefore holds its destinations; the document is
                // otherwise unchanged.
                row[columnDef.Name] = xmldoc.ToString(SaveOptions.DisableFormatting);
            }
        }

        // Flatten turns the map of column to xpath Select to result into the single shape that
        // CapturedTable keeps.
        capturedTable.XmlSubstitutions = XmlSubstitutionCapture.Flatten(substitutions);
    }

    /// <summary>
    /// Collects the license holder and the distinct lookup tables used anywhere in the template,
    /// including those nested in XML xpaths. Each lookup table is trimmed by LookupSchemaCapture to
    /// what its lookup uses. Temporary lookup tables, and lookups whose table did not resolve, are
    /// left out.
    /// </summary>
    public CapturedContext CaptureContext(ISqlComponent component, IDbConnection conn)
    {
        Initialize(conn);

        var context = new CapturedContext { LicensedTo = License.Instance.LicensedTo };
        // Keys are "schema.name" compared case-insensitively, so a lookup table used by several
        // columns is captured once. A null schema gives the key ".name".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var tableDef in TableDictionary.Values)
        {
            foreach (var column in tableDef.ColumnDefinitions)
            {
                if (column.HasLookup)
                    foreach (var lookup in column.Lookups)
                        AddLookupSchema(context, seen, lookup);

                if (column.IsXmlColumn && column.XmlColumn != null)
                {
                    foreach (var xpath in column.XmlColumn.Xpaths)
                        AddXpathLookupSchemas(context, seen, xpath);
                }
            }
        }

        return context;
    }

    /// <summary>
    /// Depth-first walk over an xpath and every xpath nested in it, collecting lookups at each
    /// level.
    /// </summary>
    private static void AddXpathLookupSchemas(CapturedContext context, HashSet<string> seen, XmlColumnXpath xpath)
    {
        foreach (var lookup in xpath.Lookups)
            AddLookupSchema(context, seen, lookup);

        foreach (var child in xpath.Xpaths)
            AddXpathLookupSchemas(context, seen, child);
    }

    /// <summary>
    /// Skips unresolved lookups, temporary tables (names starting with # or @) and tables already
    /// seen. The first lookup on a table therefore decides what Trim keeps for it.
    /// </summary>
    private static void AddLookupSchema(CapturedContext context, HashSet<string> seen, Lookup lookup)
    {
        var resolved = lookup.LookupTableDefinition;
        if (resolved == null)
            return;

        var name = resolved.Name;
        if (name.StartsWith('#') || name.StartsWith('@'))
            return;

        if (!seen.Add(resolved.Schema + "." + name))
            return;

        context.LookupSchemas.Add(new CapturedSchemaTable(resolved.Schema, LookupSchemaCapture.Trim(lookup, resolved.DbTable)));
    }

    /// <summary>
    /// Runs a query on the connection and returns its rows. It is used whenever RowDataSource is
    /// null, both for table rows and for XML lookup queries.
    /// </summary>
    protected abstract DataTable FillDataTable(string sqlquery, IDbConnection conn);
    
    /// <summary>
    /// Writes one table's whole section: a staging INSERT per row, XML rewriting, transient key
    /// resolution, lookups, key generators, changeset checks, classification of inserts, updates
    /// and deletes, the MERGE into the target and a summary line. The order matters: keys and
    /// lookups must be filled in the staged table before rows are classified, and classification
    /// must finish before the MERGE, which takes only rows flagged INSERT or UPDATE. readRows holds
    /// tables that WriteAlternativeKeyCheck has already read.
    /// </summary>
    protected void ProcessTable(int tableId, ISqlWriter writer, IDbConnection conn, ISqlComponent itemComponent, bool deleteMode, bool excludeData, IReadOnlyDictionary<int, DataTable> readRows)
    {
        var tableDefinition = TableFor(tableId);

        // A table that neither inserts, updates nor deletes gets no section at all, not even its
        // title.
        if (!tableDefinition.RequireTable.InsertEnabled && !tableDefinition.RequireTable.UpdateEnabled && !tableDefinition.DeleteEnabled)
            return;

        OracleGeneralScript.WriteTableTitle(writer, tableDefinition.Schema, tableDefinition.Name);

        // Options are written as SQL comments, so they record the template setting but do not run.
        if (tableDefinition.RequireTable.Options.Any())
        {
            foreach (var option in tableDefinition.RequireTable.Options)
            {
                writer.WriteLine($"-- SET {option.Name} {option.Value};");
            }

            writer.WriteLine();
        }

        // Reusing rows already read for the alternative key check means the check and the staged
        // rows come from the same read.
        var dataTable = readRows.TryGetValue(tableId, out var cachedRows)
            ? cachedRows // Already read by the alternative key check.
            : RowDataSource != null
            ? RowDataSource.GetTableData(tableDefinition, itemComponent, excludeData)
            : FillDataTable(OracleQueryHelper.GetTableDataQuery(tableDefinition, itemComponent, excludeData, true), conn);
        // When the source supplies no substitutions, an empty map is started here and
        // ProcessXmlColumn fills it while rows are written.
        var xmlResolved = RowDataSource?.GetXmlSubstitutions(tableDefinition)
                          ?? new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();
        
        // Changeset tag columns carry bookkeeping only and are never staged.
        var columns = dataTable.Columns.Cast<DataColumn>().Where(column => !ChangesetStaging.IsTag(column.ColumnName)).ToArray();

        // On a changeset run each row carries the side of its change; rows from the before side
        // are staged with that side as their action.
        var isChangesetRun = Changeset != null && dataTable.Columns.Contains("DS_CHANGESET_ROW");

        foreach (DataRow row in dataTable.Rows)
        {
            // Only a changeset run can mark a row as BEFORE; on any other run beforeRow stays
            // false.
            var beforeRow = isChangesetRun && "BEFORE".Equals(row["DS_CHANGESET_ROW"] as string, StringComparison.Ordinal);

            var line = new StringBuilder();
            
            // Example: with columns CODE and NAME, a before row becomes INSERT INTO <staged table>
            // ("CODE", "NAME", "<GttActionColumn>") VALUES (<code>, <name>, 'BEFORE');
            line.Append($"INSERT INTO {Component.GetTempTableName(tableDefinition)} (");

            var first = true;

            // The column list takes columns without a template definition, such as lookup criteria
            // columns, plus included, non-computed defined columns. The value loop below must keep
            // exactly the same filter and order, or values land in the wrong columns.
            foreach (var column in columns.ToArray())
            {
                var columnDef = tableDefinition.GetColumnDefinition(column.ColumnName);

                if (columnDef == null || (columnDef.Include && !columnDef.IsComputed))
                {
                    if (!first)
                        line.Append(", ");
                    else first = false;

                    line.Append($"\"{column.ColumnName}\"");
                }
            }

            // The action column is written after the data columns, and its 'BEFORE' value is
            // written in the same position after the values.
            if (beforeRow)
            {
                if (!first)
                    line.Append(", ");
                line.Append($"\"{Component.GttActionColumn}\"");
            }
            
            line.Append(") VALUES (");

            first = true;

            // Same columns, same order and same inclusion rule as the column list above.
            foreach (var column in columns.ToArray())
            {
                var columnDef = tableDefinition.GetColumnDefinition(column.ColumnName);

                // Columns without a definition are written as they were read. A staged column
                // definition, when one exists, decides how the value is escaped.
                if (columnDef == null)
                {
                    if (!first)
                        line.Append(", ");
                    else first = false;

                    if (row.IsNull(column))
                    {
                        if (column != null)
                        {
                            line.Append(OracleGeneralScript.ToEscapedString(null, column.DataType, columnDef));
                        }
                        else
                        {
                            line.Append(OracleGeneralScript.ToEscapedString(null, typeof(string), columnDef));
                        }
                    }
                    else
                    {
                        var templateCd = tableDefinition.GetStagedColumnDefinition(column.ColumnName);
                        if (templateCd != null)
                            line.Append(OracleGeneralScript.ToEscapedString(row[column.ColumnName], templateCd));
                        else
                            line.Append(OracleGeneralScript.ToEscapedString(row[column.ColumnName], column.DataType, columnDef));
                    }
                }
                else if (columnDef != null && columnDef.Include && !columnDef.IsComputed)
                {
                    if (!first)
                        line.Append(", ");
                    else first = false;

                    // Transient columns are staged as NULL and filled later by the transient key
                    // MERGE statements.
                    if (columnDef.Transient)
                    {
                        line.Append("NULL");
                    }
                    else if (columnDef.Value != null)
                    {
                        line.Append(OracleGeneralScript.ToEscapedString(columnDef.Value, columnDef));
                    }
                    else if (columnDef.HasLookup)
                    {
                        // When a transient lookup has any criteria value present in the row, the
                        // column is staged as NULL. The lookup MERGE from WriteLookup fills only
                        // rows where the column IS NULL, so this lets the lookup resolve the value
                        // at deploy time; otherwise the row's own value is staged.
                        var anyAreNull = false;
                        foreach (var lookup in columnDef.Lookups)
                        {
                            if (lookup.Transient && lookup.Criterias.Any(criteria => !row.IsNull(lookup.TableAlias + "_" + criteria.Column)))
                            {
                                anyAreNull = true;
                                break;
                            }
                        }

                        if (anyAreNull)
                        {
                            line.Append("NULL");
                        }
                        else
                        {
                            line.Append(OracleGeneralScript.ToEscapedString(row[column.ColumnName], columnDef));
                        }
                    }
                    else if (row.IsNull(column))
                    {
                        line.Append(OracleGeneralScript.ToEscapedString(null, columnDef));
                    }
                    else if (columnDef is { IsXmlColumn: true, XmlColumn.Xpaths.Count: > 0 })
                    {
                        if (!xmlResolved.TryGetValue(columnDef.Name, out var d))
                        {
                            d = new Dictionary<string, XmlSubstitutionResult>();
                            xmlResolved.Add(columnDef.Name, d);
                        }

                        ProcessXmlColumn(conn, tableDefinition.Schema, columnDef, d, row, line);
                    }
                    else
                    {
                        line.Append(OracleGeneralScript.ToEscapedString(row[column.ColumnName], columnDef));
                    }
                }
            }

            if (beforeRow)
            {
                if (!first)
                    line.Append(", ");
                line.Append('\'');
                line.Append("BEFORE");
                line.Append('\'');
            }

            line.Append(");");

            writer.WriteLine(line.ToString());
        }
        
        // The rows are no longer needed once written. A table taken from readRows is disposed here
        // as well.
        dataTable.Dispose();

        writer.WriteLine(string.Empty);
        
        // Process XML
        int xmlNo = 1;
        // XML blocks are numbered from 1 in ColumnDefinitions order, one number per XML column
        // with xpaths. d is null for a column to which no row contributed substitutions.
        foreach (var columnDef in tableDefinition.ColumnDefinitions)
        {
            if (columnDef is { IsXmlColumn: true, XmlColumn.Xpaths.Count: > 0 })
            {
                xmlResolved.TryGetValue(columnDef.Name, out var d);
                OracleXPathColumnScript.WriteXmlColumnSql(Component, writer, tableDefinition, columnDef, d, xmlNo);
                xmlNo++;
            }
        }
        
        var sb = new StringBuilder();
        
        // After the rows, the staged count goes into the table's row-count variable. On a
        // changeset run only rows matching AfterRows are counted.
        sb.Append($"SELECT COUNT(*) INTO {tableDefinition.GetTableRowCountVariableName()} FROM {Component.GetTempTableName(tableDefinition)}");
        if (Changeset != null)
        {
            sb.Append($" WHERE {OracleChangesetScript.AfterRows(Component)}");
        }

        sb.Append(';');
        writer.WriteLine(sb.ToString());

        sb.Clear();
        sb.Append($"dbms_output.put_line('INFO: {Component.GetTempTableName(tableDefinition)} Table Record Count: ' || {tableDefinition.GetTableRowCountVariableName()});");
        writer.WriteLine(sb.ToString());
        writer.WriteLine();

        sb = new StringBuilder();
        
        var primaryKeys = tableDefinition.GetPrimaryKeyDefinitions();

        var altKeys = tableDefinition.GetAlternativeKeyDefinitions();

        // Transient primary keys can be resolved only when the table has alternative keys to match
        // target rows by.
        if (primaryKeys.Any(pk => pk.Transient) && altKeys.Any())
        {
            // The changeset key check is written before the MERGE it guards, so a conflicting key
            // stops the script before any key is copied.
            if (Changeset != null)
                WriteChangesetKeyCheck(writer, tableDefinition, altKeys, Changeset);

            sb.Append($"-- Resolve {Component.GetTempTableName(tableDefinition)} Transient Primary Keys");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            
            // The statement built below reads: MERGE INTO <staged> "TGT" USING (SELECT DISTINCT
            // <alias>.<transient keys>, <alias>.<alternative keys> FROM <staged> JOIN <target>
            // <alias> ON matching alternative keys) SRC ON (matching alternative keys) WHEN
            // MATCHED THEN UPDATE SET each transient key. Staged rows whose alternative key is
            // absent from the target keep their NULL keys.
            sb.Append($"MERGE INTO {Component.GetTempTableName(tableDefinition)} \"TGT\"");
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
                    if (!first) sb.Append(", ");
                    sb.Append($"\"{tableDefinition.Alias}\".\"{pk.Name}\"");
                    first = false;
                }
            }

            // At least one transient key has been written by now, so first is false and every
            // alternative key gets a leading comma.
            for (int i = 0; i < altKeys.Length; i++)
            {
                if (!first) sb.Append(", ");
                sb.Append($"\"{tableDefinition.Alias}\"");
                sb.Append('.');
                sb.Append($"\"{altKeys[i].Name}\"");
            }

            // Indentation(true) and Indentation(false) come in pairs and only change the layout of
            // the written text.
            writer.Indentation(true);
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append($"FROM {Component.GetTempTableName(tableDefinition)} \"{Component.TempTableAlias}\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append($"INNER JOIN {GetTableName(tableDefinition)} \"{tableDefinition.Alias}\"");
            writer.WriteLine(sb.ToString());
            sb.Clear();

            sb.Append("ON ");

            for (int i = 0; i < altKeys.Length; i++)
            {
                if (i > 0) sb.Append(" AND ");
                sb.Append($"\"{tableDefinition.Alias}\".\"{altKeys[i].Name}\"");
                sb.Append(" = ");
                sb.Append($"\"{Component.TempTableAlias}\".\"{altKeys[i].Name}\"");
            }

            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.Indentation(false);

            sb.Append(") SRC ON (");
            
            for (int i = 0; i < altKeys.Length; i++)
            {
                if (i > 0) sb.Append(" AND ");
                sb.Append("\"TGT\"");
                sb.Append('.');
                sb.Append($"\"{altKeys[i].Name}\"");
                sb.Append(" = ");
                sb.Append("\"SRC\"");
                sb.Append('.');
                sb.Append($"\"{altKeys[i].Name}\"");
            }

            sb.Append(')');
            writer.WriteLine(sb.ToString());
            sb.Clear();

            writer.WriteLine("WHEN MATCHED THEN UPDATE");

            sb.Append("SET ");

            first = true;

            foreach (var pk in primaryKeys.Where(pk => pk.Transient))
            {
                if (pk.Transient)
                {
                    if (!first) sb.Append(", ");
                    sb.Append('"');
                    sb.Append("TGT");
                    sb.Append("\".\"");
                    sb.Append(pk.Name);
                    sb.Append("\" = \"");
                    sb.Append("SRC");
                    sb.Append("\".\"");
                    sb.Append(pk.Name);
                    sb.Append('"');
                    first = false;
                }
            }

            sb.Append(';');
            writer.WriteLine(sb.ToString());
            sb.Clear();

            // sql%rowcount reports how many staged rows the MERGE just updated.
            sb.Append($"dbms_output.put_line('INFO: {GetTableName(tableDefinition)} : Transient Primary Keys Matched : '");
            sb.Append($" || sql%rowcount);");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.WriteLine();
        }
        
        // Join Transient keys !
        foreach(var joinTable in tableDefinition.RequireTable.JoinTables)
        {
            // Only OneToOne and OneToMany joins are resolved here. A transient join column is
            // filled from the referenced target table, matched through that table's alternative
            // keys, whose staged values sit in columns named "<reference alias>_<key>". Example:
            // reference alias P and key CODE give the staged column "P_CODE".
            if (joinTable.Relationship.Equals(Relationship.OneToOne)
                || joinTable.Relationship.Equals(Relationship.OneToMany))
            {
                var joinPrimaryKeys = joinTable.RequireReferenceTable.GetAlternativeKeyDefinitions();

                var joinColumns = joinTable.GetJoinColumns();
                    
                // Needs at least one transient join column and at least one alternative key on the
                // referenced table; otherwise nothing is written for this join.
                if (joinColumns.Any(c => c.Key.Transient) && joinPrimaryKeys.Any())
                {
                    sb = new StringBuilder();
                    
                    sb.Append($"-- Resolve {Component.GetTempTableName(tableDefinition)} Transient Join Keys");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                    
                    sb.Append($"MERGE INTO {Component.GetTempTableName(tableDefinition)} \"TGT\"");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("USING ( ");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("SELECT DISTINCT ");

                    var first = true;

                    // The SELECT takes the referenced table's column (Value) for each transient
                    // join column, followed by that table's alternative keys. The SET below copies
                    // it into this table's column (Key).
                    foreach (var pk in joinColumns.Where(c => c.Key.Transient).ToList())
                    {
                        if (!first) sb.Append(", ");
                        sb.Append($"\"{joinTable.RequireReferenceTable.Alias}\".\"{pk.Value.Name}\"");
                        first = false;
                    }
                    
                    for (int i = 0; i < joinPrimaryKeys.Length; i++)
                    {
                        if (!first) sb.Append(", ");
                        sb.Append($"\"{joinTable.RequireReferenceTable.Alias}\"");
                        sb.Append('.');
                        sb.Append($"\"{joinPrimaryKeys[i].Name}\"");
                    }

                    writer.Indentation(true);
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                    
                    sb.Append($"FROM {Component.GetTempTableName(tableDefinition)} \"{Component.TempTableAlias}\"");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append($"INNER JOIN {GetTableName(joinTable.RequireReferenceTable)} \"{joinTable.RequireReferenceTable.Alias}\"");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("ON ");

                    for (int i = 0; i < joinPrimaryKeys.Length; i++)
                    {
                        if (i > 0) sb.Append(" AND ");
                        sb.Append($"\"{joinTable.RequireReferenceTable.Alias}\"");
                        sb.Append('.');
                        sb.Append($"\"{joinPrimaryKeys[i].Name}\"");
                        sb.Append(" = ");
                        sb.Append($"\"{Component.TempTableAlias}\".\"{joinTable.RequireReferenceTable.Alias}_{joinPrimaryKeys[i].Name}\"");
                    }

                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    writer.Indentation(false);

                    sb.Append(") SRC ON (");
            
                    for (int i = 0; i < joinPrimaryKeys.Length; i++)
                    {
                        if (i > 0) sb.Append(" AND ");
                        sb.Append("\"SRC\"");
                        sb.Append('.');
                        sb.Append($"\"{joinPrimaryKeys[i].Name}\"");
                        sb.Append(" = ");
                        sb.Append("\"TGT\".");
                        sb.Append($"\"{joinTable.RequireReferenceTable.Alias}_{joinPrimaryKeys[i].Name}\"");
                    }

                    sb.Append(')');
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    writer.WriteLine("WHEN MATCHED THEN UPDATE");

                    sb.Append("SET ");

                    first = true;
                    
                    foreach (var pk in joinColumns.Where(c => c.Key.Transient).ToList())
                    {
                        if (!first) sb.Append(", ");
                        sb.Append('"');
                        sb.Append("TGT");
                        sb.Append("\".\"");
                        sb.Append(pk.Key.Name);
                        sb.Append("\" = \"");
                        sb.Append("SRC");
                        sb.Append("\".\"");
                        sb.Append(pk.Value.Name);
                        sb.Append('"');
                        first = false;
                    }

                    sb.Append(';');
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append($"dbms_output.put_line('INFO: {GetTableName(tableDefinition)} : Transient Join Keys Matched : '");
                    sb.Append($" || sql%rowcount);");
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                    writer.WriteLine();
                }
            }
        }
        
        // Lookup Columns
        foreach (var columnDef in tableDefinition.ColumnDefinitions)
        {
            if (columnDef.HasLookup)
            {
                // num counts every lookup of the column, skipped ones included, so the _rc suffix
                // matches the lookup's position. Example: the third lookup on table "Order Type"
                // gives order_type_rc3.
                var num = 0;
                foreach (var lookup in columnDef.Lookups)
                {
                    num++;
                    // A single-criteria lookup whose own column (TableAlias + Column) equals the
                    // lookup table alias + criteria column, ignoring case, points back at itself
                    // and gets no MERGE or not-found check. Example: TableAlias "X", Column "ID",
                    // lookup alias "X" and criteria "ID" both give "XID", so the lookup is
                    // skipped.
                    if (lookup.Criterias.Count == 1)
                    {
                        var criteria = lookup.Criterias.FirstOrDefault();
                        if (criteria != null)
                        {
                            var source = (lookup.TableAlias ?? string.Empty) + lookup.Column;
                            string alias = lookup.RequireLookupTableDefinition.Alias!;
                            alias += criteria.Column;
                            if (source.EqualsIgnoreCase(alias))
                            {
                                Log.LogDebug("Source and target columns the same on lookup this treating as ReferenceOnly");
                                continue;
                            }
                        }
                    }
                    
                    WriteLookup(writer, tableDefinition, columnDef, lookup);

                    // WhenNotFound adds a PL/SQL block that counts staged rows whose column is
                    // still NULL after the lookup MERGE, then warns or fails according to the
                    // action, and can then assign a fallback value.
                    if (lookup.WhenNotFound != null)
                    {
                        writer.WriteLine("DECLARE");
                        writer.Indentation(true);
                        var variableName = lookup.Table.Replace(" ", "_").ToLower() + "_rc" + Convert.ToString(num);
                        sb.Append(variableName);
                        sb.Append(" INT;");
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                        writer.Indentation(false);
                        writer.WriteLine("BEGIN");
                        writer.Indentation(true);
                        sb.Append("SELECT COUNT(1) INTO ");
                        sb.Append(variableName);
                        sb.Append(" FROM ");
                        sb.Append(Component.GetTempTableName(tableDefinition));
                        sb.Append(" WHERE \"");
                        sb.Append(columnDef.Name);
                        sb.Append("\" IS NULL");
                        if (Changeset != null)
                        {
                            sb.Append(" AND ");
                            sb.Append(OracleChangesetScript.AfterRows(Component));
                        }

                        // Nullable lookups do not count rows whose first criteria value is itself
                        // NULL, since nothing was given to look up.
                        if (lookup.Nullable)
                        {
                            var criteria = lookup.Criterias.FirstOrDefault();
                            if (criteria != null)
                            {
                                sb.Append(" AND \"");
                                sb.Append(lookup.TableAlias);
                                sb.Append("_");
                                sb.Append(criteria.Column);
                                sb.Append("\" IS NOT NULL");
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(lookup.When))
                            sb.Append(" AND (").Append(lookup.When).Append(')');

                        // When ignore values are configured, only rows with at least one non-null
                        // criteria column are counted.
                        if (lookup.WhenNotFound.IgnoreValues.Count > 0 && lookup.Criterias.Count > 0)
                        {
                            sb.Append(" AND (");
                            sb.Append(string.Join(" OR ", lookup.Criterias.Select(criteria => $"\"{lookup.TableAlias}_{criteria.Column}\" IS NOT NULL")));
                            sb.Append(')');
                        }

                        sb.Append(';');
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                        
                        // Warn prints the count and Fail rolls back and raises -20000. Any other
                        // action still declares the block and counts, but does nothing with the
                        // result.
                        if (lookup.WhenNotFound.Action == ValidationTypeEnum.Warn)
                        {
                            sb.Append("IF (");
                            sb.Append(variableName);
                            sb.Append(" > 0)");
                            sb.Append(" THEN");
                            writer.WriteLine(sb.ToString());
                            sb.Clear();
                            writer.Indentation(true);
                            sb.Append("dbms_output.put_line('WARN: ' || ");
                            sb.Append(variableName);
                            sb.Append(" || ' Lookups Not Found for Table ");
                            sb.Append(GetTableName(tableDefinition));
                            sb.Append(" Column \"");
                            sb.Append(columnDef.Name);
                            sb.Append('"');
                            sb.Append("');");
                            writer.WriteLine(sb.ToString());
                            sb.Clear();
                            writer.Indentation(false);
                            writer.WriteLine("END IF;");
                        }
                        else if (lookup.WhenNotFound.Action == ValidationTypeEnum.Fail)
                        {
                            sb.Append("IF (");
                            sb.Append(variableName);
                            sb.Append(" > 0)");
                            sb.Append(" THEN");
                            writer.WriteLine(sb.ToString());
                            sb.Clear();
                            writer.Indentation(true);
                            writer.WriteLine("ROLLBACK;");
                            sb.Append("RAISE_APPLICATION_ERROR(-20000, ");
                            sb.Append(variableName);
                            sb.Append(" || ' Lookups Not Found for Table ");
                            sb.Append(GetTableName(tableDefinition));
                            sb.Append(" Column \"");
                            sb.Append(columnDef.Name);
                            sb.Append('"');
                            sb.Append("');");
                           

                            writer.WriteLine(sb.ToString());
                            sb.Clear();
                            writer.Indentation(false);
                            writer.WriteLine("END IF;");
                        }

                        writer.Indentation(false);
                        writer.WriteLine("END;");
                        writer.WriteLine();

                        // The fallback is written as CAST('<Assign>' AS <type>) when the lookup
                        // has a Type, and as raw SQL text otherwise. The UPDATE covers every row
                        // whose column is still NULL and that matches When, without the changeset,
                        // nullable or ignore-value conditions used by the count above.
                        if (!string.IsNullOrWhiteSpace(lookup.WhenNotFound.Assign))
                        {
                            sb.Append("-- Apply WhenNotFound Assignments");
                            writer.WriteLine(sb.ToString());
                            sb.Clear();
                            sb.Append("UPDATE ");
                            sb.Append(Component.GetTempTableName(tableDefinition));
                            sb.Append(" SET ");
                            sb.Append('"');
                            sb.Append(columnDef.Name);
                            sb.Append("\" = ");
                            
                            if(!string.IsNullOrEmpty(lookup.Type))
                                sb.Append("CAST('");
                            sb.Append(lookup.WhenNotFound.Assign);
                            if (!string.IsNullOrEmpty(lookup.Type))
                            {
                                sb.Append("' AS ");
                                sb.Append(OracleGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length,
                                    lookup.Precision, lookup.Scale));
                                sb.Append(')');
                            }
                                

                            sb.Append(" WHERE ");
                            sb.Append('"');
                            sb.Append(columnDef.Name);
                            sb.Append("\" IS NULL");
                            if (!string.IsNullOrWhiteSpace(lookup.When))
                                sb.Append(" AND (").Append(lookup.When).Append(')');

                            sb.Append(';');
                            writer.WriteLine(sb.ToString());
                            sb.Clear();
                            sb.Append("dbms_output.put_line('INFO: ");
                            sb.Append(GetTableName(tableDefinition));
                            sb.Append(" : WhenNotFound assignments : '");
                            sb.Append(" || sql%rowcount);");
                            writer.WriteLine(sb.ToString());
                            sb.Clear();
                            writer.WriteLine();
                        }
                    }
                }
            }

            // For a column with a generator, a cursor walks the staged rows whose column is NULL
            // (only AfterRows rows on a changeset run), runs the generator text with @ID replaced
            // by the row variable, and writes the variable back WHERE CURRENT OF the cursor. Names
            // come from the column: "Order Id" gives cursor order_id_cur and variable v_order_id.
            // It comes after this column's lookups, so only values they left NULL are generated.
            if (!string.IsNullOrEmpty(columnDef.Generator))
            {
                writer.WriteLine("-- Key Generator");
                writer.WriteLine("DECLARE");
                writer.Indentation(true);
                sb = new StringBuilder();
                sb.Append("CURSOR ");
                sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                sb.Append("_cur IS SELECT \"");
                sb.Append(columnDef.Name);
                sb.Append("\" FROM ");
                sb.Append(Component.GetTempTableName(tableDefinition));
                sb.Append(" WHERE \"");
                sb.Append(columnDef.Name);
                sb.Append("\" IS NULL");
                if (Changeset != null)
                {
                    sb.Append(" AND ");
                    sb.Append(OracleChangesetScript.AfterRows(Component));
                }
                sb.Append(" FOR UPDATE OF \"");
                sb.Append(columnDef.Name);
                sb.Append("\";");
                writer.WriteLine(sb.ToString());
                sb.Clear();
                sb.Append("v_");
                sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                sb.Append(' ');
                sb.Append(OracleGeneralScript.GetDataTypeSql(columnDef, false));
                sb.Append(';');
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
                sb.Append(';');
                writer.WriteLine(sb.ToString());
                sb.Clear();
                sb.Append("EXIT WHEN ");
                sb.Append(columnDef.Name.Replace(" ", "_").ToLower());
                sb.Append("_cur%NOTFOUND;");
                writer.WriteLine(sb.ToString());
                sb.Clear();
                // Replace is ordinal and case-sensitive, so only the exact text "@ID" is
                // substituted, and every occurrence of it.
                sb.Append(columnDef.Generator.Replace("@ID", "v_" + columnDef.Name.Replace(" ", "_").ToLower()));
                sb.Append(';');
                writer.WriteLine(sb.ToString());
                sb.Clear();
                sb.Append("UPDATE ");
                sb.Append(Component.GetTempTableName(tableDefinition));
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
        
        // On a changeset run the changeset's own check is written here. Cascade joins are passed
        // only for delete-enabled tables.
        if (Changeset != null)
            OracleChangesetScript.WriteCheck(writer, Component, tableDefinition, Changeset,
                tableDefinition.DeleteEnabled ? [.. CascadeJoins(tableDefinition)] : []);

        // Classification order: inserts first, then updates, each touching only rows whose action
        // is still NULL, so a staged row gets at most one of the two. Deletes then add new staged
        // rows flagged DELETE.
        WriteIdentifyInserts(writer, tableDefinition);
        writer.WriteLine();

        // A blank line follows only when the update statement was actually written.
        if (WriteIdentifyUpdates(writer, tableDefinition))
            writer.WriteLine();

        if (tableDefinition.DeleteEnabled)
        {
            WriteIdentifyDeletes(writer, tableDefinition, itemComponent);
            writer.WriteLine();
        }

        // The MERGE takes staged rows flagged INSERT or UPDATE, matches them to the target through
        // GetMergeOnJoin, updates matched UPDATE rows and inserts unmatched INSERT rows. Rows
        // whose action is still NULL, which are unchanged, and DELETE rows are not touched here.
        sb = new StringBuilder();
        sb.Append("-- MERGE : ");
        sb.Append(tableDefinition.Name);
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("MERGE INTO ");
        sb.Append(GetTableName(tableDefinition));
        sb.Append(" \"TGT\" USING (");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.Indentation(true);
        sb.Append("SELECT * FROM ");
        sb.Append(Component.GetTempTableName(tableDefinition));
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("WHERE \"");
        sb.Append(Component.GttActionColumn);
        sb.Append("\" IN ('INSERT', 'UPDATE')");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.Indentation(false);
        sb.Append(") \"SRC\" ON (");
        sb.Append(OracleGeneralScript.GetMergeOnJoin(tableDefinition, "SRC", "TGT"));
        sb.Append(')');
        writer.WriteLine(sb.ToString());
        sb.Clear();

        var updateColumns = tableDefinition.GetUpdateColumnDefinitions().ToArray();

        // The matched branch is written only when some update column is non-computed and has
        // UpdateTrigger. WriteIdentifyUpdates flags nothing as UPDATE under the same condition.
        if (updateColumns.Length > 0
            && updateColumns.Any(u => !u.IsComputed && u.UpdateTrigger))
        {
            writer.WriteLine("WHEN MATCHED THEN");
            writer.Indentation(true);
            sb.Append("UPDATE SET ");

            // For each column the first matching rule applies. CurrentDate "DateTime" or "Time"
            // gives CURRENT_TIMESTAMP, and "Date" gives today's date with no time. A Value wrapped
            // in % is written bare. A numeric column with Increment > -1 adds to the target's
            // current value. A Default wraps the source in NVL. Otherwise the source value is
            // used, cast when OverrideDataType is set. Any other CurrentDate text falls through to
            // the later rules.
            for (int i = 0; i < updateColumns.Length; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                sb.Append("\"TGT\".");
                sb.Append('"');
                sb.Append(updateColumns[i].Name);
                sb.Append('"');
                sb.Append(" = ");

                if (updateColumns[i].CurrentDate != null)
                {
                    if ("DateTime".Equals(updateColumns[i].CurrentDate))
                    {
                        sb.Append("CURRENT_TIMESTAMP");
                        continue;
                    }

                    if ("Date".Equals(updateColumns[i].CurrentDate))
                    {
                        // The round trip through TO_CHAR with 'yyyy/mm/dd' drops the time of day
                        // from CURRENT_DATE.
                        sb.Append("TO_DATE(TO_CHAR(CURRENT_DATE, 'yyyy/mm/dd'),'yyyy/mm/dd')");
                        continue;
                    }

                    if ("Time".Equals(updateColumns[i].CurrentDate))
                    {
                        sb.Append("CURRENT_TIMESTAMP");
                        continue;
                    }
                }

                // A value wrapped in % is written as a database side expression.
                var value = updateColumns[i].Value;
                if (value != null && value.Length > 2 && value.StartsWith("%") && value.EndsWith("%"))
                {
                    // Example: Value "%SYSDATE%" is written as SYSDATE. "%%" has length 2 and is
                    // not treated as an expression.
                    sb.Append(value.Substring(1, value.Length - 2));
                    continue;
                }

                // Example: Default "5" and Increment 1 give NVL("TGT"."C", 5) + 1. A Default that
                // is not an integer uses 0 instead.
                if (OracleGeneralScript.IsNumericType(updateColumns[i])
                    && updateColumns[i].Increment > -1)
                {
                    sb.Append("NVL(\"TGT\".\"");
                    sb.Append(updateColumns[i].Name);
                    sb.Append("\", ");
                    
                    if (Int32.TryParse(updateColumns[i].Default, out int iv))
                        sb.Append(iv);
                    else
                        sb.Append(0);

                    sb.Append(") + ");
                    sb.Append(updateColumns[i].Increment);
                    continue;
                }

                if (updateColumns[i].Default != null)
                {
                    sb.Append("NVL(\"SRC\".\"");
                    sb.Append(updateColumns[i].Name);
                    sb.Append("\", ");
                    sb.Append(OracleGeneralScript.ToEscapedString(updateColumns[i].Default, updateColumns[i]));
                    sb.Append(')');
                    continue;
                }

                if (!string.IsNullOrEmpty(updateColumns[i].OverrideDataType))
                    sb.Append("CAST(");

                sb.Append("\"SRC\".");
                sb.Append('"');
                sb.Append(updateColumns[i].Name);
                sb.Append('"');

                if (!string.IsNullOrEmpty(updateColumns[i].OverrideDataType))
                {
                    sb.Append(" AS ");
                    sb.Append(OracleGeneralScript.GetDataTypeSql(updateColumns[i], true));
                    sb.Append(')');
                }
            }

            writer.WriteLine(sb.ToString());
            sb.Clear();
            sb.Append("WHERE \"SRC\".\"");
            sb.Append(Component.GttActionColumn);
            sb.Append("\" = 'UPDATE'");
            writer.WriteLine(sb.ToString());
            sb.Clear();
            writer.Indentation(false);
        }

        sb.Append("WHEN NOT MATCHED THEN");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.Indentation(true);
        sb.Append("INSERT (");

        // Insert values follow the update rules, except that a numeric column with an increment is
        // inserted with its Default as the starting value (0 when not an integer), ignoring the
        // staged value.
        var insertColumns = tableDefinition.GetInsertColumnDefinitions();

        for (int i = 0; i < insertColumns.Length; i++)
        {
            if (i > 0)
                sb.Append(", ");
            sb.Append('"');
            sb.Append(insertColumns[i].Name);
            sb.Append('"');
        }

        sb.Append(") VALUES (");

        for (int i = 0; i < insertColumns.Length; i++)
        {
            if (i > 0)
                sb.Append(", ");

            if (insertColumns[i].CurrentDate != null)
            {
                if ("DateTime".Equals(insertColumns[i].CurrentDate))
                {
                    sb.Append("CURRENT_TIMESTAMP");
                    continue;
                }

                if ("Date".Equals(insertColumns[i].CurrentDate))
                {
                    sb.Append("TO_DATE(TO_CHAR(CURRENT_DATE, 'yyyy/mm/dd'),'yyyy/mm/dd')");
                    continue;
                }

                if ("Time".Equals(insertColumns[i].CurrentDate))
                {
                    sb.Append("CURRENT_TIMESTAMP");
                    continue;
                }
            }

            // A value wrapped in % is written as a database side expression.
            var value = insertColumns[i].Value;
            if (value != null && value.Length > 2 && value.StartsWith("%") && value.EndsWith("%"))
            {
                sb.Append(value.Substring(1, value.Length - 2));
                continue;
            }

            if (OracleGeneralScript.IsNumericType(insertColumns[i])
                && insertColumns[i].Increment > -1)
            {
                if (Int32.TryParse(insertColumns[i].Default, out int iv))
                    sb.Append(iv);
                else
                    sb.Append(0);

                continue;
            }

            if (insertColumns[i].Default != null)
            {
                sb.Append("NVL(\"SRC\".\"");
                sb.Append(insertColumns[i].Name);
                sb.Append("\", ");
                sb.Append(OracleGeneralScript.ToEscapedString(insertColumns[i].Default, insertColumns[i]));
                sb.Append(')');
                continue;
            }

            if (!string.IsNullOrEmpty(insertColumns[i].OverrideDataType))
                sb.Append("CAST(");

            sb.Append("\"SRC\".");
            sb.Append('"');
            sb.Append(insertColumns[i].Name);
            sb.Append('"');

            if (!string.IsNullOrEmpty(insertColumns[i].OverrideDataType))
            {
                sb.Append(" AS ");
                sb.Append(OracleGeneralScript.GetDataTypeSql(insertColumns[i], true));
                sb.Append(')');
            }
        }

        sb.Append(')');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("WHERE \"SRC\".\"");
        sb.Append(Component.GttActionColumn);
        sb.Append("\" = 'INSERT';");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.Indentation(false);
        writer.WriteLine();

        // Record summary
        sb.Append("SELECT ' : Inserted ' || TO_CHAR(COUNT(DECODE(\"");
        // DECODE turns each action into 1 or NULL and COUNT skips NULLs, so each action is counted
        // separately. Example: 3 inserts, 1 update and no deletes give " : Inserted 3 : Updated 1
        // : Deleted 0" in the summary variable.
        sb.Append(Component.GttActionColumn);
        sb.Append("\", 'INSERT', 1, NULL))) || ' : Updated ' || TO_CHAR(COUNT(DECODE(\"");
        sb.Append(Component.GttActionColumn);
        sb.Append("\", 'UPDATE', 1, NULL))) || ' : Deleted ' || TO_CHAR(COUNT(DECODE(\"");
        sb.Append(Component.GttActionColumn);
        sb.Append("\", 'DELETE', 1, NULL)))");
        
        writer.WriteLine(sb.ToString());
        sb.Clear();

        sb.Append("INTO ");
        sb.Append(tableDefinition.GetTableReportSummaryVariableName());
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("FROM ");
        sb.Append(Component.GetTempTableName(tableDefinition));
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();

        writer.WriteLine();
        
        sb.Append("dbms_output.put_line('INFO: ");
        sb.Append(GetTableName(tableDefinition));
        sb.Append("' || ");
        sb.Append(tableDefinition.GetTableReportSummaryVariableName());
        sb.Append(");");
        writer.WriteLine(sb.ToString());
        sb.Clear();

        writer.WriteLine();
    }

    /// <summary>
    /// Parses the row's XML, applies every top-level xpath of the column in order, and, when a line
    /// is given, appends the rewritten document unindented and escaped for SQL. The column must
    /// have an XML definition, and the caller must pass a non-null value, because an empty or
    /// non-XML value makes XDocument.Parse throw.
    /// </summary>
    protected void ProcessXmlColumn(IDbConnection conn, string schema, ColumnDefinition columnDefinition,
        Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, DataRow row,
        StringBuilder? line = null)
    {
        var xmlColumn = columnDefinition.XmlColumn;

        if (xmlColumn == null)
            throw new InvalidOperationException("Column '" + columnDefinition.Name + "' has no Xml definition.");
         
        var xmldoc = XDocument.Parse(row[columnDefinition.Name].ToString() ?? string.Empty);

        foreach (var xpath in xmlColumn.Xpaths)
        {
            ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, xmldoc, xpath);
        }
        
        if (line != null)
            line.Append(OracleGeneralScript.ToEscapedString(xmldoc.ToString(SaveOptions.DisableFormatting), columnDefinition));
    }

    /// <summary>
    /// Works in two stages. First, for nested xpaths, each value the parent Select finds is parsed
    /// as its own document, the child xpath is applied to it recursively, and the result is written
    /// back into the outer document. Then each lookup of this xpath replaces the selected values
    /// with the hash of their lookup criteria, recording what each hash stands for under the
    /// xpath's Select text. Nested values that are not XML are logged and left as they are.
    /// </summary>
    private void ProcessXmlColumnXpath(IDbConnection conn, string schema,
           Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, XDocument xmldoc,
           XmlColumnXpath xpath)
    {
        if (xpath.Xpaths.Count > 0)
        {
            foreach (var childXpath in xpath.Xpaths)
            {
                // The parent Select is evaluated again for each child, so a later child sees the
                // text written back by earlier ones.
                var result = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);

                if ("Attribute".Equals(xpath.Type))
                {
                    // Cast<XAttribute> requires an Attribute select to return attributes only.
                    foreach (var attribute in result.Cast<XAttribute>())
                    {
                        if (attribute != null)
                        {
                            try
                            {
                                var nestedDoc = XDocument.Parse(attribute.Value);
                                ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, nestedDoc, childXpath);
                                StringBuilder sb = new StringBuilder();

                                // Only attribute values get the xpath's Declaration written back
                                // before the nested document; element text is written back without
                                // it.
                                if (!string.IsNullOrEmpty(xpath.Declaration))
                                    sb.Append(xpath.Declaration);

                                sb.Append(nestedDoc.ToString(SaveOptions.DisableFormatting));
                                attribute.Value = sb.ToString();
                            }
                            catch (Exception e)
                            {
                                Log.LogWarning(e, "Nested Xpath Attribute Select {Select} contains invalid Xml: {Value}", xpath.Select, attribute.Value);
                            }
                        }
                        else
                        {
                            Log.LogWarning("Xpath Attribute Select {Select} selected null attribute at: {Value}", xpath.Select, result.ToString());
                        }
                    }
                }
                else if ("Element".Equals(xpath.Type))
                {
                    // For node-set selects, XPathEvaluate returns an enumerable of nodes. The
                    // direct text children of selected elements, and selected text nodes
                    // themselves, are each treated as a nested document.
                    var results = result as IList<object> ?? result.Cast<object>().ToList();

                    foreach (var element in results.OfType<XElement>())
                    {
                        if (element != null)
                        {
                            foreach (var nestedText in element.Nodes().OfType<XText>())
                            {
                                if (nestedText != null)
                                {
                                    var value = nestedText.Value;
                                    try
                                    {
                                        var nestedDoc = XDocument.Parse(value);
                                        ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, nestedDoc, childXpath);
                                        nestedText.Value = nestedDoc.ToString(SaveOptions.DisableFormatting);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.LogWarning(e,
                                            "Nested Element Xpath Select {Select} contains invalid Xml: {Value}",
                                            xpath.Select, value);
                                    }
                                }
                            }
                        }
                    }

                    foreach (var text in results.OfType<XText>())
                    {
                        if (text != null)
                        {
                            var value = text.Value;
                            try
                            {
                                var nestedDoc = XDocument.Parse(value);
                                ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, nestedDoc, childXpath);
                                text.Value = nestedDoc.ToString(SaveOptions.DisableFormatting);
                            }
                            catch (Exception e)
                            {
                                Log.LogWarning(e, "Nested Element Xpath Select {Select} contains invalid Xml: {Value}",
                                    xpath.Select, value);
                            }
                        }
                    }
                }
            }
        }

        if (xpath.Lookups.Count > 0)
        {
            if (!xmlSubstitutions.TryGetValue(xpath.Select, out var resolvedDestinations))
            {
                resolvedDestinations = new XmlSubstitutionResult();
                xmlSubstitutions.Add(xpath.Select, resolvedDestinations);
            }

            foreach (var lookup in xpath.Lookups)
            {
                // One query per lookup covers every selected value that is not yet a substitution
                // key. When no value qualifies, an empty table comes back and nothing below
                // matches.
                var destinationTable = XpathLookupResults(conn, xpath.Select, xpath.Type, schema, lookup, xmldoc, resolvedDestinations);

                var result = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);
                if ("Attribute".Equals(xpath.Type))
                {
                    foreach (XAttribute attribute in result)
                    {
                        // Matching compares the lookup column's value and the XML value as
                        // strings, so a value written differently from the database's string form
                        // is left unreplaced.
                        var dataRow = AsEnumerable(destinationTable).Where(lu => Convert.ToString(GetField<object?>(lu, lookup.Column)) == attribute.Value).FirstOrDefault();

                        if (dataRow != null)
                        {
                            var hash = Convert.ToString(dataRow["HASHBYTES"]) ?? string.Empty;
                            // The lookup reference is recorded for every match of a lookup with a
                            // ReferenceId, before the duplicate-hash check.
                            if (lookup.ReferenceId != null)
                                resolvedDestinations.AddLookupReference(hash, lookup);

                            // Key and criteria values are recorded only the first time a hash
                            // appears. Later matches with the same criteria reuse the entry but
                            // are still replaced.
                            if (!resolvedDestinations.ContainsKey(hash))
                            {
                                resolvedDestinations.AddKey(hash, lookup.Column, dataRow[lookup.Column]);

                                foreach (var criteria in lookup.Criterias)
                                {
                                    resolvedDestinations.AddCriteria(hash, criteria.Column, GetField<object?>(dataRow, criteria.Column));
                                }
                            }
                            
                            // The value becomes the hash, which is also its key in
                            // resolvedDestinations. XpathLookupResults leaves values that are
                            // already keys out of its query, so hashes are not looked up again.
                            attribute.SetValue(hash);
                        }
                    }
                }
                else if ("Element".Equals(xpath.Type))
                {
                    var results = result as IList<object> ?? result.Cast<object>().ToList();

                    // Element selects use the same matching and recording as attributes, applied
                    // to the direct text nodes of each selected element and then to selected text
                    // nodes.
                    foreach (var element in results.OfType<XElement>())
                    {
                        if (element != null)
                        {
                            foreach (var text in element.Nodes().OfType<XText>())
                            {
                                var dataRow = AsEnumerable(destinationTable).Where(lu =>
                                    Convert.ToString(GetField<object?>(lu, lookup.Column)) == text.Value).FirstOrDefault();

                                if (dataRow != null)
                                {
                                    var hash = Convert.ToString(dataRow["HASHBYTES"]) ?? string.Empty;
                                    if (lookup.ReferenceId != null)
                                        resolvedDestinations.AddLookupReference(hash, lookup);
                                    
                                    if (!resolvedDestinations.ContainsKey(hash))
                                    {
                                        resolvedDestinations.AddKey(hash, lookup.Column, dataRow[lookup.Column]);
                                        
                                        foreach (var criteria in lookup.Criterias)
                                        {
                                            resolvedDestinations.AddCriteria(hash, criteria.Column, GetField<object?>(dataRow, criteria.Column));
                                        }
                                    }
                                    
                                    text.Value = hash;
                                }
                            }
                        }
                    }

                    foreach (var text in results.OfType<XText>())
                    {
                        if (text != null)
                        {
                            var dataRow = AsEnumerable(destinationTable)
                                .Where(lu => Convert.ToString(GetField<object?>(lu, lookup.Column)) == text.Value).FirstOrDefault();

                            if (dataRow != null)
                            {
                                var hash = Convert.ToString(dataRow["HASHBYTES"]) ?? string.Empty;
                                if (lookup.ReferenceId != null)
                                    resolvedDestinations.AddLookupReference(hash, lookup);

                                if (!resolvedDestinations.ContainsKey(hash))
                                {
                                    resolvedDestinations.AddKey(hash, lookup.Column, dataRow[lookup.Column]);

                                    foreach (var criteria in lookup.Criterias)
                                    {
                                        resolvedDestinations.AddCriteria(hash, criteria.Column, GetField<object?>(dataRow, criteria.Column));
                                    }
                                }

                                text.Value = hash;
                            }
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Writes a MERGE that fills the staged column from the lookup table. The staged criteria
    /// columns "&lt;TableAlias&gt;_&lt;criteria&gt;" are matched to the lookup table's criteria
    /// columns, and the lookup column, optionally with Prefix, Suffix and a CAST, is copied into
    /// the staged column where it is still NULL. A line printing the matched count follows.
    /// </summary>
    private void WriteLookup(ISqlWriter writer, TableDefinition tableDef, ColumnDefinition columnDefinition, Lookup lookup)
    {
        var sb = new StringBuilder();

        sb.Append("-- Update the lookup field ");
        sb.Append(GetTableName(tableDef));
        sb.Append(":\"");
        sb.Append(columnDefinition.Name);
        sb.Append("\" via ");
        sb.Append(GetTableName(lookup.RequireLookupTableDefinition));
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
        // Example: Prefix "P-", Column CODE, TableAlias X, and no Type or Suffix give 'P-' ||
        // "X"."CODE" AS "CODE".
        if (!string.IsNullOrEmpty(lookup.Prefix))
        {
            sb.Append('\'');
            sb.Append(lookup.Prefix);
            sb.Append("' || ");
        }

        if(!string.IsNullOrEmpty(lookup.Type))
            sb.Append("CAST(");
        sb.Append('"');
        sb.Append(lookup.TableAlias);
        sb.Append('"');
        sb.Append('.');
        sb.Append('"');
        sb.Append(lookup.Column);
        sb.Append('"');
        if (!string.IsNullOrEmpty(lookup.Type))
        {
            sb.Append(" AS ");
            sb.Append(OracleGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale));
            sb.Append(')');
        }
        if (!string.IsNullOrEmpty(lookup.Suffix))
        {
            sb.Append(" || '");
            sb.Append(lookup.Suffix);
            sb.Append('\'');
        }

        sb.Append(" AS ");
        sb.Append('"');
        
        // As renames the selected value. The SET at the end reads the same name with the same
        // As-or-Column rule, so the two must stay in step.
        if (!string.IsNullOrEmpty(lookup.As))
            sb.Append(lookup.As);
        else
            sb.Append(lookup.Column);
        
        sb.Append('"');

        foreach (var criteria in lookup.Criterias)
        {
            sb.Append(", ");
            sb.Append('"');
            sb.Append(lookup.RequireLookupTableDefinition.Alias);
            sb.Append('"');
            sb.Append('.');
            sb.Append('"');
            sb.Append(criteria.Column);
            sb.Append('"');
        }
        
        writer.Indentation(true);
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("FROM ");
        sb.Append(Component.GetTempTableName(tableDef));
        sb.Append($" \"{Component.TempTableAlias}\"");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        
        // LEFT JOIN keeps staged rows without a matching lookup row; Inner makes it INNER JOIN.
        sb.Append(!lookup.Inner ? "LEFT JOIN " : "INNER JOIN ");
        sb.Append(GetTableName(lookup.RequireLookupTableDefinition));
        sb.Append(' ');
        sb.Append('"');
        sb.Append(lookup.RequireLookupTableDefinition.Alias);
        sb.Append('"');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("ON ");

        var i = 0;
        foreach (var criteria in lookup.Criterias)
        {
            if (i > 0)
                sb.Append(" AND ");
            // NVL to 'NULL' on both sides lets two missing criteria values match each other.
            // Example: both NULL give 'NULL' = 'NULL', which is true.
            sb.Append("NVL(");
            sb.Append('"');
            sb.Append(lookup.TableAlias);
            sb.Append('"');
            sb.Append('.');
            sb.Append('"');
            sb.Append(criteria.Column);
            sb.Append('"');
            sb.Append(", 'NULL') = ");
            sb.Append("NVL(");
            sb.Append($"\"{Component.TempTableAlias}\".");
            sb.Append('"');
            sb.Append(lookup.TableAlias);
            sb.Append('_');
            sb.Append(criteria.Column);
            sb.Append('"');
            sb.Append(", 'NULL')");
            i++;
        }
        
        writer.WriteLine(sb.ToString());
        sb.Clear();
        
        var first = true;

        // Only DeployTime filters are written. The first one written starts with WHERE and later
        // ones with AND, and each is flushed as its own line.
        if (lookup.Filters.Any())
        {
            foreach (var filter in lookup.Filters)
            {
                if (filter.Type.Equals(FilterType.Value))
                {
                    if (filter is not FilterValue fv || !fv.DeployTime)
                        continue;

                    if (first)
                    {
                        sb.Append("WHERE ");
                        first = false;
                    }
                    else
                    {
                        sb.Append("AND ");
                    }
                
                    if (fv != null)
                    {
                        // With the 'numeric' operator the filter becomes ISNUMERIC(<column>) = 1
                        // when the filter value is "true", and = 0 for any other value.
                        if ("numeric".Equals(fv.Operator)) 
                            sb.Append("ISNUMERIC(");

                        if (!string.IsNullOrEmpty(fv.DataType))
                            sb.Append("CAST(");

                        sb.Append('"');
                        sb.Append(lookup.TableAlias);
                        sb.Append("\".\"");
                        sb.Append(fv.Column);
                        sb.Append('"');

                        if (!string.IsNullOrEmpty(fv.DataType))
                        {
                            sb.Append("AS ");
                            sb.Append(OracleGeneralScript.GetDataTypeSql(fv.DataType, fv.Length, fv.Precision, fv.Scale));
                            sb.Append(')');
                        }

                        if ("numeric".Equals(fv.Operator))
                        {
                            sb.Append(')');
                            sb.Append(" = ");
                            sb.Append("true".Equals(fv.Value) == true ? "1" : "0");
                        }
                        else
                        {
                            sb.Append(' ');
                            sb.Append(fv.EscapedOperator);
                            sb.Append(' ');

                            // The value is quoted unless it is numeric, judged by the filter's
                            // DataType when set and otherwise by the lookup table column's type. A
                            // column not found in the lookup table is quoted.
                            if (!string.IsNullOrEmpty(fv.DataType))
                            {
                                if (OracleDataTypeHelper.IsNumericType(fv.DataType))
                                {
                                    sb.Append(fv.Value);
                                }
                                else
                                {
                                    sb.Append('\'');
                                    sb.Append(fv.Value);
                                    sb.Append('\'');
                                }
                            }
                            else
                            {
                                var lcd = lookup.RequireLookupTableDefinition.GetColumnDefinition(fv.Column);
                                if (lcd != null)
                                {
                                    if (OracleDataTypeHelper.IsNumericType(lcd.DataType))
                                    {
                                        sb.Append(fv.Value);
                                    }
                                    else
                                    {
                                        sb.Append('\'');
                                        sb.Append(fv.Value);
                                        sb.Append('\'');
                                    }
                                }
                                else
                                {
                                    sb.Append('\'');
                                    sb.Append(fv.Value);
                                    sb.Append('\'');
                                }
                            }
                        }
                    }
                }
                
                if (filter.Type.Equals(FilterType.SubQuery))
                {
                    if (filter is not FilterSubQuery fv || !fv.DeployTime)
                        continue;

                    if (first)
                    {
                        sb.Append("WHERE ");
                        first = false;
                    }
                    else
                    {
                        sb.Append("AND ");
                    }

                    if (fv != null)
                    {

                        if(!string.IsNullOrEmpty(fv.DataType))
                            sb.Append("CAST(");

                        sb.Append('"');
                        sb.Append(lookup.TableAlias);
                        sb.Append("\".\"");
                        sb.Append(fv.Column);
                        sb.Append('"');

                        if (!string.IsNullOrEmpty(fv.DataType))
                        {
                            sb.Append("AS ");
                            sb.Append(OracleGeneralScript.GetDataTypeSql(fv.DataType, fv.Length, fv.Precision, fv.Scale));
                            sb.Append(')');
                        }
                            
                        sb.Append(' ');
                        // A subquery filter defaults to IN, and an explicit operator is written
                        // upper-cased.
                        if (string.IsNullOrEmpty(fv.EscapedOperator))
                            sb.Append("IN");
                        else
                            sb.Append(fv.EscapedOperator.ToUpperInvariant());
                        sb.Append(" (");
                        sb.Append(fv.SubQuery);
                        sb.Append(')');
                    }
                }

                if (filter.Type.Equals(FilterType.Exists))
                {
                    if (filter is not FilterExists fv || !fv.DeployTime)
                        continue;

                    if (first)
                    {
                        sb.Append("WHERE ");
                        first = false;
                    }
                    else
                    {
                        sb.Append("AND ");
                    }

                    if (fv != null)
                    {
                        if (fv.NotExists)
                            sb.Append("NOT ");

                        sb.Append("EXISTS (");
                        sb.Append(fv.SubQuery);
                        sb.Append(')');
                    }
                }

                // first turns false as soon as a filter writes WHERE. Skipped filters leave
                // through continue before this point.
                if (!first)
                {
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }
            }
        }

        writer.Indentation(false);
        sb.Append(") SRC ON (");

        i = 0;
        foreach (var criteria in lookup.Criterias)
        {
            if (i > 0)
                sb.Append(" AND ");
            sb.Append("NVL(");
            sb.Append('"');
            sb.Append("SRC");
            sb.Append('"');
            sb.Append('.');
            sb.Append('"');
            sb.Append(criteria.Column);
            sb.Append('"');
            sb.Append(", 'NULL') = ");
            sb.Append("NVL(");
            sb.Append("\"TGT\".");
            sb.Append('"');
            sb.Append(lookup.TableAlias);
            sb.Append('_');
            sb.Append(criteria.Column);
            sb.Append('"');
            sb.Append(", 'NULL')");
            i++;
        }

        sb.Append(')');

        writer.WriteLine(sb.ToString());
        sb.Clear();
        
        // WHERE TGT column IS NULL restricts the update to rows not yet filled. When a column has
        // several lookups, the first one that matches a row wins and later ones only fill what is
        // left.
        writer.WriteLine("WHEN MATCHED THEN UPDATE");

        sb.Append("SET ");
        sb.Append('"');
        sb.Append("TGT");
        sb.Append("\".\"");
        sb.Append(columnDefinition.Name);
        sb.Append("\" = \"");
        sb.Append("SRC");
        sb.Append("\".\"");

        if (!string.IsNullOrEmpty(lookup.As))
            sb.Append(lookup.As);
        else
            sb.Append(lookup.Column);
        sb.Append('"');
        
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("WHERE \"TGT\".");
        sb.Append('"');
        sb.Append(columnDefinition.Name);
        sb.Append('"');
        sb.Append(" IS NULL;");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("dbms_output.put_line('INFO: ");
        sb.Append(GetTableName(tableDef));
        sb.Append(" : ");
        sb.Append(columnDefinition.Name);
        sb.Append(" Lookup Via ");
        sb.Append(GetTableName(lookup.RequireLookupTableDefinition));
        sb.Append(" Identifiers Matched : ' || sql%rowcount);");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.WriteLine();
    }

    /// <summary>
    /// Flags as INSERT every staged row with a NULL action whose identity is not in the target. The
    /// EXISTS holds only when the row's identity is among the staged identities (restricted by
    /// AfterRows on a changeset run) MINUS those found in the target.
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
        sb.Append($" {Component.TempTableAlias}");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append($"SET \"{Component.TempTableAlias}\".\"");
        sb.Append(Component.GttActionColumn);
        sb.Append("\" = 'INSERT' WHERE EXISTS");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.WriteLine("(");
        writer.Indentation(true);

        var num = 1;

        // The inner aliases come from IntToAA(1) and IntToAA(2) directly, independent of NextAlias
        // and the table aliases.
        var alias = TableAliasUtil.IntToAA(num);

        sb.Append("SELECT ");
        sb.Append(OracleGeneralScript.GetIdentityColumns(Component, tableDef, alias));
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("FROM ");
        sb.Append(Component.GetTempTableName(tableDef));
        sb.Append(" \"");
        sb.Append(alias);
        sb.Append('"');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("WHERE ");
        sb.Append(OracleGeneralScript.GetIdentityJoined(Component, tableDef, alias, Component.TempTableAlias));

        if (Changeset != null)
        {
            sb.Append(" AND ");
            sb.Append(OracleChangesetScript.AfterRows(Component, alias));
        }

        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.WriteLine("MINUS");

        alias = TableAliasUtil.IntToAA(num + 1);

        sb.Append("SELECT ");
        sb.Append(OracleGeneralScript.GetIdentityColumns(Component, tableDef, alias));
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("FROM ");
        sb.Append(GetTableName(tableDef));
        sb.Append(" \"");
        sb.Append(alias);
        sb.Append('"');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("WHERE ");
        sb.Append(OracleGeneralScript.GetIdentityJoined(Component, tableDef, alias, Component.TempTableAlias));
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.Indentation(false);
        sb.Append($") AND \"{Component.TempTableAlias}\".\"");
        sb.Append(Component.GttActionColumn);
        sb.Append("\" IS NULL;");
        writer.WriteLine(sb.ToString());
        sb.Clear();
    }

    /// <summary>
    /// Returns false and writes nothing when no update column can trigger an update. Otherwise it
    /// flags as UPDATE each staged row with a NULL action whose update column values, joined on
    /// identity, differ from the target row's. Rows flagged INSERT are left alone, and rows
    /// identical to the target keep a NULL action, which the MERGE skips.
    /// </summary>
    private bool WriteIdentifyUpdates(ISqlWriter writer, TableDefinition tableDef)
    {
        var columns = tableDef.GetUpdateColumnDefinitions().ToArray();

        if (columns.Length == 0 || !columns.Any(u => !u.IsComputed && u.UpdateTrigger))
            return false; // No columns to update.
        
        var sb = new StringBuilder();

        sb.Append("-- IDENTIFY UPDATES : ");
        sb.Append(tableDef.Name);
        writer.WriteLine(sb.ToString());
        sb.Clear();

        sb.Append("UPDATE ");
        sb.Append(Component.GetTempTableName(tableDef));
        sb.Append($" {Component.TempTableAlias}");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append($"SET \"{Component.TempTableAlias}\".\"");
        sb.Append(Component.GttActionColumn);
        sb.Append("\" = 'UPDATE' WHERE EXISTS");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.WriteLine("(");
        writer.Indentation(true);
        var num = 1;
        var alias = TableAliasUtil.IntToAA(num);
        sb.Append("SELECT ");
        sb.Append(OracleGeneralScript.GetUpdateColumnCriteria(columns, alias, true));
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("FROM ");
        sb.Append(Component.GetTempTableName(tableDef));
        sb.Append(" \"");
        sb.Append(alias);
        sb.Append('"');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("WHERE ");
        sb.Append(OracleGeneralScript.GetIdentityJoined(Component, tableDef, alias, Component.TempTableAlias));

        if (Changeset != null)
        {
            sb.Append(" AND ");
            sb.Append(OracleChangesetScript.AfterRows(Component, alias));
        }

        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.WriteLine("MINUS");
        alias = TableAliasUtil.IntToAA(num + 1);
        sb.Append("SELECT ");
        sb.Append(OracleGeneralScript.GetUpdateColumnCriteria(columns, alias, false));
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("FROM ");
        sb.Append(GetTableName(tableDef));
        sb.Append(" \"");
        sb.Append(alias);
        sb.Append('"');
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("WHERE ");
        sb.Append(OracleGeneralScript.GetIdentityJoined(Component, tableDef, alias, Component.TempTableAlias));
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.Indentation(false);
        sb.Append($") AND \"{Component.TempTableAlias}\".\"");
        sb.Append(Component.GttActionColumn);
        sb.Append("\" IS NULL;");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        
        return true;
    }

    /// <summary>
    /// Yields this table's joins to referenced tables with a lower template Id, excluding ManyToOne
    /// joins, and only when the table's DeleteCascade is true. A null DeleteCascade counts as false
    /// and yields nothing.
    /// </summary>
    private static IEnumerable<JoinTable> CascadeJoins(TableDefinition tableDef)
    {
        var descendingTable = tableDef.RequireTable;

        foreach (var ascendingJoinTable in descendingTable.JoinTables.Where(jtb => descendingTable.Id > jtb.RequireReferenceTable.RequireTable.Id))
        {
            if (!ascendingJoinTable.Relationship.Equals(Relationship.ManyToOne))
            {
                if (descendingTable.DeleteCascade.GetValueOrDefault())
                    yield return ascendingJoinTable;
            }
        }
    }

    /// <summary>
    /// Checks that each staged row's alternative key matches at most one target row. A table with a
    /// transient primary key is matched by its alternative key, so when more than one target row
    /// carries the key, which row is meant cannot be told. Failing before the script changes
    /// anything is better than a script guessing.
    /// </summary>
    protected void WriteAlternativeKeyCheck(int tableId, ISqlWriter writer, ISqlComponent component, IDbConnection conn, Dictionary<int, DataTable> readRows)
    {
        var tableDef = TableFor(tableId);

        if (!tableDef.RequireTable.InsertEnabled && !tableDef.RequireTable.UpdateEnabled && !tableDef.DeleteEnabled)
            return;

        // Only tables with a transient primary key and alternative keys are checked, the same
        // condition under which ProcessTable resolves keys by MERGE.
        var altKeys = tableDef.GetAlternativeKeyDefinitions();
        if (altKeys.Length == 0 || !tableDef.GetPrimaryKeyDefinitions().Any(pk => pk.Transient))
            return;

        var rows = RowDataSource != null
            ? RowDataSource.GetTableData(tableDef, component, false)
            : FillDataTable(OracleQueryHelper.GetTableDataQuery(tableDef, component, false, true), conn);

        // Stored so that ProcessTable stages exactly these rows instead of reading the table
        // again.
        readRows[tableId] = rows;

        if (altKeys.Any(k => !rows.Columns.Contains(k.Name)))
            return; // A key column is not in the read rows, so there is nothing to count.

        // Each staged row with a complete alternative key becomes one inline row of values, each
        // escaped for its key column and aliased to the key name. Rows missing any key value are
        // not checked.
        var keyRows = rows.Rows.Cast<DataRow>()
            .Where(row => altKeys.All(k => !row.IsNull(k.Name)))
            .Select(row => string.Join(", ", altKeys.Select(k => OracleGeneralScript.ToEscapedString(row[k.Name], k) + " AS \"" + k.Name + "\"")))
            .ToList();

        if (keyRows.Count == 0)
            return; // No row holds a complete alternative key.

        var targetName = OracleGeneralScript.GetQualifiedName(tableDef);
        var stagedKey = string.Join(", ", altKeys.Select(k => "\"DS_S\".\"" + k.Name + "\""));
        var matchOn = string.Join(" AND ", altKeys.Select(k => $"\"DS_S\".\"{k.Name}\" = \"DS_T\".\"{k.Name}\""));
        // Builds the message text for a key. Example: keys CODE and REGION with values A and 3
        // give "CODE = A, REGION = 3".
        var concatenated = string.Join(" || ', ' || ", altKeys.Select(k => $"'{k.Name.Replace("'", "''")} = ' || TO_CHAR(\"DS_S\".\"{k.Name}\")"));

        writer.WriteLine("-- Check " + Component.GetTempTableName(tableDef) + " Alternative Keys Identify One Row");
        writer.WriteLine("DECLARE");
        writer.Indentation(true);
        writer.WriteLine("v_key VARCHAR2(4000);");
        writer.Indentation(false);
        writer.WriteLine("BEGIN");
        writer.Indentation(true);
        writer.WriteLine("SELECT MIN(\"DS_KEY\") INTO v_key FROM (");
        writer.Indentation(true);
        writer.WriteLine("SELECT " + concatenated + " AS \"DS_KEY\"");
        writer.WriteLine("FROM (");
        writer.Indentation(true);
        // Each inline row is written as SELECT <values> FROM DUAL followed by UNION ALL, except
        // the last one.
        for (int i = 0; i < keyRows.Count; i++)
            writer.WriteLine("SELECT " + keyRows[i] + " FROM DUAL" + (i < keyRows.Count - 1 ? " UNION ALL" : string.Empty));
        writer.Indentation(false);
        writer.WriteLine(") \"DS_S\"");
        // LEFT JOIN keeps staged rows with no target match, each counted once. Grouping by the
        // staged key then counts target matches per key, so two target rows sharing a key give 2.
        // Two staged rows with the same key also reach 2 and raise the error.
        writer.WriteLine("LEFT JOIN " + targetName + " \"DS_T\" ON " + matchOn);
        writer.WriteLine("GROUP BY " + stagedKey);
        writer.WriteLine("HAVING COUNT(1) > 1);");
        writer.Indentation(false);
        // MIN picks one offending key for the message, and NULL means no key was counted more than
        // once.
        writer.WriteLine("IF v_key IS NOT NULL THEN");
        writer.Indentation(true);
        writer.WriteLine("RAISE_APPLICATION_ERROR(-20003, 'Table " + targetName.Replace("'", "''") + " : more than one row holds ' || v_key || ', so which row each change means cannot be told. Make the key unique, or correct the template''s alternative key, then deploy again.');");
        writer.Indentation(false);
        writer.WriteLine("END IF;");
        writer.Indentation(false);
        writer.WriteLine("END;");
        writer.WriteLine();
    }

    /// <summary>
    /// Checks that each staged changeset row's alternative key matches at most one target row.
    /// When more than one target row carries the key, which row the change means cannot be told,
    /// and the merge's matched branch would apply the change to every one of those rows. Failing
    /// before the script runs, with nothing changed, is better than a script guessing - the same
    /// reasoning as <see cref="WriteAlternativeKeyCheck"/>.
    /// </summary>
    private void WriteChangesetKeyCheck(ISqlWriter writer, TableDefinition tableDef, ColumnDefinition[] altKeys, ChangesetStaging changeset)
    {
        var stagedName = Component.GetTempTableName(tableDef);
        var targetName = OracleGeneralScript.GetQualifiedName(tableDef);

        // Counts the matching target rows per staged row, keeping each row's own key for the message.
        var matchOnEachKey = string.Join(" AND ", altKeys.Select(k => $"\"DS_S\".\"{k.Name}\" = \"DS_T\".\"{k.Name}\""));
        var keyOfStaged = string.Join(" || ', ' || ", altKeys.Select(k => $"'{k.Name} = ' || TO_CHAR(\"DS_S\".\"{k.Name}\")"));
        // The work item and target name are embedded in a string literal, so their single quotes
        // are doubled.
        var workItem = (changeset.WorkItem + " : " + targetName).Replace("'", "''");

        writer.WriteLine("-- Changeset keys held by more than one row of " + targetName);
        writer.WriteLine("DECLARE");
        writer.Indentation(true);
        writer.WriteLine("v_key VARCHAR2(4000);");
        writer.Indentation(false);
        writer.WriteLine("BEGIN");
        writer.Indentation(true);

        // A correlated count per staged row, with MIN picking one offending key or NULL. This
        // reads the staged table at run time without an AfterRows filter, so before rows are
        // checked too.
        writer.WriteLine($"SELECT MIN({keyOfStaged}) INTO v_key FROM {stagedName} \"DS_S\"");
        writer.WriteLine($"WHERE (SELECT COUNT(1) FROM {targetName} \"DS_T\" WHERE {matchOnEachKey}) > 1;");

        writer.WriteLine("IF v_key IS NOT NULL THEN");
        writer.Indentation(true);
        // ERROR is printed before raising -20002 so the conflict also shows in the output.
        writer.WriteLine("dbms_output.put_line('ERROR: Changeset Conflict : " + targetName.Replace("'", "''") + " : Key : ' || v_key);");
        writer.WriteLine("RAISE_APPLICATION_ERROR(-20002, 'Changeset " + workItem + " : more than one target row holds ' || v_key || ', so which row the change means cannot be told. Make the key unique in the target, then deploy again.');");
        writer.Indentation(false);
        writer.WriteLine("END IF;");
        writer.Indentation(false);
        writer.WriteLine("END;");
        writer.WriteLine();
    }

    /// <summary>
    /// Writes one INSERT ... SELECT that adds rows flagged DELETE to the staged table. They hold
    /// the keys of target rows in the template's scope that are not staged, or on a changeset run
    /// the rows the changeset records as deleted, plus, with DeleteCascade, target rows whose
    /// referenced row is being deleted. Oracle gives MINUS, INTERSECT and UNION equal precedence
    /// and evaluates them left to right, so the result is (scope MINUS or INTERSECT staged) UNION
    /// each cascade part.
    /// </summary>
    private void WriteIdentifyDeletes(ISqlWriter writer, TableDefinition tableDef, ISqlComponent itemComponent)
    {
        var sb = new StringBuilder();

        sb.Append("-- IDENTIFY DELETES : ");
        sb.Append(tableDef.Name);
        writer.WriteLine(sb.ToString());
        sb.Clear();

        var primaryKeys = new List<string>();

        sb.Append("INSERT INTO ");
        sb.Append(Component.GetTempTableName(tableDef));
        sb.Append(" (");

        foreach (var pk in tableDef.GetPrimaryKeyDefinitions())
        {
            if (!primaryKeys.Contains(pk.Name))
                primaryKeys.Add(pk.Name);
        }

        // Unless the table is identified by its own key, alternative key columns are added,
        // skipping any that are already primary keys.
        if (!OracleGeneralScript.IdentifiedByOwnKey(Component, tableDef))
        {
            foreach (var altKey in tableDef.GetAlternativeKeyDefinitions())
            {
                if (!primaryKeys.Contains(altKey.Name))
                    primaryKeys.Add(altKey.Name);
            }
        }


        bool first = true;

        // Sorted once, case-insensitively. The column list and every SELECT below walk this same
        // list, so their positions line up.
        primaryKeys.Sort(StringComparer.OrdinalIgnoreCase);

        foreach (var pk in primaryKeys)
        {
            if (!first)
                sb.Append(", ");
            sb.Append('"');
            sb.Append(pk);
            sb.Append('"');
            first = false;
        }
        
        if (!first)
            sb.Append(", ");

        sb.Append('"');
        sb.Append(Component.GttActionColumn);
        sb.Append('"');

        sb.Append(')');
        writer.WriteLine(sb.ToString());
        sb.Clear();

        sb.Append("SELECT ");

        first = true;

        foreach (var pk in primaryKeys)
        {
            if (!first)
                sb.Append(", ");
            sb.Append('"');
            sb.Append(tableDef.Alias);
            sb.Append("\".\"");
            sb.Append(pk);
            sb.Append('"');
            first = false;
        }
        
        if (!first)
            sb.Append(", ");
        
        sb.Append("'DELETE'");

        writer.WriteLine(sb.ToString());
        sb.Clear();

        sb.Append("FROM ");
        sb.Append(GetTableName(tableDef));
        sb.Append(" \"");
        sb.Append(tableDef.Alias);
        sb.Append('"');
        writer.WriteLine(sb.ToString());
        sb.Clear();

        // Non-ManyToOne joins, with the filters below, limit the target rows to the template's
        // scope.
        foreach(var joinTable in tableDef.RequireTable.JoinTables)
        {
            if (!joinTable.Relationship.Equals(Relationship.ManyToOne))
            {
                sb.Append(OracleQueryHelper.ProcessJoinTable(tableDef, joinTable).Trim());
                
                writer.WriteLine(sb.ToString());
                sb.Clear();
            }
        }
        
        // From here on first means a WHERE has been written. The first criterion has its first
        // four characters replaced by WHERE, and later criteria are appended with a leading space.
        first = false;

        if (tableDef.Table != null)
        {
            foreach (var filter in tableDef.Table.Filters)
            {
                if (!first)
                {
                    
                    var filteredSql = OracleQueryHelper.GetFilterCriterion(tableDef, filter).Trim();
                    sb.Append("WHERE ");
                    sb.Append(filteredSql.Substring(4));
                    first = true;
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    var filteredSql = OracleQueryHelper.GetFilterCriterion(tableDef, filter);
                    if (!filteredSql.StartsWith(" "))
                        sb.Append(' ');
                    sb.Append(filteredSql);
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }
            }
        }

        foreach (var joinTable in tableDef.RequireTable.JoinTables)
        {
            if (!joinTable.Relationship.Equals(Relationship.ManyToOne))
            {
                if (!first)
                {
                    var filteredSql = OracleQueryHelper.ProcessJoinFilter(joinTable).Trim();
                    sb.Append("WHERE ");
                    sb.Append(filteredSql.Substring(4));
                    first = true;
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    var filteredSql = OracleQueryHelper.ProcessJoinFilter(joinTable);
                    if (!filteredSql.StartsWith(" "))
                        sb.Append(' ');
                    sb.Append(filteredSql);
                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                }
            }
        }

        if (sb.Length > 0)
        {
            writer.WriteLine(sb.ToString());
            sb.Clear();
        }

        // Against a changeset the target rows are intersected with the rows the changeset records
        // as deleted; otherwise the staged rows are subtracted from the target rows.
        var changesetRun = Changeset != null;
        // On a changeset run the key columns are read through the DS_BEFORE alias, and DeletedRows
        // supplies the FROM text that follows the staged table's name.
        var subtrahendAlias = changesetRun ? "DS_BEFORE" : Component.TempTableAlias;

        writer.WriteLine(changesetRun ? "INTERSECT" : "MINUS");
        sb.Append("SELECT ");

        first = true;

        foreach (var pk in primaryKeys)
        {
            if (!first)
                sb.Append(", ");
            sb.Append('"');
            sb.Append(subtrahendAlias);
            sb.Append("\".\"");
            sb.Append(pk);
            sb.Append('"');
            first = false;
        }
        
        if (!first)
            sb.Append(", ");
        
        sb.Append("'DELETE'");

        writer.WriteLine(sb.ToString());
        sb.Clear();

        sb.Append("FROM ");
        sb.Append(Component.GetTempTableName(tableDef));
        sb.Append(' ');
        sb.Append(changesetRun ? OracleChangesetScript.DeletedRows(Component, tableDef) : "\"" + Component.TempTableAlias + "\"");

        foreach (var joinTable in tableDef.RequireTable.JoinTables)
        {
            // Cascade part: for each non-ManyToOne join to a table with a lower Id, when
            // DeleteCascade is true, target rows joined to that referenced table's staged rows
            // flagged DELETE are added with UNION. This finds rows only if the referenced table's
            // delete rows were staged earlier in the script.
            if (tableDef.RequireTable.Id > joinTable.RequireReferenceTable.RequireTable.Id)
            {
                var descendingTable = tableDef.RequireTable;

                var cascadeDelete = (descendingTable.DeleteCascade.HasValue && descendingTable.DeleteCascade.Value);

                if (!joinTable.Relationship.Equals(Relationship.ManyToOne) && cascadeDelete)
                {
                    if (sb.Length > 0)
                    {
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                    }

                    writer.WriteLine("UNION");
                    sb.Append("SELECT ");

                    first = true;

                    foreach (var pk in primaryKeys)
                    {
                        if (!first)
                            sb.Append(", ");
                        sb.Append('"');
                        sb.Append(tableDef.Alias);
                        sb.Append("\".\"");
                        sb.Append(pk);
                        sb.Append('"');
                        first = false;
                    }
        
                    if (!first)
                        sb.Append(", ");

                    sb.Append("'DELETE'");

                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("FROM ");
                    sb.Append(GetTableName(tableDef));
                    sb.Append(" \"");
                    sb.Append(tableDef.Alias);
                    sb.Append('"');
                    writer.WriteLine(sb.ToString());
                    sb.Clear();

                    sb.Append("INNER JOIN ");
                    sb.Append(Component.GetTempTableName(joinTable.RequireReferenceTable));
                    sb.Append($" \"{joinTable.RequireReferenceTable.Alias}\"");
                    sb.Append(" ON ");

                    var i = 0;

                    foreach (var column in joinTable.JoinColumns)
                    {
                        if (i > 0)
                            sb.Append(" AND ");
                        sb.Append('"');
                        sb.Append(joinTable.RequireReferenceTable.Alias);
                        sb.Append('"');
                        sb.Append('.');
                        sb.Append('"');
                        sb.Append(column.ReferenceColumn);
                        sb.Append('"');
                        sb.Append(" = ");
                        sb.Append('"');
                        sb.Append(tableDef.Alias);
                        sb.Append('"');
                        sb.Append('.');
                        sb.Append('"');
                        sb.Append(column.Column);
                        sb.Append('"');
                        i++;
                    }

                    writer.WriteLine(sb.ToString());
                    sb.Clear();
                    sb.Append("WHERE ");
                    sb.Append('"');
                    sb.Append(joinTable.RequireReferenceTable.Alias);
                    sb.Append('"');
                    sb.Append($".\"{Component.GttActionColumn}\" = 'DELETE'");
                }
            }
        }

        // The statement's last line is still in sb, so the closing semicolon goes onto it.
        if (sb.Length > 0)
        {
            sb.Append(';');
            writer.WriteLine(sb.ToString());
            sb.Clear();
        }
    }

    /// <summary>
    /// Reads one column of a row as T. Derived classes decide how values are converted.
    /// </summary>
    protected abstract T GetField<T>(DataRow dataRow, string column);

    protected abstract IEnumerable<DataRow> AsEnumerable(DataTable dataTable);

    /// <summary>
    /// Builds and runs one query on the lookup table for the selected values that are not yet
    /// substitution keys. Each result row holds a hash of its criteria columns (HASHBYTES), the
    /// lookup column and the criteria columns. The hash depends only on the criteria values, so
    /// rows with equal criteria share a hash. Returns an empty table without querying when no value
    /// qualifies.
    /// </summary>
    private DataTable XpathLookupResults(IDbConnection conn, string xpathSelect, string xpathType, string? schema, Lookup lookup, XDocument xmldoc, XmlSubstitutionResult xmlsubs)
    {
        var parameters = false;
        var sb = new StringBuilder();
        // The criteria columns are joined with || into one string before hashing, and the hash is
        // cast to VARCHAR2(32).
        sb.Append("SELECT CAST(DBMS_CRYPTO.HASH(UTL_I18N.STRING_TO_RAW(");

        var i = 0;
        foreach (var criteria in lookup.Criterias)
        {
            if (i > 0)
                sb.Append(" || ");
            sb.Append('"');
            sb.Append(criteria.Column);
            sb.Append('"');
            i++;
        }

        sb.Append("),2) AS VARCHAR2(32)) AS HASHBYTES, ");
        sb.Append('"');
        sb.Append(lookup.Column);
        sb.Append('"');

        foreach (var criteria in lookup.Criterias)
        {
            sb.Append(", ");
            sb.Append('"');
            sb.Append(criteria.Column);
            sb.Append('"');
        }

        sb.Append(" FROM ");
        var tableSchema = schema;
        // The owning table's schema wins; the lookup's own schema is used only when the former is
        // empty.
        if (string.IsNullOrEmpty(tableSchema))
            tableSchema = lookup.Schema;

        if (!string.IsNullOrEmpty(tableSchema))
        {
            sb.Append('"');
            sb.Append(tableSchema);
            sb.Append("\".");
        }

        sb.Append('"');
        sb.Append(lookup.Table);
        sb.Append('"');
        sb.Append(" WHERE ");
        sb.Append('"');
        sb.Append(lookup.Column);
        sb.Append('"');
        sb.Append(" IN (");

        DatabaseTable? databaseTable;
        // Temporary lookup table names use the template declaration. An unresolved lookup table
        // throws here rather than running a query.
        if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("@"))
            databaseTable = LoadTempDatabaseTable(lookup.Table);
        else
            databaseTable = _databaseModelService.LoadDatabaseTable(conn, tableSchema, lookup.Table);

        if (databaseTable == null)
            throw new InvalidOperationException(
                $"Lookup table '{lookup.Table}' on column '{lookup.Column}' was not resolved, so its values cannot be looked up.");

        // Matching the column ignoring case decides whether values are numeric. A column that is
        // not found is treated as text.
        var tableColumn = databaseTable.Columns.Where(cc => cc.Name.Equals(lookup.Column, StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
        var numeric = false;
        if (tableColumn != null)
        {
            numeric = OracleDataTypeHelper.IsNumericType(tableColumn.DataType);
        }

        i = 0;
        var result = (IEnumerable)xmldoc.XPathEvaluate(xpathSelect);
        if ("Attribute".Equals(xpathType))
        {
            foreach (XAttribute attribute in result)
            {
                if (!string.IsNullOrEmpty(attribute.Value) && !xmlsubs.ContainsKey(attribute.Value))
                {
                    // For a numeric column, values that Double.TryParse rejects under the current
                    // culture are left out of the IN list. Text values are quoted with single
                    // quotes doubled; example: O'Brien becomes 'O''Brien'.
                    if (!numeric || Double.TryParse(attribute.Value, out _))
                    {
                        if (i > 0)
                            sb.Append(", ");

                        if (!numeric)
                            sb.Append('\'');

                        sb.Append(numeric ? attribute.Value : attribute.Value.Replace("'", "''"));

                        if (!numeric)
                            sb.Append('\'');

                        parameters = true;
                        i++;
                    }
                }
            }
        }
        else if ("Element".Equals(xpathType))
        {
            var results = result.Cast<object>().ToArray();

            foreach (var element in results.OfType<XElement>())
            {
                if (element != null)
                {
                    foreach (var text in element.Nodes().OfType<XText>())
                    {
                        if (!string.IsNullOrEmpty(text.Value) && !xmlsubs.ContainsKey(element.Value))
                        {
                            if (!numeric || Double.TryParse(text.Value, out _))
                            {
                                if (i > 0)
                                    sb.Append(", ");

                                if (!numeric)
                                    sb.Append('\'');

                                sb.Append(numeric ? text.Value : text.Value.Replace("'", "''"));

                                if (!numeric)
                                    sb.Append('\'');

                                parameters = true;
                                i++;
                            }
                        }
                    }
                }
            }

            foreach (var text in results.OfType<XText>())
            {
                if (text != null && !string.IsNullOrEmpty(text.Value) && !xmlsubs.ContainsKey(text.Value))
                {
                    if (!numeric || Double.TryParse(text.Value, out _))
                    {
                        if (i > 0)
                            sb.Append(", ");

                        if (!numeric)
                            sb.Append('\'');

                        sb.Append(numeric ? text.Value : text.Value.Replace("'", "''"));

                        if (!numeric)
                            sb.Append('\'');

                        parameters = true;
                        i++;
                    }
                }
            }
        }

        sb.Append(')');

        var rc = new DataTable();

        // When no value qualified, the IN list would be empty, so the query is skipped and an
        // empty table is returned.
        if (parameters)
            rc = RowDataSource != null ? RowDataSource.ExecuteQuery(sb.ToString()) : FillDataTable(sb.ToString(), conn);

        return rc;
    }
    
    /// <summary>
    /// Builds a DatabaseTable from the template declaration with the given name, matched ignoring
    /// case, and caches it under the exact name string. Null column names and data types become
    /// empty strings. An undeclared name returns null and is not cached, so each later call
    /// searches again.
    /// </summary>
    private DatabaseTable? LoadTempDatabaseTable(string name)
    {
        if (_tempDatabaseTableDictionary.TryGetValue(name, out var cached))
            return cached;

        var tempTable = Component.TableDefinitions
            .FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        if (tempTable == null)
        {
            Log.LogDebug("No <TempTable> declaration found for '{Name}'", name);
            return null;
        }

        var table = new DatabaseTable { TableName = tempTable.Name };

        foreach (var col in tempTable.Columns)
        {
            table.Columns.Add(new DatabaseColumn
            {
                Name = col.Name ?? string.Empty,
                DataType = col.DataType ?? string.Empty,
                Length = col.Length,
                Precision = col.Precision,
                Scale = col.Scale
            });
        }

        _tempDatabaseTableDictionary.TryAdd(name, table);
        return table;
    }
    
    /// <summary>
    /// Checks changeset support as a whole. Must run before any output is produced.
    /// </summary>
    protected void RequireChangesetSupport(ChangesetStaging? changeset, bool deleting, bool structureOnly = false)
    {
        // A null changeset throws ArgumentNullException before any other check.
        ArgumentNullException.ThrowIfNull(changeset);

        var workItem = changeset.WorkItem;

        // A changeset is rows: neither a delete script nor a structure-only one means anything for it.
        if (deleting)
            throw new ScriptingException("Changeset " + workItem
                + " has no delete script: it deletes only the rows it records as deletes");

        if (structureOnly)
            throw new ScriptingException("Changeset " + workItem
                + " has no structure-only script: a changeset is rows, and a script without its data has none");

        // Template shapes a changeset cannot be applied to.
        var refused = ChangesetSupport.Refusals(Component, DatabaseVendor.Oracle);
        // Every refusal is reported together in one message, joined by "; ".
        if (refused.Count > 0)
            throw new ScriptingException("Changeset " + workItem + " cannot be applied: " + string.Join("; ", refused));

        // A changeset edits rows the template already moves: changes to a table the template does
        // not deploy, or deletes where it does not delete, would not be applied.
        var templateName = ((BaseTemplate)Component).FileName ?? Component.Name ?? "the template";

        // Reads TableDictionary, so Initialize must already have run. Tables with no staged
        // changes, and tables that did not load, are skipped.
        foreach (var table in Component.Tables)
        {
            var staged = changeset.CountsFor(table.Id);

            if (staged.Total == 0)
                continue;

            if (!TableDictionary.TryGetValue(table.Id, out var tableDef))
                continue;

            // Example: a changeset with staged rows for a table that neither inserts, updates nor
            // deletes is refused, even when all the rows are inserts.
            if (!table.InsertEnabled && !table.UpdateEnabled && !tableDef.DeleteEnabled)
                throw new ScriptingException(
                    $"Changeset {workItem} changes table '{table.TableName}', which template '{templateName}' does not deploy");

            if (staged.Deletes > 0 && !tableDef.DeleteEnabled)
                throw new ScriptingException(
                    $"Changeset {workItem} deletes {staged.Deletes} row(s) of table '{table.TableName}', " +
                    $"which template '{templateName}' does not delete from");
        }
    }

    /// <summary>
    /// Forwards every argument in order to the abstract overload, adding isRollbackScript set to
    /// false.
    /// </summary>
    public void GenerateScript(ISqlWriter writer, ISqlComponent component, IDbConnection conn, bool deleteMode, bool deleteAll, CancellationToken cancellationToken)
    {
        GenerateScript(writer, component, conn, deleteMode, deleteAll, false, cancellationToken);
    }

    /// <summary>
    /// Empties the staged table of a delete-enabled table. Tables without deletes are left as they
    /// are.
    /// </summary>
    protected void ProcessCleanUp(int tableId, ISqlWriter writer)
    {
        var tableDefinition = TableFor(tableId);

        if (!tableDefinition.DeleteEnabled)
            return;

        var sb = new StringBuilder();
        sb.Append("-- CLEAN UP : ");
        sb.Append(Component.GetTempTableName(tableDefinition));
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("DELETE FROM ");
        sb.Append(Component.GetTempTableName(tableDefinition));
        sb.Append(';');
        writer.WriteLine(sb.ToString());
        sb.Clear();
    }

    /// <summary>
    /// Deletes target rows that GetMergeOnJoin matches to staged rows flagged DELETE. It runs when
    /// the table deletes or deleteMode is set; even in deleteMode only rows flagged DELETE in the
    /// staged table are removed.
    /// </summary>
    protected void ProcessDelete(int tableId, ISqlWriter writer, bool deleteMode)
    {
        var tableDefinition = TableFor(tableId);

        if (!tableDefinition.DeleteEnabled && !deleteMode)
            return;


        var sb = new StringBuilder();

        sb.Append("-- DELETE : ");
        sb.Append(GetTableName(tableDefinition));
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("DELETE FROM ");
        sb.Append(GetTableName(tableDefinition));
        sb.Append(" \"TGT\"");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.WriteLine("WHERE EXISTS (");
        writer.Indentation(true);
        sb.Append("SELECT 1 FROM ");
        sb.Append(Component.GetTempTableName(tableDefinition));
        sb.Append(" \"SRC\"");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("WHERE \"SRC\".\"");
        sb.Append(Component.GttActionColumn);
        sb.Append("\" = 'DELETE'");
        writer.WriteLine(sb.ToString());
        sb.Clear();
        sb.Append("AND ");
        sb.Append(OracleGeneralScript.GetMergeOnJoin(tableDefinition, "SRC", "TGT"));
        writer.WriteLine(sb.ToString());
        sb.Clear();
        writer.Indentation(false);
        writer.WriteLine(");");
    }
    
    /// <summary>
    /// Passes a null writer to the abstract overload. CaptureData calls this form and its teardown
    /// counterpart.
    /// </summary>
    protected void ProcessSetups(List<StateSetUp> setups, IDbConnection conn)
    {
        ProcessSetups(null, setups, conn);
    }

    protected void ProcessTearDowns(List<StateTearDown> teardowns, IDbConnection conn)
    {
        ProcessTearDowns(null, teardowns, conn);
    }

    /// <summary>
    /// Throws InvalidOperationException for a table that is not loaded, using the WhyUnreadable
    /// reason when one was recorded and otherwise a message naming the Id and the template.
    /// </summary>
    protected TableDefinition TableFor(int tableId)
    {
        if (!TableDictionary.TryGetValue(tableId, out var tableDefinition))
        {
            throw new InvalidOperationException(_unreadableTables.TryGetValue(tableId, out var reason)
                ? reason
                : $"Table {tableId} of template '{Component.Name}' was not loaded.");
        }

        return tableDefinition;
    }

    /// <summary>
    /// Says why a table could not be loaded, and against which database, rather than only that it
    /// was missed.
    /// </summary>
    internal static string WhyUnreadable(IDbConnection conn, string? schema, string tableName)
    {
        // Example: schema "HR" and table "EMP" give "HR.EMP"; with no schema the reference is just
        // "EMP".
        var reference = string.IsNullOrEmpty(schema) ? tableName : schema + "." + tableName;
        var against = $"Table '{reference}' in database '{conn.Database}'";

        // Reads as: the table name is not plain, or a schema is given and is not plain. Such names
        // are not probed, because the probe writes them unquoted into SQL.
        if (!IsPlainIdentifier(tableName) || !string.IsNullOrEmpty(schema) && !IsPlainIdentifier(schema))
        {
            return against + " was not found, or this user may not read it.";
        }

        try
        {
            using var command = conn.CreateCommand();
            // WHERE 1 = 0 returns no rows, so the probe only tests whether the table can be opened
            // by this user.
            command.CommandText = "SELECT * FROM " + reference + " WHERE 1 = 0";
            using var _ = command.ExecuteReader();

            // The table opened, so the failure lies in reading its column model rather than in
            // access.
            return against + " can be read, but its columns could not be.";
        }
        catch (Exception e)
        {
            // The provider's exception message explains why the table could not be read.
            return against + " could not be read: " + e.Message;
        }
    }

    /// <summary>
    /// Whether the name is a plain identifier that may be written unquoted into the probe query.
    /// </summary>
    private static bool IsPlainIdentifier(string identifier)
    {
        // Non-empty, and every character is a letter, digit, '#', '$' or '_'. IsLetterOrDigit also
        // accepts non-ASCII letters. "MY_TAB$1" passes, while "MY TAB" and "A.B" fail.
        return identifier.Length > 0
               && identifier.All(c => char.IsLetterOrDigit(c) || c is '#' or '$' or '_');
    }

    public void GetGlobalTempTableScript(ISqlWriter writer)
    {
        foreach (var table in Component.Tables)
        {
            // TableFor throws for any table that did not load, even when PttTablePrefix is set and
            // nothing would be written for it.
            var tableDef = TableFor(table.Id);

            // If Prefix is used the component must contain every temp table/view used by every template component. 
            if (string.IsNullOrEmpty(Component.PttTablePrefix))
                OracleGeneralScript.WriteTempTable(writer, Component, tableDef);
        }
    }
    
    /// <summary>
    /// Depth-first: nested xpaths are initialized before this xpath's own lookups.
    /// </summary>
    private void InitializeXpathColumn(IDbConnection conn, string schema, XmlColumnXpath xpathColumn)
    {
        foreach (var childXpath in xpathColumn.Xpaths)
        {
            InitializeXpathColumn(conn, schema, childXpath);
        }

        foreach (var lookup in xpathColumn.Lookups)
        {
            InitializeLookup(conn, schema, lookup);
        }
    }

    /// <summary>
    /// Resolves a lookup's table and builds its LookupTableDefinition. The schema is used only with
    /// IncludeSchema, the lookup's own schema taking precedence over the table's. A blank alias is
    /// filled from NextAlias, and lengths below 1 are copied from the lookup table's columns.
    /// </summary>
    private void InitializeLookup(IDbConnection conn, string? tableSchema, Lookup lookup)
    {
        string? lookupTableSchema = null;

        if (Component.IncludeSchema)
        {
            if (!string.IsNullOrEmpty(lookup.Schema))
                lookupTableSchema = lookup.Schema;
            else
                lookupTableSchema = tableSchema;
        }

        DatabaseTable? lookupDatabaseTable;
        
        // A name starting with TempTableAlias + "_" first tries the template's declaration, then
        // the database under the name with its first four characters removed.
        if (lookup.Table.StartsWith(Component.TempTableAlias + "_"))
        {
            lookupDatabaseTable = LoadTempDatabaseTable(lookup.Table);
            if (lookupDatabaseTable == null && lookup.Table.StartsWith(Component.TempTableAlias + "_"))
                lookupDatabaseTable = _databaseModelService.LoadDatabaseTable(conn, lookupTableSchema,  lookup.Table.Substring(4));
        }
        else
        {
            lookupDatabaseTable = _databaseModelService.LoadDatabaseTable(conn, lookupTableSchema, lookup.Table);
        }

        // An unresolved lookup table is only logged here, and LookupTableDefinition is left unset.
        if (lookupDatabaseTable == null)
        {
            Log.LogWarning(
                "Lookup table '{Table}' on column '{Column}' could not be resolved (no <TempTable> declaration and no matching database object); its join cannot be built and script generation for this component will fail",
                lookup.Table, lookup.Column);
        }

        if (lookupDatabaseTable != null)
        {
            if (string.IsNullOrWhiteSpace(lookup.Alias))
                lookup.Alias = NextAlias;

            lookup.LookupTableDefinition = new TableDefinition(lookup.Alias, lookupTableSchema, lookupDatabaseTable);

            // A Length below 1 counts as unset and is filled from the lookup table column of the
            // same name, when that column exists.
            if (lookup.Length < 1)
            {
                var lookupColumnDef = lookup.LookupTableDefinition.GetColumnDefinition(lookup.Column);
                if (lookupColumnDef != null)
                    lookup.Length = lookupColumnDef.Length;
            }

            foreach (var criteria in lookup.Criterias)
            {
                if (criteria.Length < 1)
                {
                    var lookupColumnDef = lookup.LookupTableDefinition.GetColumnDefinition(criteria.Column);
                    if (lookupColumnDef != null)
                        criteria.Length = lookupColumnDef.Length;
                }
            }
        }
    }

    /// <summary>
    /// Writes the table as "schema"."name", or as "name" alone when the schema is empty. Example:
    /// schema HR and name EMP give "HR"."EMP".
    /// </summary>
    private static string GetTableName(TableDefinition tableDef)
    {
        var sb = new StringBuilder();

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
}

using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using EldeTia.Common;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Database.Utils;
using EldeTia.LicenseManager;
using EldeTia.Oracle.Scripting.Extensions;
using EldeTia.Oracle.Scripting.Helpers;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;

namespace EldeTia.Oracle
{
    public abstract class OracleBaseDataScript
    {
        /// <summary>
        /// One logger shared by every instance; the warnings written here report tables that did
        /// not resolve, joins that were skipped and XML values that would not parse.
        /// </summary>
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keyed by the template object itself, so every instance built over the same DataTemplate
        /// shares one alias counter and one Done flag. A ConditionalWeakTable holds its keys
        /// weakly, so an entry goes away with its template instead of keeping the template alive.
        /// </summary>
        private static readonly ConditionalWeakTable<DataTemplate, AliasAssignment> AliasAssignments = new();

        /// <summary>
        /// Where the alias counter stands, and whether every alias that counter could assign is in hand.
        /// </summary>
        private sealed class AliasAssignment
        {
            /// <summary>The aliases handed out so far.</summary>
            public int Given { get; set; }

            /// <summary>
            /// No further alias can be assigned.
            /// </summary>
            public bool Done { get; set; }
        }

        /// <summary>
        /// Upper bound on the length of the count variables NotFoundVariable builds, the '_rc'
        /// suffix included.
        /// </summary>
        private const int MaxVariableLength = 30;

        /// <summary>
        /// Reads the definitions of real database tables for Resolve, InitializeLookup and
        /// XpathLookupResults; temp table names are answered from the template's declarations
        /// instead.
        /// </summary>
        private readonly IDatabaseModelService _databaseModelService;
        /// <summary>
        /// Resolved tables keyed by the template table's Id. An Id missing here did not load, and
        /// TableFor then throws with the reason from _unreadableTables when one was recorded.
        /// Resolve replaces any entry it finds for the same Id.
        /// </summary>
        protected readonly Dictionary<int, TableDefinition> TableDictionary = new();
        // A table this component names that will not resolve, with the reason. Held until that table is
        // asked for, so it cannot fail components that never use it; used for the warning and the error both.
        private readonly Dictionary<int, string> _unreadableTables = new();
        /// <summary>
        /// Definitions built from the template's temp table declarations, cached under the exact
        /// name they were asked for, so each declaration is converted once per instance and name.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseTable> _tempDatabaseTableDictionary = new();

        /// <summary>
        /// Component.Schema when that is set; it stands in for tables that give no schema of their
        /// own, and is used only when the template includes schemas.
        /// </summary>
        private string _defaultSchema = string.Empty;
        protected string DataSource = string.Empty;
        protected string Database = string.Empty;
        /// <summary>
        /// The template this instance scripts. Resolve writes aliases, join table definitions and
        /// lookup definitions into its objects, so other instances over the same template see them
        /// too.
        /// </summary>
        protected readonly DataTemplate Component;

        /// <summary>
        /// When set, table rows, XML substitutions and XPath lookup queries come from this source
        /// instead of queries on the connection, and its changeset switches the script into
        /// changeset mode.
        /// </summary>
        public IRowDataSource? RowDataSource { get; set; }
        /// <summary>
        /// Non-null only when a row source with a changeset is attached; every 'after rows' filter,
        /// changeset key check and INTERSECT-based delete in the script depends on it.
        /// </summary>
        protected ChangesetStaging? Changeset => RowDataSource?.Changeset;
        /// <summary>
        /// Set once a Resolve completes without throwing, so later Initialize calls return at once;
        /// a Resolve that throws leaves it false and the next call tries again.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Serialises Initialize on this instance, so two callers cannot resolve the same instance
        /// at once; the count of 1 allows one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _initializeSemaphore = new(1, 1);

        /// <summary>
        /// Both arguments are required and are only stored; nothing touches the database until
        /// Initialize runs.
        /// </summary>
        protected OracleBaseDataScript(DataTemplate component, IDatabaseModelService databaseModelService)
        {
            ArgumentNullException.ThrowIfNull(component);
            ArgumentNullException.ThrowIfNull(databaseModelService);

            Component = component;
            _databaseModelService = databaseModelService;
        }

        /// <summary>
        /// Resolves the template at most once per instance. CaptureData and CaptureContext call it
        /// first; ProcessTable, the key checks and the delete steps read the TableDictionary it
        /// fills and fail through TableFor if it never ran.
        /// </summary>
        public void Initialize(IDbConnection conn)
        {
            // The instance semaphore is taken before the template lock below and released in
            // finally, so an exception from Resolve cannot leave it held.
            _initializeSemaphore.Wait();
            try
            {
                if (_isInitialized)
                    return;

                // GetOrCreateValue gives every instance over this template the same assignment
                // object, so locking it serialises resolving across all those instances, not only
                // within this one.
                var assignment = AliasAssignments.GetOrCreateValue(Component);
                lock (assignment)
                {
                    // The pass that still has an alias to assign resolves under the template's lock, and records
                    // whether every alias is now set.
                    if (!assignment.Done)
                    {
                        Resolve(conn);
                        // Done is worked out after Resolve has drawn its aliases; if Resolve
                        // throws, neither Done nor _isInitialized is set, and the next pass takes
                        // the locked path again.
                        assignment.Done = EveryAliasIsSet();
                        _isInitialized = true;
                        return;
                    }
                }

                // Reached only once an earlier pass has marked the template Done, so this Resolve
                // runs without the template lock and several instances over the same template can
                // resolve at the same time.
                Resolve(conn);
                _isInitialized = true;
            }
            finally
            {
                _initializeSemaphore.Release();
            }
        }

        /// <summary>
        /// Whether every alias the counter can give was given, so that a further pass over this template has
        /// nothing to draw.
        /// </summary>
        private bool EveryAliasIsSet() =>
            Component.Tables.All(table => table.Columns.All(column =>
                column.Lookups.All(HasAlias) && (column.XmlColumn?.Xpaths.All(EveryAliasIsSet) ?? true)));

        /// <summary>
        /// Walks one XPath and every XPath nested under it to any depth; a lookup with a blank
        /// alias anywhere in the tree makes the whole answer false.
        /// </summary>
        private static bool EveryAliasIsSet(XmlColumnXpath xpath) =>
            xpath.Lookups.All(HasAlias) && xpath.Xpaths.All(EveryAliasIsSet);

        /// <summary>
        /// Whitespace counts as no alias, the same test Resolve and InitializeLookup use before
        /// drawing NextAlias, so a lookup this reports as unset is exactly one that would draw an
        /// alias.
        /// </summary>
        private static bool HasAlias(Lookup lookup) => !string.IsNullOrWhiteSpace(lookup.Alias);

        /// <summary>
        /// Resolves the template against the database -- every table and column, every lookup -- filling in
        /// the definitions script generation runs against.
        /// </summary>
        private void Resolve(IDbConnection conn)
        {
            // The template-wide lookup problems are checked before anything touches the database;
            // only the first is reported, as the exception message, and nothing is loaded when
            // there is one.
            var problem = LookupCondition.ProblemsIn(Component).FirstOrDefault();
            if (problem is not null)
                throw new InvalidOperationException(problem);

            // The derived class prepares its data source before any table is loaded, so every load
            // below can rely on it.
            InitializeDataSource(conn);

            // An empty Component.Schema leaves the default as it was, which for a fresh instance
            // is the empty string.
            if (!string.IsNullOrEmpty(Component.Schema))
                _defaultSchema = Component.Schema;

            foreach (var table in Component.Tables)
            {
                // Without IncludeSchema the clause stays null, so the table is loaded and its
                // definition named without a schema.
                string? schemaClause = null;
                if (Component.IncludeSchema)
                {
                    // A table's own schema wins over the component's; e.g. table schema empty and
                    // component schema HR gives HR, while table schema SALES gives SALES whatever
                    // the component says.
                    schemaClause = !string.IsNullOrEmpty(table.Schema)
                        ? table.Schema
                        : _defaultSchema;
                }
                DatabaseTable? tableDefn;
                // Names starting with '#' or '@' are answered from the template's temp table
                // declarations, not the database. An undeclared one comes back null here but is
                // not recorded as unreadable, so TableFor later reports only that it was not
                // loaded.
                if (table.TableName.StartsWith("#") || table.TableName.StartsWith("@"))
                {
                    tableDefn = LoadTempDatabaseTable(table.TableName);
                }
                else
                {
                    // Returns null when the table cannot be read, and that null is what the
                    // recording below handles.
                    tableDefn = _databaseModelService.LoadDatabaseTable(conn, schemaClause, table.TableName);

                    // A table that will not resolve is recorded with the reason; it fails only a component
                    // that asks for it.
                    if (tableDefn is null)
                    {
                        // WhyUnreadable probes the database again, so each unresolved table costs
                        // one extra query; the same text serves as the warning now and as the
                        // exception TableFor throws later.
                        _unreadableTables[table.Id] = WhyUnreadable(conn, schemaClause, table.TableName);
                        Log.LogWarning("{Reason}", _unreadableTables[table.Id]);
                    }
                }
                if (tableDefn is not null)
                {
                    // A blank alias draws the next one from the template's shared counter; an
                    // alias already present, set by the template or by an earlier pass, is kept
                    // unchanged.
                    if (string.IsNullOrWhiteSpace(table.Alias))
                    {
                        table.Alias = NextAlias;
                    }
                    var tableDef = new TableDefinition(table.Alias, schemaClause, table, tableDefn);
                    // The table's own DeleteEnabled applies only when it was specified and differs
                    // from the component's; in every other case the component's value is taken,
                    // which gives the same answer when the two agree.
                    if (table.DeleteEnabledSpecified && table.DeleteEnabled != Component.DeleteEnabled)
                    {
                        tableDef.DeleteEnabled = table.DeleteEnabled;
                    }
                    else
                    {
                        tableDef.DeleteEnabled = Component.DeleteEnabled;
                    }

                    // Removing first lets a repeated Resolve replace the entry instead of Add
                    // throwing on a duplicate key.
                    if (TableDictionary.ContainsKey(table.Id))
                    {
                        TableDictionary.Remove(table.Id);
                    }

                    TableDictionary.Add(table.Id, tableDef);
                }
            }

            // Joins and lookups are resolved in a second pass, after every loadable table is in
            // TableDictionary, so a join may refer to a table listed later in the template.
            foreach (var table in Component.Tables)
            {
                if (TableDictionary.ContainsKey(table.Id))
                {
                    var tableDef = TableDictionary[table.Id];
                    foreach (var joinTable in table.JoinTables)
                    {
                        // A join whose reference table was not loaded resolves to nothing; skip it rather than
                        // fail the run.
                        if (!TableDictionary.TryGetValue(joinTable.ReferenceId, out var referenceTable))
                        {
                            Log.LogWarning(
                                "Join reference Id {ReferenceId} not found for table {TableName}, skipping",
                                joinTable.ReferenceId, table.TableName);
                            continue;
                        }

                        // Both sides of the join are stored on the join object; the join-key
                        // MERGE, the cascade and the delete steps read them back through the join.
                        joinTable.Table = tableDef;
                        joinTable.ReferenceTable = referenceTable;

                        // Each pair maps this table's column (Key) to the reference table's column
                        // (Value). When the reference column is transient, this table's column is
                        // marked transient too, so ProcessTable stages it as NULL and its join-key
                        // MERGE fills it from the reference table.
                        foreach (var joinColumn in joinTable.GetJoinColumns())
                        {
                            if (joinColumn.Value.Transient)
                            {
                                var columnDefinition = tableDef.GetColumnDefinition(joinColumn.Key.Name);
                                // A join column with no definition on this table is left as it is.
                                if (columnDefinition is not null)
                                {
                                    columnDefinition.Transient = true;
                                }
                            }
                        }
                    }

                    // Resolve each lookup against the database; a column or table it names that does
                    // not exist there is a configuration error and must fail rather than be emitted.
                    foreach (var columnDefinition in tableDef.ColumnDefinitions)
                    {
                        if (columnDefinition.HasLookup)
                        {
                            foreach (var lookup in columnDefinition.Lookups)
                            {
                                var lookupProblem = LookupCondition.ProblemWith(tableDef, lookup);
                                if (lookupProblem is not null)
                                    throw new InvalidOperationException(lookupProblem);

                                // A lookup that names no schema of its own is resolved in this
                                // table's schema clause, which is null when the template leaves
                                // schemas out.
                                InitializeLookup(conn, tableDef.Schema, lookup);
                            }
                        }

                        if (columnDefinition.IsXmlColumn)
                        {
                            foreach (var xpath in columnDefinition.XmlColumn!.Xpaths)
                            {
                                // XML column lookups are resolved through every XPath of the
                                // column, nested XPaths before the lookups of the XPath holding
                                // them.
                                InitializeXpathColumn(conn, tableDef.Schema, xpath);
                            }
                        }
                    }

                    // ColumnComparer fixes the order of ColumnDefinitions, and every later walk
                    // over them follows it: the lookup, generator and XML steps in ProcessTable
                    // and the capture of substitutions.
                    tableDef.ColumnDefinitions.Sort(new ColumnComparer());
                }
            }
        }

        /// <summary>
        /// Captures this component's data and pairs it with the definition it was captured under.
        /// Capture reads only what the component's database holds -- it writes nothing to it, and builds
        /// no script.
        /// </summary>
        public IReadOnlyList<CapturedTable> CaptureData(ISqlComponent component, IDbConnection conn, CancellationToken cancellationToken)
        {
            // Returns at once if this instance was already resolved, so calling CaptureData after
            // another entry point does not resolve again.
            Initialize(conn);

            var capturedTables = new List<CapturedTable>();

            // Setups run before any table is read, with no writer passed; the teardowns in the
            // finally block run even when a read throws or the token is cancelled.
            ProcessSetups(Component.SetUps, conn);
            try
            {
                foreach (var table in Component.Tables)
                {
                    // Cancellation is checked once per table, before its read; a read already
                    // under way is not interrupted here.
                    cancellationToken.ThrowIfCancellationRequested();

                    // A table absent from TableDictionary is one ProcessTable will skip, so no script
                    // references its temp table: reading it here would query a table that does not exist.
                    if (!TableDictionary.TryGetValue(table.Id, out var tableDef))
                    {
                        continue;
                    }

                    // The false arguments ask for the table's data itself, the same request
                    // ProcessTable makes when excludeData is false.
                    var data = RowDataSource is not null
                        ? RowDataSource.GetTableData(tableDef, component, false)
                        : FillDataTable(OracleQueryHelper.GetTableDataQuery(tableDef, component, false, true), conn);

                    // Keyed by the template table's Id, with the schema and name as resolved.
                    var capturedTable = new CapturedTable(table.Id, tableDef.Schema, tableDef.Name, data)
                    {
                        // The definition the data came from.
                        ResolvedTable = tableDef.DbTable
                    };
                    // Runs after the CapturedTable exists, because it rewrites the XML cells of
                    // the same DataTable in place and stores the substitutions on the capture.
                    CaptureXmlSubstitutions(conn, tableDef, data, capturedTable);

                    capturedTables.Add(capturedTable);
                }
            }
            finally
            {
                ProcessTearDowns(Component.TearDowns, conn);
            }

            return capturedTables;
        }

        /// <summary>
        /// Substitutes the lookups of every XML column in the captured rows, and keeps what each substitution
        /// stood for with the captured table.
        /// </summary>
        private void CaptureXmlSubstitutions(IDbConnection conn, TableDefinition tableDef, DataTable data, CapturedTable capturedTable)
        {
            // Only XML columns with at least one XPath take part; when there are none, the data is
            // left untouched and XmlSubstitutions stays unset.
            var xmlColumns = tableDef.ColumnDefinitions
                .Where(cd => cd.IsXmlColumn && cd.XmlColumn!.Xpaths.Any())
                .ToList();
            if (xmlColumns.Count == 0)
                return;

            // The outer key is the column name and the inner dictionary is keyed by XPath Select,
            // so a single map per column and expression gathers the values of every row.
            var substitutions = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();
            foreach (DataRow row in data.Rows)
            {
                foreach (var column in xmlColumns)
                {
                    var xmlColumn = column.XmlColumn;
                    // Rows whose XML cell is NULL, and results that lack the column, are skipped
                    // and keep their value.
                    if (xmlColumn is null || !data.Columns.Contains(column.Name) || row.IsNull(column.Name))
                        continue;

                    if (!substitutions.TryGetValue(column.Name, out var columnSubstitutions))
                    {
                        columnSubstitutions = new Dictionary<string, XmlSubstitutionResult>();
                        substitutions[column.Name] = columnSubstitutions;
                    }

                    // XDocument.Parse throws on text that is not well-formed XML, which fails the
                    // whole capture.
                    var xmldoc = XDocument.Parse(Convert.ToString(row[column.Name]) ?? string.Empty);
                    foreach (var xpath in xmlColumn.Xpaths)
                    {
                        // The column's map is shared across rows, so a hash met again in a later
                        // row adds no second entry.
                        ProcessXmlColumnXpath(conn, tableDef.Schema, columnSubstitutions, xmldoc, xpath);
                    }

                    // The cell now holds the substituted XML written without formatting, so the
                    // captured data carries hashes where lookup values were.
                    row[column.Name] = xmldoc.ToString(SaveOptions.DisableFormatting);
                }
            }

            // Flatten turns the per-column, per-Select maps into the form the capture keeps.
            capturedTable.XmlSubstitutions = XmlSubstitutionCapture.Flatten(substitutions);
        }

        /// <summary>
        /// Flattens every lookup reached from this component's columns into the context, each schema once and
        /// only the columns its lookups read. Reads only the component's own database.
        /// </summary>
        public CapturedContext CaptureContext(ISqlComponent component, IDbConnection conn)
        {
            Initialize(conn);

            // The licensee is recorded with the context before any lookup is added.
            var context = new CapturedContext { LicensedTo = License.Instance.LicensedTo };
            // Schema-qualified names already added, compared ignoring case, so HR.DEPT and hr.dept
            // count once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only tables that resolved are walked, so the lookups of a table that did not load
            // are absent from the context.
            foreach (var tableDef in TableDictionary.Values)
            {
                foreach (var column in tableDef.ColumnDefinitions)
                {
                    if (column.HasLookup)
                    {
                        foreach (var lookup in column.Lookups)
                        {
                            AddLookupSchema(context, seen, lookup);
                        }
                    }

                    if (column.IsXmlColumn && column.XmlColumn is not null)
                    {
                        foreach (var xpath in column.XmlColumn.Xpaths)
                        {
                            AddXpathLookupSchemas(context, seen, xpath);
                        }
                    }
                }
            }

            return context;
        }

        /// <summary>
        /// Adds this XPath's lookups before those of its nested XPaths, recursing to any depth, all
        /// into the same context and seen set.
        /// </summary>
        private static void AddXpathLookupSchemas(CapturedContext context, HashSet<string> seen, XmlColumnXpath xpath)
        {
            foreach (var lookup in xpath.Lookups)
            {
                AddLookupSchema(context, seen, lookup);
            }
            foreach (var child in xpath.Xpaths)
            {
                AddXpathLookupSchemas(context, seen, child);
            }
        }

        /// <summary>
        /// Adds one lookup table to the context unless it did not resolve, is a temp table, or its
        /// schema-qualified name was already seen.
        /// </summary>
        private static void AddLookupSchema(CapturedContext context, HashSet<string> seen, Lookup lookup)
        {
            var definition = lookup.LookupTableDefinition;
            if (definition is null)
            {
                return;
            }

            var table = definition.Name;
            // Temp tables ('#' or '@') exist only inside the script, so there is no database
            // schema to capture for them.
            if (table.StartsWith('#') || table.StartsWith('@'))
            {
                return;
            }

            // HashSet.Add returns false for a name already present; a null schema still forms a
            // key, e.g. '.DEPT', so such tables are also added once.
            if (!seen.Add(definition.Schema + "." + table))
            {
                return;
            }

            context.LookupSchemas.Add(new CapturedSchemaTable(
                definition.Schema,
                // Resolved against the database definition of the lookup table, not the template.
                LookupSchemaCapture.Trim(lookup, definition.DbTable)));
        }

        /// <summary>
        /// Writes the whole script section for one table: stages its rows, resolves transient keys
        /// and lookups in staging, stamps each staged row, merges the stamped rows into the target
        /// and reports the counts. readRows holds rows WriteAlternativeKeyCheck already read for
        /// this table, so they are not read twice.
        /// </summary>
        protected void ProcessTable(
            int tableId,
            ISqlWriter writer,
            IDbConnection conn,
            ISqlComponent itemComponent,
            bool deleteMode,
            bool excludeData,
            bool isRollbackScript,
            IReadOnlyDictionary<int, DataTable> readRows)
        {
            // Throws with the reason Resolve recorded when the table did not resolve.
            var tableDef = TableFor(tableId);

            // A table that neither inserts, updates nor deletes writes nothing at all, not even
            // its title.
            if (!tableDef.RequireTable.InsertEnabled && !tableDef.RequireTable.UpdateEnabled &&
                !tableDef.DeleteEnabled)
            {
                return;
            }

            OracleGeneralScript.WriteTableTitle(writer, tableDef.Schema, tableDef.Name);

            // The table steps run inside the data script's PL/SQL block, where SET does not compile,
            // so the options are written as comments.
            if (tableDef.RequireTable.Options.Any())
            {
                foreach (var option in tableDef.RequireTable.Options)
                {
                    writer.WriteLine($"-- SET {option.Name} {option.Value};");
                }

                writer.WriteLine();
            }

            // Rows read earlier for the alternative key check are used as they are; otherwise the
            // row source answers, or failing that a query on the connection, with excludeData
            // passed on.
            var tableValues = readRows.TryGetValue(tableId, out var prepared)
                ? prepared
                : RowDataSource is not null
                    ? RowDataSource.GetTableData(tableDef, itemComponent, excludeData)
                    : FillDataTable(OracleQueryHelper.GetTableDataQuery(tableDef, itemComponent, excludeData, true), conn);

            var tableToOutput = tableValues;

            // With no row source an empty map is started here; ProcessXmlColumn fills it row by
            // row, and the XML scripts written after the INSERTs read it back.
            var dataXmlSubstitutions = RowDataSource?.GetXmlSubstitutions(tableDef)
                ?? new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();

            // Changeset tag columns are dropped from the INSERT; a row's BEFORE marker is carried
            // into the action column instead.
            var columns = tableToOutput.Columns.Cast<DataColumn>()
                .Where(column => !ChangesetStaging.IsTag(column.ColumnName)).ToArray();
            // Changeset handling of rows applies only when a changeset is attached and the result
            // also carries the row marker column.
            var changeset = Changeset is not null && tableToOutput.Columns.Contains("DS_CHANGESET_ROW");

            foreach (DataRow row in tableToOutput.Rows)
            {
                // A row marked BEFORE is staged with its action column set to 'BEFORE'. The
                // identify steps stamp only rows whose action is NULL, and the final MERGE takes
                // only INSERT and UPDATE, so such a row never reaches the target.
                var before = changeset
                    && "BEFORE".Equals(row["DS_CHANGESET_ROW"] as string, StringComparison.Ordinal);
                var insert = new StringBuilder();
                // A BLOB travels as a bind rather than as hex text.
                var blobs = new List<byte[]>();
                insert.Append("INSERT INTO ");
                // Rows go into the table's staging table, not the target; every later statement in
                // this method works on that staging table until the final MERGE.
                insert.Append(Component.GetTempTableName(tableDef));
                insert.Append(" (");

                var firstColumn = true;

                // The column list carries every result column that has no definition, or whose definition is
                // included and not computed.
                foreach (var column in columns)
                {
                    var columnDefinition = tableDef.GetColumnDefinition(column.ColumnName);

                    if (columnDefinition is null || (columnDefinition.Include && !columnDefinition.IsComputed))
                    {
                        if (!firstColumn)
                            insert.Append(", ");
                        else
                            firstColumn = false;

                        insert.Append('"');
                        insert.Append(column.ColumnName);
                        insert.Append('"');
                    }
                }

                // The action column follows the data columns, matching the 'BEFORE' literal
                // appended after the values.
                if (before)
                {
                    if (!firstColumn)
                        insert.Append(", ");

                    insert.Append('"');
                    insert.Append(Component.GttActionColumn);
                    insert.Append('"');
                }

                insert.Append(") VALUES (");
                firstColumn = true;

                // The values follow the same inclusion rule as the column list above, in the same
                // order, so each value lines up with its column name; a change to one rule must be
                // made in both loops.
                foreach (var column in columns)
                {
                    var columnDefinition = tableDef.GetColumnDefinition(column.ColumnName);
                    if (columnDefinition is null)
                    {
                        if (!firstColumn)
                        {
                            insert.Append(", ");
                        }
                        else
                        {
                            firstColumn = false;
                        }

                        // A column with no definition is escaped from its result type alone, with
                        // string assumed when no type is known.
                        if (row.IsNull(column))
                        {
                            insert.Append(OracleGeneralScript.ToEscapedString(null, column?.DataType ?? typeof(string), columnDefinition));
                        }
                        else
                        {
                            // A staged column definition, when there is one, decides how the value
                            // is written; otherwise the result column's .NET type does.
                            var stagedColumn = tableDef.GetStagedColumnDefinition(column.ColumnName);
                            insert.Append(
                                stagedColumn is not null
                                    ? OracleGeneralScript.ToEscapedString(row[column.ColumnName], stagedColumn)
                                    : OracleGeneralScript.ToEscapedString(
                                        row[column.ColumnName],
                                        column.DataType,
                                        columnDefinition)
                            );
                        }
                    }
                    else if (columnDefinition is
                                 { Include: true, IsComputed: false })
                    {
                        if (!firstColumn)
                        {
                            insert.Append(", ");
                        }
                        else
                        {
                            firstColumn = false;
                        }

                        // A transient column is resolved later; a column with a fixed value writes that value.
                        if (columnDefinition.Transient)
                        {
                            // The MERGE steps written further down fill transient columns in
                            // staging.
                            insert.Append("NULL");
                        }
                        else if (columnDefinition.Value is not null)
                        {
                            insert.Append(
                                OracleGeneralScript.ToEscapedString(
                                    columnDefinition.Value,
                                    columnDefinition)
                            );
                        }
                        else
                        {
                        // A lookup column is staged with the value read from the source; the
                        // lookup MERGE statements written later change it only where it is still
                        // NULL.
                        if (columnDefinition.HasLookup)
                        {
                            // A transient lookup with any criterion value is resolved by its merge, so the
                            // column starts out NULL.
                            var unresolvedTransient = false;
                            foreach (var transientCandidate in columnDefinition.Lookups)
                            {
                                if (!transientCandidate.Transient)
                                    continue;

                                // Criterion values are read from result columns named
                                // alias_column, e.g. alias R and criterion CODE read column
                                // R_CODE; when all of them are NULL the source value is staged as
                                // it is.
                                var held = transientCandidate.Criterias.Any(criteria =>
                                    !row.IsNull(transientCandidate.TableAlias + "_" + criteria.Column));
                                if (held)
                                {
                                    unresolvedTransient = true;
                                    break;
                                }
                            }

                            // Either a held transient criterion or a NULL source value stages
                            // NULL, leaving the column for the lookup MERGE to fill.
                            if (unresolvedTransient || row.IsNull(column))
                            {
                                insert.Append("NULL");
                            }
                            else
                            {
                                insert.Append(OracleGeneralScript.ToEscapedString(row[column.ColumnName], columnDefinition));
                            }
                        }
                        else if (row.IsNull(column))
                        {
                            insert.Append(OracleGeneralScript.ToEscapedString(null, columnDefinition));
                        }
                        else if (columnDefinition is { IsXmlColumn: true, XmlColumn.Xpaths: { Count: > 0 } })
                        {
                            // The column's map is created on first use and kept in
                            // dataXmlSubstitutions, so the WriteXmlColumnSql call for this column
                            // later sees the hashes of every row.
                            if (!dataXmlSubstitutions.TryGetValue(columnDefinition.Name, out var columnXmlSubstitution))
                            {
                                columnXmlSubstitution = new Dictionary<string, XmlSubstitutionResult>();
                                dataXmlSubstitutions.Add(columnDefinition.Name, columnXmlSubstitution);
                            }

                            // ProcessXmlColumn rewrites this row's XML through the column's XPaths
                            // and appends the escaped result to the INSERT.
                            ProcessXmlColumn(conn, tableDef.Schema, columnDefinition, columnXmlSubstitution, row, insert);
                        }
                        else if (OracleGeneralScript.IsBoundBlob(row[column.ColumnName], columnDefinition))
                        {
                            // A BLOB rendered as hex text hits the 32K literal ceiling; bind it instead.
                            blobs.Add((byte[])row[column.ColumnName]);
                            // Placeholders are numbered per row from 1 in the order the BLOBs were
                            // added, e.g. a row's second BLOB is :ds_b2, matching its place in the
                            // blobs list.
                            insert.Append(":ds_b");
                            insert.Append(blobs.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            insert.Append(OracleGeneralScript.ToEscapedString(row[column.ColumnName], columnDefinition));
                        }
                        }
                    }
                }

                if (before)
                {
                    if (!firstColumn)
                        insert.Append(", ");

                    insert.Append('\'');
                    insert.Append("BEFORE");
                    insert.Append('\'');
                }

                // A statement with binds is finished by WriteInsertWithBlobs, so no semicolon is
                // added here.
                if (blobs.Count > 0)
                {
                    insert.Append(')');
                    OracleGeneralScript.WriteInsertWithBlobs(writer, insert.ToString(), blobs);
                }
                else
                {
                    insert.Append(");");
                    writer.WriteLine(insert.ToString());
                }
            }

            // The rows are no longer needed once the INSERTs are written; this holds also for rows
            // handed in through readRows.
            tableToOutput.Dispose();

            writer.WriteLine(string.Empty);

            // Every XML column of the definition draws its substitution script, numbered in order.
            var xmlIndex = 1;
            foreach (var column in tableDef.ColumnDefinitions)
            {
                if (!(column.IsXmlColumn && column.XmlColumn!.Xpaths.Any()))
                    continue;

                // TryGetValue leaves the map null for a column no row filled, and that null is
                // passed on as it is.
                dataXmlSubstitutions.TryGetValue(column.Name, out var columnXmlSubstitution);
                OracleXPathColumnScript.WriteXmlColumnSql(Component, writer, tableDef, column, columnXmlSubstitution, xmlIndex);
                xmlIndex++;
            }

            // The staged rows are counted into the table's count variable; with a changeset only
            // the after rows are counted.
            var tableRowCountScript = new StringBuilder();
            tableRowCountScript.Append("SELECT COUNT(*) INTO ");
            tableRowCountScript.Append(OracleVariableHelper.GetTableRowCountVariableName(tableDef));
            tableRowCountScript.Append(" FROM ");
            tableRowCountScript.Append(Component.GetTempTableName(tableDef));
            if (Changeset is not null)
            {
                tableRowCountScript.Append(" WHERE ");
                tableRowCountScript.Append(OracleChangesetScript.AfterRows(Component));
            }
            tableRowCountScript.Append(';');
            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            // Reports that count on server output, labelled with the staging table's name.
            tableRowCountScript.Append("dbms_output.put_line('INFO: ");
            tableRowCountScript.Append(Component.GetTempTableName(tableDef));
            tableRowCountScript.Append(" Table Record Count: ' || ");
            tableRowCountScript.Append(OracleVariableHelper.GetTableRowCountVariableName(tableDef));
            tableRowCountScript.Append(");");
            writer.WriteLine(tableRowCountScript.ToString());

            writer.WriteLine();

            tableRowCountScript = new StringBuilder();

            // Find all the primary keys and alternative keys defs
            var primaryKeyDefinitions = tableDef.GetPrimaryKeyDefinitions();
            var alternativeKeyDefinitions = tableDef.GetAlternativeKeyDefinitions();

            // Check to see if any of the PK's are transient?
            // Warning if table is not transient then will update all records
            if (primaryKeyDefinitions.Any(pk => pk.Transient) && alternativeKeyDefinitions.Any())
            {
                // With a changeset, the script first fails on any staged alternative key held by
                // more than one target row, before the MERGE below reads keys from the target.
                if (Changeset is not null)
                {
                    WriteChangesetKeyCheck(writer, tableDef, alternativeKeyDefinitions, Changeset);
                }

                tableRowCountScript.Append("-- Resolve ");
                tableRowCountScript.Append(Component.GetTempTableName(tableDef));
                tableRowCountScript.Append(" Transient Primary Keys");
                writer.WriteLine(tableRowCountScript.ToString());
                tableRowCountScript.Clear();

                // The transient primary keys of the staged rows are filled from target rows
                // holding the same alternative keys. E.g. with transient key ID and alternative
                // key CODE, a staged row with CODE 'X' gets the ID of the target row whose CODE is
                // 'X'; a staged row with no such target row keeps NULL.
                tableRowCountScript.Append("MERGE INTO ");
                tableRowCountScript.Append(Component.GetTempTableName(tableDef));
                tableRowCountScript.Append(" \"TGT\"");

                writer.WriteLine(tableRowCountScript.ToString());
                tableRowCountScript.Clear();

                tableRowCountScript.Append("USING ( ");
                writer.WriteLine(tableRowCountScript.ToString());
                tableRowCountScript.Clear();
                // Transient primary keys come first in the select list and the alternative keys
                // after them; DISTINCT collapses the repeats that several staged rows with the
                // same key would give.
                tableRowCountScript.Append("SELECT DISTINCT ");
                var first = true;
                foreach (var primaryKey in primaryKeyDefinitions.Where(pk => pk.Transient))
                {
                    if (primaryKey.Transient)
                    {
                        if (!first)
                        {
                            tableRowCountScript.Append(", ");
                        }
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(tableDef.Alias);
                        tableRowCountScript.Append("\".\"");
                        tableRowCountScript.Append(primaryKey.Name);
                        tableRowCountScript.Append('"');
                        first = false;
                    }
                }
                for (var akIdx = 0; akIdx < alternativeKeyDefinitions.Length; akIdx++)
                {
                    if (!first)
                    {
                        tableRowCountScript.Append(", ");
                    }
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append(tableDef.Alias);
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append('.');
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append(alternativeKeyDefinitions[akIdx].Name);
                    tableRowCountScript.Append('"');
                }

                // The inner SELECT and its FROM and JOIN lines are indented one level; the indent
                // steps back before the closing ') SRC ON'.
                writer.Indentation(true);
                writer.WriteLine(tableRowCountScript.ToString());
                tableRowCountScript.Clear();

                tableRowCountScript.Append("FROM ");
                tableRowCountScript.Append(Component.GetTempTableName(tableDef));
                tableRowCountScript.Append($" \"{Component.TempTableAlias}\"");
                writer.WriteLine(tableRowCountScript.ToString());
                tableRowCountScript.Clear();

                // Staging is joined to the target table itself under the table's alias, and that
                // is where the primary key values come from.
                tableRowCountScript.Append("INNER JOIN ");
                tableRowCountScript.Append(GetTableName(tableDef));
                tableRowCountScript.Append(' ');
                tableRowCountScript.Append('"');
                tableRowCountScript.Append(tableDef.Alias);
                tableRowCountScript.Append('"');
                writer.WriteLine(tableRowCountScript.ToString());
                tableRowCountScript.Clear();

                // Every alternative key must match between target and staging, joined with AND.
                tableRowCountScript.Append("ON ");
                for (var akIdx = 0; akIdx < alternativeKeyDefinitions.Length; akIdx++)
                {
                    if (akIdx > 0)
                    {
                        tableRowCountScript.Append(" AND ");
                    }

                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append(tableDef.Alias);
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append('.');
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append(alternativeKeyDefinitions[akIdx].Name);
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append(" = ");
                    tableRowCountScript.Append($"\"{Component.TempTableAlias}\".");
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append(alternativeKeyDefinitions[akIdx].Name);
                    tableRowCountScript.Append('"');
                }

                writer.WriteLine(tableRowCountScript.ToString());
                tableRowCountScript.Clear();

                writer.Indentation(false);
                // The MERGE then matches staged rows to the source query on the alternative keys
                // alone.
                tableRowCountScript.Append(") SRC ON (");
                for (var akIdx = 0; akIdx < alternativeKeyDefinitions.Length; akIdx++)
                {
                    if (akIdx > 0)
                    {
                        tableRowCountScript.Append(" AND ");
                    }

                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append("TGT");
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append('.');
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append(alternativeKeyDefinitions[akIdx].Name);
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append(" = ");
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append("SRC");
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append('.');
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append(alternativeKeyDefinitions[akIdx].Name);
                    tableRowCountScript.Append('"');
                }

                tableRowCountScript.Append(')');

                writer.WriteLine(tableRowCountScript.ToString());
                tableRowCountScript.Clear();

                // Only the transient primary key columns are set; every other staged column keeps
                // its value.
                writer.WriteLine("WHEN MATCHED THEN UPDATE");

                tableRowCountScript.Append("SET ");
                first = true;

                foreach (var primaryKey in primaryKeyDefinitions.Where(pk => pk.Transient))
                {
                    if (primaryKey.Transient)
                    {
                        if (!first)
                        {
                            tableRowCountScript.Append(", ");
                        }
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append("TGT");
                        tableRowCountScript.Append("\".\"");
                        tableRowCountScript.Append(primaryKey.Name);
                        tableRowCountScript.Append("\" = \"");
                        tableRowCountScript.Append("SRC");
                        tableRowCountScript.Append("\".\"");
                        tableRowCountScript.Append(primaryKey.Name);
                        tableRowCountScript.Append('"');
                        first = false;
                    }
                }

                tableRowCountScript.Append(';');
                writer.WriteLine(tableRowCountScript.ToString());
                tableRowCountScript.Clear();

                // sql%rowcount, read right after the MERGE, reports how many staged rows it
                // updated.
                tableRowCountScript.Append("dbms_output.put_line('INFO: ");
                tableRowCountScript.Append(GetTableName(tableDef));
                tableRowCountScript.Append(" : Transient Primary Keys Matched : '");
                tableRowCountScript.Append(" || sql%rowcount);");

                writer.WriteLine(tableRowCountScript.ToString());
                tableRowCountScript.Clear();

                writer.WriteLine();
            }

            // Find all the JoinTables with a JoinColumn that is Transient
            foreach (var joinTable in tableDef.RequireTable.JoinTables.Where(joinTable =>
                         Equals(joinTable.Relationship, Relationship.OneToOne) || Equals(joinTable.Relationship, Relationship.OneToMany)))
            {
                // Only one-to-one and one-to-many joins are resolved here.
                var referenceAlternativeKeys = joinTable.RequireReferenceTable.GetAlternativeKeyDefinitions();
                var transientJoinColumns = joinTable.GetJoinColumns();
                // Runs only when some join column of this table is transient and the reference
                // table has alternative keys to match on.
                if (transientJoinColumns.Any(c => c.Key.Transient) && referenceAlternativeKeys.Any())
                {
                    tableRowCountScript = new StringBuilder();
                    tableRowCountScript.Append("-- Resolve ");
                    tableRowCountScript.Append(Component.GetTempTableName(tableDef));
                    tableRowCountScript.Append(" Transient Join Keys");
                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    // Staged rows carry the reference row's alternative key values in columns
                    // named for the reference alias, e.g. alias R and key CODE give staged column
                    // R_CODE. The MERGE finds the reference row by those values and copies its
                    // referenced column into this table's transient join column.
                    tableRowCountScript.Append("MERGE INTO ");
                    tableRowCountScript.Append(Component.GetTempTableName(tableDef));
                    tableRowCountScript.Append(" \"TGT\"");

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    tableRowCountScript.Append("USING ( ");
                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();
                    tableRowCountScript.Append("SELECT DISTINCT ");
                    var first = true;
                    // The referenced columns (Value) come first in the select list, then the
                    // reference table's alternative keys.
                    foreach (var transientJoinColumn in transientJoinColumns.Where(column => column.Key.Transient))
                    {
                        if (!first)
                        {
                            tableRowCountScript.Append(", ");
                        }
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(joinTable.RequireReferenceTable.Alias);
                        tableRowCountScript.Append("\".\"");
                        tableRowCountScript.Append(transientJoinColumn.Value.Name);
                        tableRowCountScript.Append('"');
                        first = false;
                    }
                    for (var akIdx = 0; akIdx < referenceAlternativeKeys.Length; akIdx++)
                    {
                        if (!first)
                        {
                            tableRowCountScript.Append(", ");
                        }
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(joinTable.RequireReferenceTable.Alias);
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append('.');
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(referenceAlternativeKeys[akIdx].Name);
                        tableRowCountScript.Append('"');
                    }

                    writer.Indentation(true);
                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    tableRowCountScript.Append("FROM ");
                    tableRowCountScript.Append(Component.GetTempTableName(tableDef));
                    tableRowCountScript.Append($" \"{Component.TempTableAlias}\"");
                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    // The reference table is read from the database, not from its staging table.
                    tableRowCountScript.Append("INNER JOIN ");
                    tableRowCountScript.Append(GetTableName(joinTable.RequireReferenceTable));
                    tableRowCountScript.Append(" \"");
                    tableRowCountScript.Append(joinTable.RequireReferenceTable.Alias);
                    tableRowCountScript.Append('"');
                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    // Each reference key is matched against the alias-prefixed staged column of
                    // the same key.
                    tableRowCountScript.Append("ON ");
                    for (var akIdx = 0; akIdx < referenceAlternativeKeys.Length; akIdx++)
                    {
                        if (akIdx > 0)
                        {
                            tableRowCountScript.Append(" AND ");
                        }

                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(joinTable.RequireReferenceTable.Alias);
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append('.');
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(referenceAlternativeKeys[akIdx].Name);
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(" = ");
                        tableRowCountScript.Append($"\"{Component.TempTableAlias}\".");
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(joinTable.RequireReferenceTable.Alias);
                        tableRowCountScript.Append('_');
                        tableRowCountScript.Append(referenceAlternativeKeys[akIdx].Name);
                        tableRowCountScript.Append('"');
                    }

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    writer.Indentation(false);
                    // The outer match uses the same alias-prefixed staged columns the inner join
                    // used.
                    tableRowCountScript.Append(") SRC ON (");
                    for (var akIdx = 0; akIdx < referenceAlternativeKeys.Length; akIdx++)
                    {
                        if (akIdx > 0)
                        {
                            tableRowCountScript.Append(" AND ");
                        }

                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append("SRC");
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append('.');
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(referenceAlternativeKeys[akIdx].Name);
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(" = ");
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append("TGT");
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append('.');
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(joinTable.RequireReferenceTable.Alias);
                        tableRowCountScript.Append('_');
                        tableRowCountScript.Append(referenceAlternativeKeys[akIdx].Name);
                        tableRowCountScript.Append('"');
                    }

                    tableRowCountScript.Append(')');

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    writer.WriteLine("WHEN MATCHED THEN UPDATE");

                    tableRowCountScript.Append("SET ");
                    first = true;
                    // Each transient column of this table (Key) is set from the referenced column
                    // (Value) selected for it.
                    foreach (var transientJoinColumn in transientJoinColumns.Where(column => column.Key.Transient))
                    {
                        if (!first)
                        {
                            tableRowCountScript.Append(", ");
                        }
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append("TGT");
                        tableRowCountScript.Append("\".\"");
                        tableRowCountScript.Append(transientJoinColumn.Key.Name);
                        tableRowCountScript.Append("\" = \"");
                        tableRowCountScript.Append("SRC");
                        tableRowCountScript.Append("\".\"");
                        tableRowCountScript.Append(transientJoinColumn.Value.Name);
                        tableRowCountScript.Append('"');
                        first = false;
                    }

                    tableRowCountScript.Append(';');
                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    tableRowCountScript.Append("dbms_output.put_line('INFO: ");
                    tableRowCountScript.Append(GetTableName(tableDef));
                    tableRowCountScript.Append(" : Transient Join Keys Matched : '");
                    tableRowCountScript.Append(" || sql%rowcount);");

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    writer.WriteLine();
                }
            }

            foreach (var columnDefinition in tableDef.ColumnDefinitions)
            {
                if (columnDefinition.HasLookup)
                {
                    // Rules are numbered from 1 in template order, and a rule skipped as
                    // reference-only still takes a number, so a count variable's name stays tied
                    // to its rule's position.
                    var ruleNumber = 0;
                    // The rules whose misses are reported by the default warning for this column. A rule with
                    // its own WhenNotFound reports through it as well.
                    var leftUnresolved = new List<(Lookup lookup, int ruleNumber)>();
                    foreach (var lookup in columnDefinition.Lookups)
                    {
                        ruleNumber++;
                        // A lookup whose single criterion reads the very column it writes is a reference only.
                        if (lookup.Criterias.Count == 1 &&
                            lookup.Criterias.FirstOrDefault() is { } solo &&
                            $"{lookup.TableAlias}{lookup.Column}".EqualsIgnoreCase(
                                $"{lookup.RequireLookupTableDefinition.Alias}{solo.Column}"))
                        {
                            Log.LogDebug("Source and target columns the same on lookup this treating as ReferenceOnly");
                            continue;
                        }

                        // Every rule writes its own MERGE, and each fills only rows still NULL, so
                        // an earlier rule's match stands and later rules act as fallbacks.
                        WriteLookup(writer, tableDef, columnDefinition, lookup);

                        if (LookupCondition.WarnsByDefault(columnDefinition, lookup))
                            leftUnresolved.Add((lookup, ruleNumber));

                        // A rule with WhenNotFound gets its own check block, counting staged rows
                        // whose column is still NULL after this rule's MERGE.
                        if (lookup.WhenNotFound is not null)
                        {
                            writer.WriteLine("DECLARE");

                            writer.Indentation(true);
                            // NotFoundVariable names the count from the lookup table and this
                            // rule's number, kept within MaxVariableLength.
                            var countVar = NotFoundVariable(lookup, ruleNumber);
                            tableRowCountScript.Append(countVar);
                            tableRowCountScript.Append(" INT;");
                            writer.WriteLine(tableRowCountScript.ToString());
                            tableRowCountScript.Clear();

                            writer.Indentation(false);
                            writer.WriteLine("BEGIN");

                            writer.Indentation(true);
                            tableRowCountScript.Append("SELECT COUNT(1) INTO ");
                            tableRowCountScript.Append(countVar);
                            tableRowCountScript.Append(" FROM ");
                            tableRowCountScript.Append(Component.GetTempTableName(tableDef));
                            tableRowCountScript.Append(" WHERE \"");
                            tableRowCountScript.Append(columnDefinition.Name);
                            tableRowCountScript.Append("\" IS NULL");
                            if (Changeset is not null)
                            {
                                tableRowCountScript.Append(" AND ");
                                tableRowCountScript.Append(OracleChangesetScript.AfterRows(Component));
                            }
                            // A nullable rule counts only rows whose first criterion column holds
                            // a value, so a row that had nothing to look up is not counted as a
                            // miss.
                            if (lookup.Nullable)
                            {
                                var firstCriteria = lookup.Criterias.FirstOrDefault();
                                if (firstCriteria is not null)
                                {
                                    tableRowCountScript.Append(" AND \"");
                                    tableRowCountScript.Append(lookup.TableAlias);
                                    tableRowCountScript.Append("_");
                                    tableRowCountScript.Append(firstCriteria.Column);
                                    tableRowCountScript.Append("\" IS NOT NULL");
                                }
                            }

                            // The rule's When is written as raw SQL inside parentheses.
                            if (!string.IsNullOrWhiteSpace(lookup.When))
                            {
                                tableRowCountScript.Append(" AND (").Append(lookup.When).Append(')');
                            }

                            // With ignore values configured, only rows carrying at least one
                            // criterion value are counted; the ignore values themselves are not
                            // written into this count.
                            if (lookup.WhenNotFound.IgnoreValues.Count > 0 && lookup.Criterias.Count > 0)
                            {
                                tableRowCountScript.Append(" AND (");
                                tableRowCountScript.Append(string.Join(" OR ", lookup.Criterias.Select(
                                    criteria => $"\"{lookup.TableAlias}_{criteria.Column}\" IS NOT NULL")));
                                tableRowCountScript.Append(')');
                            }

                            // A column a rule reads where the source may not resolve is a miss only when the
                            // row was carried to this database unresolved too.
                            tableRowCountScript.Append(UnresolvedAtSource(columnDefinition, lookup, isRollbackScript));

                            tableRowCountScript.Append(';');
                            writer.WriteLine(tableRowCountScript.ToString());
                            tableRowCountScript.Clear();

                            // Warn writes the count to server output, Error rolls back and raises;
                            // any other action computes the count and does nothing with it.
                            if (lookup.WhenNotFound.Action == ValidationTypeEnum.Warn)
                            {
                                tableRowCountScript.Append("IF (");
                                tableRowCountScript.Append(countVar);
                                tableRowCountScript.Append(" > 0)");
                                tableRowCountScript.Append(" THEN");
                                writer.WriteLine(tableRowCountScript.ToString());
                                tableRowCountScript.Clear();

                                writer.Indentation(true);
                                tableRowCountScript.Append("dbms_output.put_line('WARN: ' || ");
                                tableRowCountScript.Append(countVar);
                                tableRowCountScript.Append(" || ' Lookups Not Found for Table ");
                                tableRowCountScript.Append(GetTableName(tableDef));
                                tableRowCountScript.Append(" Column \"");
                                tableRowCountScript.Append(columnDefinition.Name);
                                tableRowCountScript.Append('"');
                                tableRowCountScript.Append("');");
                                writer.WriteLine(tableRowCountScript.ToString());
                                tableRowCountScript.Clear();

                                writer.Indentation(false);
                                writer.WriteLine("END IF;");
                            }
                            else if (lookup.WhenNotFound.Action == ValidationTypeEnum.Error)
                            {
                                tableRowCountScript.Append("IF (");
                                tableRowCountScript.Append(countVar);
                                tableRowCountScript.Append(" > 0)");
                                tableRowCountScript.Append(" THEN");
                                writer.WriteLine(tableRowCountScript.ToString());
                                tableRowCountScript.Clear();

                                writer.Indentation(true);
                                // ROLLBACK undoes the transaction's work so far before the raised
                                // error stops the script.
                                writer.WriteLine("ROLLBACK;");
                                tableRowCountScript.Append("RAISE_APPLICATION_ERROR(-20000, ");
                                tableRowCountScript.Append(countVar);
                                tableRowCountScript.Append(" || ' Lookups Not Found for Table ");
                                tableRowCountScript.Append(GetTableName(tableDef));
                                tableRowCountScript.Append(" Column \"");
                                tableRowCountScript.Append(columnDefinition.Name);
                                tableRowCountScript.Append('"');
                                tableRowCountScript.Append("');");
                                writer.WriteLine(tableRowCountScript.ToString());
                                tableRowCountScript.Clear();

                                writer.Indentation(false);
                                writer.WriteLine("END IF;");
                            }

                            // Closes the block opened by BEGIN.
                            writer.Indentation(false);
                            writer.WriteLine("END;");
                            writer.WriteLine();

                            // The assignment runs after the check, so the check counted the misses
                            // before they were filled.
                            if (!string.IsNullOrWhiteSpace(lookup.WhenNotFound.Assign))
                            {
                                tableRowCountScript.Append("-- Apply WhenNotFound Assignments");
                                writer.WriteLine(tableRowCountScript.ToString());
                                tableRowCountScript.Clear();

                                tableRowCountScript.Append("UPDATE ");
                                tableRowCountScript.Append(Component.GetTempTableName(tableDef));
                                tableRowCountScript.Append(" SET ");
                                tableRowCountScript.Append('"');
                                tableRowCountScript.Append(columnDefinition.Name);
                                tableRowCountScript.Append("\" = ");
                                // With a lookup Type, Assign is written as a quoted literal cast
                                // to that type, e.g. Assign 0 gives CAST('0' AS <type>); without a
                                // Type, Assign is written as it stands and must already be valid
                                // SQL.
                                if (!string.IsNullOrEmpty(lookup.Type))
                                {
                                    tableRowCountScript.Append("CAST('");
                                }

                                tableRowCountScript.Append(lookup.WhenNotFound.Assign);
                                if (!string.IsNullOrEmpty(lookup.Type))
                                {
                                    tableRowCountScript.Append("' AS ");
                                    tableRowCountScript.Append(
                                        OracleGeneralScript.GetDataTypeSql(
                                            lookup.Type,
                                            lookup.Length,
                                            lookup.Precision,
                                            lookup.Scale
                                        )
                                    );
                                    tableRowCountScript.Append(')');
                                }
                                tableRowCountScript.Append(" WHERE ");
                                tableRowCountScript.Append('"');
                                tableRowCountScript.Append(columnDefinition.Name);
                                tableRowCountScript.Append("\" IS NULL");
                                // The assignment is limited only by IS NULL and the rule's When.
                                if (!string.IsNullOrWhiteSpace(lookup.When))
                                {
                                    tableRowCountScript.Append(" AND (").Append(lookup.When).Append(')');
                                }
                                tableRowCountScript.Append(';');
                                writer.WriteLine(tableRowCountScript.ToString());
                                tableRowCountScript.Clear();

                                tableRowCountScript.Append("dbms_output.put_line('INFO: ");
                                tableRowCountScript.Append(GetTableName(tableDef));
                                tableRowCountScript.Append(" : WhenNotFound assignments : '");
                                tableRowCountScript.Append(" || sql%rowcount);");

                                writer.WriteLine(tableRowCountScript.ToString());
                                tableRowCountScript.Clear();

                                writer.WriteLine();
                            }
                        }
                    }

                    // Written once per column, after all its rules, for the rules gathered in
                    // leftUnresolved; nothing is written when none were gathered.
                    WriteDefaultNotFoundWarning(writer, tableDef, columnDefinition, leftUnresolved);
                }

                if (!string.IsNullOrEmpty(columnDefinition.Generator))
                {
                    writer.WriteLine("-- Key Generator");
                    writer.WriteLine("DECLARE");

                    writer.Indentation(true);

                    tableRowCountScript.Append("CURSOR ");
                    // Cursor and variable names come from the column name in lower case with
                    // spaces turned to underscores, e.g. column 'Order Id' gives cursor
                    // order_id_cur and variable v_order_id.
                    tableRowCountScript.Append(columnDefinition.Name.Replace(" ", "_").ToLowerInvariant());
                    tableRowCountScript.Append("_cur IS SELECT \"");
                    tableRowCountScript.Append(columnDefinition.Name);
                    tableRowCountScript.Append("\" FROM ");
                    tableRowCountScript.Append(Component.GetTempTableName(tableDef));
                    tableRowCountScript.Append(" WHERE \"");
                    tableRowCountScript.Append(columnDefinition.Name);
                    tableRowCountScript.Append("\" IS NULL");
                    if (Changeset is not null)
                    {
                        tableRowCountScript.Append(" AND ");
                        tableRowCountScript.Append(OracleChangesetScript.AfterRows(Component));
                    }
                    // FOR UPDATE lets each fetched row be changed through WHERE CURRENT OF below;
                    // only staged rows still NULL in this column are fetched.
                    tableRowCountScript.Append(" FOR UPDATE OF \"");
                    tableRowCountScript.Append(columnDefinition.Name);
                    tableRowCountScript.Append("\";");
                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    tableRowCountScript.Append("v_");
                    tableRowCountScript.Append(columnDefinition.Name.Replace(" ", "_").ToLowerInvariant());
                    tableRowCountScript.Append(' ');
                    // The variable takes the column's own SQL type.
                    tableRowCountScript.Append(OracleGeneralScript.GetDataTypeSql(columnDefinition, false));
                    tableRowCountScript.Append(';');
                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    writer.Indentation(false);
                    writer.WriteLine("BEGIN");

                    writer.Indentation(true);
                    tableRowCountScript.Append("OPEN ");
                    tableRowCountScript.Append(columnDefinition.Name.Replace(" ", "_").ToLowerInvariant());
                    tableRowCountScript.Append("_cur;");
                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    writer.WriteLine("LOOP");
                    writer.Indentation(true);
                    tableRowCountScript.Append("FETCH ");
                    tableRowCountScript.Append(columnDefinition.Name.Replace(" ", "_").ToLowerInvariant());
                    tableRowCountScript.Append("_cur INTO ");
                    tableRowCountScript.Append("v_");
                    tableRowCountScript.Append(columnDefinition.Name.Replace(" ", "_").ToLowerInvariant());
                    tableRowCountScript.Append(';');
                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();
                    tableRowCountScript.Append("EXIT WHEN ");
                    tableRowCountScript.Append(columnDefinition.Name.Replace(" ", "_").ToLowerInvariant());
                    tableRowCountScript.Append("_cur%NOTFOUND;");

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    // The generator text is written as one statement with every @ID replaced by
                    // the variable and a semicolon added, e.g. 'SELECT S.NEXTVAL INTO @ID FROM
                    // DUAL' becomes 'SELECT S.NEXTVAL INTO v_order_id FROM DUAL;'.
                    tableRowCountScript.Append(
                        columnDefinition.Generator.Replace("@ID", "v_" + columnDefinition.Name.Replace(" ", "_")
                            .ToLowerInvariant()));
                    tableRowCountScript.Append(';');

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    // Each fetched row gets the value the generator statement left in the
                    // variable, one row at a time.
                    tableRowCountScript.Append("UPDATE ");
                    tableRowCountScript.Append(Component.GetTempTableName(tableDef));
                    tableRowCountScript.Append(" TGT");

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    tableRowCountScript.Append("SET \"TGT\".\"");
                    tableRowCountScript.Append(columnDefinition.Name);
                    tableRowCountScript.Append("\" = ");
                    tableRowCountScript.Append("v_");
                    tableRowCountScript.Append(columnDefinition.Name.Replace(" ", "_").ToLowerInvariant());

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    writer.WriteLine("WHERE CURRENT OF ");

                    tableRowCountScript.Append(columnDefinition.Name.Replace(" ", "_").ToLowerInvariant());
                    tableRowCountScript.Append("_cur;");

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    writer.Indentation(false);
                    writer.WriteLine("END LOOP;");

                    tableRowCountScript.Append("CLOSE ");
                    tableRowCountScript.Append(columnDefinition.Name.Replace(" ", "_").ToLowerInvariant());
                    tableRowCountScript.Append("_cur;");

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    // This second step back closes the DECLARE block; the first closed the LOOP.
                    writer.Indentation(false);
                    writer.WriteLine("END;");
                    writer.WriteLine();
                }
            }

            // The changeset check is written before any of the rows are classified.
            if (Changeset is ChangesetStaging changesetStaging)
            {
                // Cascade joins are passed only for a table that deletes; otherwise an empty
                // array.
                OracleChangesetScript.WriteCheck(writer, Component, tableDef, changesetStaging,
                    tableDef.DeleteEnabled ? CascadeJoins(tableDef).ToArray() : []);
            }

            // Inserts are stamped before updates; both touch only rows whose action is still NULL,
            // so a row stamped INSERT is never stamped UPDATE afterwards.
            WriteIdentifyInserts(writer, tableDef);
            writer.WriteLine();

            // A blank line follows only when the updates statement was written.
            if (WriteIdentifyUpdates(writer, tableDef))
            {
                writer.WriteLine();
            }

            // Deletes are staged only for a table that deletes.
            if (tableDef.DeleteEnabled)
            {
                WriteIdentifyDeletes(writer, tableDef, itemComponent);
                writer.WriteLine();
            }

            tableRowCountScript.Append("-- MERGE : ");
            tableRowCountScript.Append(tableDef.Name);
            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            // The final MERGE takes only rows stamped INSERT or UPDATE; unstamped rows, BEFORE
            // rows and DELETE rows do not reach the target here.
            tableRowCountScript.Append("MERGE INTO ");
            tableRowCountScript.Append(GetTableName(tableDef));
            tableRowCountScript.Append(" \"TGT\" USING (");
            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            writer.Indentation(true);
            tableRowCountScript.Append("SELECT * FROM ");
            tableRowCountScript.Append(Component.GetTempTableName(tableDef));
            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            tableRowCountScript.Append("WHERE \"");
            tableRowCountScript.Append(Component.GttActionColumn);
            tableRowCountScript.Append("\" IN ('INSERT', 'UPDATE')");
            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            writer.Indentation(false);

            tableRowCountScript.Append(") \"SRC\" ON (");
            // GetMergeOnJoin supplies the condition pairing each staged row with its target row.
            tableRowCountScript.Append(OracleGeneralScript.GetMergeOnJoin(tableDef, "SRC", "TGT"));
            tableRowCountScript.Append(')');
            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            // The update clause exists only when there are update columns and at least one of them
            // is compared.
            var updateColumns = tableDef.GetUpdateColumnDefinitions().ToArray();
            if (updateColumns.Length != 0)
            {
                // The update clause is written only when some column is compared.
                if (updateColumns.Any(OracleGeneralScript.IsCompared))
                {
                    writer.WriteLine("WHEN MATCHED THEN");

                    writer.Indentation(true);
                    tableRowCountScript.Append("UPDATE SET ");
                    for (var updateIdx = 0; updateIdx < updateColumns.Length; updateIdx++)
                    {
                        if (updateIdx > 0)
                        {
                            tableRowCountScript.Append(", ");
                        }

                        tableRowCountScript.Append("\"TGT\".");
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(updateColumns[updateIdx].Name);
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(" = ");

                    // DateTime and Time both write CURRENT_TIMESTAMP; Date writes the current date
                    // with its time part removed by a round trip through 'yyyy/mm/dd' text. Any
                    // other CurrentDate falls through to the rules below.
                    if (updateColumns[updateIdx].CurrentDate is not null)
                    {
                        if ("DateTime".Equals(updateColumns[updateIdx].CurrentDate))
                        {
                            tableRowCountScript.Append("CURRENT_TIMESTAMP");
                            continue;
                        }

                        if ("Date".Equals(updateColumns[updateIdx].CurrentDate))
                        {
                            tableRowCountScript.Append("TO_DATE(TO_CHAR(CURRENT_DATE, 'yyyy/mm/dd'),'yyyy/mm/dd')");
                            continue;
                        }

                        if ("Time".Equals(updateColumns[updateIdx].CurrentDate))
                        {
                            tableRowCountScript.Append("CURRENT_TIMESTAMP");
                            continue;
                        }
                    }

                    // A Value wrapped in percent signs is written as raw SQL without them, e.g.
                    // '%SYSDATE%' gives SYSDATE; the length check needs one character inside, so
                    // '%%' is not taken.
                    var value = updateColumns[updateIdx].Value;
                    if (value is { Length: > 2 } && value.StartsWith("%") && value.EndsWith("%"))
                    {
                        tableRowCountScript.Append(value.Substring(1, value.Length - 2));
                    }
                    else if (updateColumns[updateIdx] is { } dataColumn &&
                             OracleGeneralScript.IsNumericType(dataColumn) &&
                             dataColumn.Increment > -1)
                    {
                        // A numeric column with Increment 0 or more counts up from the target's
                        // own value, e.g. Default '5' and Increment 1 give NVL("TGT"."C", 5) + 1;
                        // a Default that is not an integer counts from 0.
                        tableRowCountScript.Append("NVL(\"TGT\".\"");
                        tableRowCountScript.Append(updateColumns[updateIdx].Name);
                        tableRowCountScript.Append("\", ");
                        if (int.TryParse(dataColumn.Default, out var defaultNumber))
                            tableRowCountScript.Append(defaultNumber);
                        else
                            tableRowCountScript.Append(0);
                        tableRowCountScript.Append(')');
                        tableRowCountScript.Append(" + ");
                        tableRowCountScript.Append(dataColumn.Increment);
                    }
                    else if (updateColumns[updateIdx].Default is not null)
                    {
                        // A Default stands in only where the staged value is NULL.
                        tableRowCountScript.Append("NVL(\"SRC\".\"");
                        tableRowCountScript.Append(updateColumns[updateIdx].Name);
                        tableRowCountScript.Append("\", ");
                        tableRowCountScript.Append(
                            OracleGeneralScript.ToEscapedString(updateColumns[updateIdx].Default, updateColumns[updateIdx])
                        );
                        tableRowCountScript.Append(')');
                    }
                    else
                    {
                        // Otherwise the staged value is copied, cast when the column has an
                        // override data type.
                        if (!string.IsNullOrEmpty(updateColumns[updateIdx].OverrideDataType))
                        {
                            tableRowCountScript.Append("CAST(");
                        }
                        tableRowCountScript.Append("\"SRC\".");
                        tableRowCountScript.Append('"');
                        tableRowCountScript.Append(updateColumns[updateIdx].Name);
                        tableRowCountScript.Append('"');
                        if (!string.IsNullOrEmpty(updateColumns[updateIdx].OverrideDataType))
                        {
                            tableRowCountScript.Append(" AS ");
                            tableRowCountScript.Append(OracleGeneralScript.GetDataTypeSql(updateColumns[updateIdx], true));
                            tableRowCountScript.Append(')');
                        }
                    }
                    }

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    // The WHEN MATCHED branch updates only rows stamped UPDATE.
                    tableRowCountScript.Append("WHERE \"SRC\".\"");
                    tableRowCountScript.Append(Component.GttActionColumn);
                    tableRowCountScript.Append("\" = 'UPDATE'");

                    writer.WriteLine(tableRowCountScript.ToString());
                    tableRowCountScript.Clear();

                    writer.Indentation(false);
                }
            }

            // Written even when no update clause was, so inserts always apply.
            tableRowCountScript.Append("WHEN NOT MATCHED THEN");
            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            writer.Indentation(true);
            tableRowCountScript.Append(
                "INSERT ("
            );
            // The insert column list and the VALUES list below are built from the same array in
            // the same order.
            var insertColumns = tableDef.GetInsertColumnDefinitions();
            for (var insertIdx = 0; insertIdx < insertColumns.Length; insertIdx++)
            {
                if (insertIdx > 0)
                {
                    tableRowCountScript.Append(", ");
                }
                tableRowCountScript.Append('"');
                tableRowCountScript.Append(insertColumns[insertIdx].Name);
                tableRowCountScript.Append('"');
            }

            tableRowCountScript.Append(
                ") VALUES ("
            );
            for (var insertIdx = 0; insertIdx < insertColumns.Length; insertIdx++)
            {
                if (insertIdx > 0)
                {
                    tableRowCountScript.Append(", ");
                }

                // The same CurrentDate rules as for updates.
                if (insertColumns[insertIdx].CurrentDate is not null)
                {
                    if ("DateTime".Equals(insertColumns[insertIdx].CurrentDate))
                    {
                        tableRowCountScript.Append("CURRENT_TIMESTAMP");
                        continue;
                    }

                    if ("Date".Equals(insertColumns[insertIdx].CurrentDate))
                    {
                        tableRowCountScript.Append("TO_DATE(TO_CHAR(CURRENT_DATE, 'yyyy/mm/dd'),'yyyy/mm/dd')");
                        continue;
                    }

                    if ("Time".Equals(insertColumns[insertIdx].CurrentDate))
                    {
                        tableRowCountScript.Append("CURRENT_TIMESTAMP");
                        continue;
                    }
                }

                var value = insertColumns[insertIdx].Value;
                if (value is { Length: > 2 } && value.StartsWith("%") && value.EndsWith("%"))
                {
                    tableRowCountScript.Append(value.Substring(1, value.Length - 2));
                }
                else if (OracleGeneralScript.IsNumericType(insertColumns[insertIdx]) &&
                         insertColumns[insertIdx].Increment > -1)
                {
                    // A counter column starts at its Default as an integer, or 0, and the staged
                    // value is not used, e.g. Default '10' inserts 10.
                    var defaultValue = int.TryParse(insertColumns[insertIdx].Default, out var defaultNumber)
                        ? defaultNumber
                        : 0;
                    tableRowCountScript.Append(defaultValue);
                }
                else if (insertColumns[insertIdx].Default is not null)
                {
                    // As for updates, the Default stands in only for a NULL staged value.
                    tableRowCountScript.Append("NVL(\"SRC\".\"");
                    tableRowCountScript.Append(insertColumns[insertIdx].Name);
                    tableRowCountScript.Append("\", ");
                    tableRowCountScript.Append(
                        OracleGeneralScript.ToEscapedString(insertColumns[insertIdx].Default, insertColumns[insertIdx])
                    );
                    tableRowCountScript.Append(')');
                }
                else
                {
                    if (!string.IsNullOrEmpty(insertColumns[insertIdx].OverrideDataType))
                    {
                        tableRowCountScript.Append("CAST(");
                    }
                    tableRowCountScript.Append("\"SRC\".");
                    tableRowCountScript.Append('"');
                    tableRowCountScript.Append(insertColumns[insertIdx].Name);
                    tableRowCountScript.Append('"');
                    if (!string.IsNullOrEmpty(insertColumns[insertIdx].OverrideDataType))
                    {
                        tableRowCountScript.Append(" AS ");
                        tableRowCountScript.Append(OracleGeneralScript.GetDataTypeSql(insertColumns[insertIdx], true));
                        tableRowCountScript.Append(')');
                    }
                }
            }

            tableRowCountScript.Append(')');
            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            // The insert branch takes only rows stamped INSERT, ending the MERGE statement.
            tableRowCountScript.Append("WHERE \"SRC\".\"");
            tableRowCountScript.Append(Component.GttActionColumn);
            tableRowCountScript.Append("\" = 'INSERT';");

            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            writer.Indentation(false);

            writer.WriteLine();

            // DECODE counts each action in one pass over staging, e.g. 3 INSERT rows, 1 UPDATE and
            // 0 DELETE give ' : Inserted 3 : Updated 1 : Deleted 0'; DELETE rows are staged by
            // then when the table deletes.
            tableRowCountScript.Append("SELECT ' : Inserted ' || TO_CHAR(COUNT(DECODE(\"");
            tableRowCountScript.Append(Component.GttActionColumn);
            tableRowCountScript.Append("\", 'INSERT', 1, NULL))) || ' : Updated ' || TO_CHAR(COUNT(DECODE(\"");
            tableRowCountScript.Append(Component.GttActionColumn);
            tableRowCountScript.Append("\", 'UPDATE', 1, NULL))) || ' : Deleted ' || TO_CHAR(COUNT(DECODE(\"");
            tableRowCountScript.Append(Component.GttActionColumn);
            tableRowCountScript.Append("\", 'DELETE', 1, NULL)))");
            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            tableRowCountScript.Append("INTO ");
            tableRowCountScript.Append(OracleVariableHelper.GetTableReportSummaryVariableName(tableDef));
            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            tableRowCountScript.Append("FROM ");
            tableRowCountScript.Append(Component.GetTempTableName(tableDef));
            tableRowCountScript.Append(';');

            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();

            writer.WriteLine();

            // The summary is written to server output after the target table's name.
            tableRowCountScript.Append("dbms_output.put_line('INFO: ");
            tableRowCountScript.Append(GetTableName(tableDef));
            tableRowCountScript.Append("' || ");
            tableRowCountScript.Append(OracleVariableHelper.GetTableReportSummaryVariableName(tableDef));
            tableRowCountScript.Append(");");

            writer.WriteLine(tableRowCountScript.ToString());
            tableRowCountScript.Clear();
            writer.WriteLine();
        }

        /// <summary>
        /// Rewrites one row's XML through every XPath of the column, sharing xmlSubstitutions with
        /// the caller, and appends the result as an escaped literal when a line is given.
        /// </summary>
        protected void ProcessXmlColumn(IDbConnection conn, string schema,
            ColumnDefinition columnDefinition, Dictionary<string, XmlSubstitutionResult> xmlSubstitutions,
            DataRow row, StringBuilder? line = null)
        {
            var xmlColumn = columnDefinition.XmlColumn
                ?? throw new InvalidOperationException($"Column '{columnDefinition.Name}' has no Xml definition.");
            // Parse throws on text that is not well-formed XML; ProcessTable skips NULL cells
            // before calling.
            var xmldoc = XDocument.Parse(row[columnDefinition.Name].ToString() ?? string.Empty);

            foreach (var xpath in xmlColumn.Xpaths)
            {
                ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, xmldoc, xpath);
            }

            if (line != null)
            {
                line.Append(
                    OracleGeneralScript.ToEscapedString(
                        xmldoc.ToString(SaveOptions.DisableFormatting), columnDefinition)
                );
            }
        }

        /// <summary>
        /// Applies one XPath to a document: nested XPaths first, inside XML held in the selected
        /// attributes or text, then this XPath's lookups, which replace each selected value
        /// matching a lookup row with its hash and record what the hash stands for.
        /// </summary>
        private void ProcessXmlColumnXpath(
            IDbConnection conn, 
            string schema,
            Dictionary<string, XmlSubstitutionResult> xmlSubstitutions, 
            XDocument xmldoc,
            XmlColumnXpath xpath)
        {
            if (xpath.Xpaths.Count > 0)
            {
                // The selection is evaluated again for each nested XPath, so each sees the values
                // the previous one wrote back.
                foreach (var nestedXpath in xpath.Xpaths)
                {
                    var xpathresults = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);
                    if ("Attribute".Equals(xpath.Type))
                    {
                        // Each selected attribute whose value parses as XML is processed as a
                        // document of its own and written back, with the XPath's Declaration first
                        // when set; a value that does not parse is logged and kept.
                        foreach (var attribute in xpathresults.Cast<XAttribute>())
                        {
                            if (attribute != null)
                            {
                                try
                                {
                                    // Attempt to parse as xml.
                                    var innerxmldoc = XDocument.Parse(attribute.Value);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, innerxmldoc, nestedXpath);

                                    // Serialize the xmldoc to the attribute
                                    var sb = new StringBuilder();
                                    if (!string.IsNullOrEmpty(xpath.Declaration))
                                    {
                                        sb.Append(xpath.Declaration);
                                    }
                                    sb.Append(innerxmldoc.ToString(SaveOptions.DisableFormatting));
                                    attribute.Value = sb.ToString();                                
                                }
                                catch (System.Xml.XmlException ex)
                                {
                                    Log.LogWarning(
                                        ex,
                                        "Nested Xpath Attribute Select {Select} contains invalid Xml: {Value}",
                                        xpath.Select, attribute.Value);
                                }
                            }
                            else
                            {
                                Log.LogWarning(
                                    "Xpath Attribute Select {Select} selected null attribute at: {Value}",
                                    xpath.Select, xpathresults.ToString());
                            }
                        }
                    }
                    else if ("Element".Equals(xpath.Type))
                    {
                        // For an element, each of its own text nodes is a candidate; a text node
                        // selected directly is a candidate itself.
                        var nodes = xpathresults is IList<object> list ? list : xpathresults.Cast<object>().ToList();
                        foreach (var element in nodes.OfType<XElement>())
                        {
                            if (element is not null)
                            {
                                foreach (var text in element.Nodes().OfType<XText>())
                                {
                                    if (text is not null)
                                    {
                                        var textValue = text.Value;
                                        try
                                        {
                                            // Attempt to parse as xml.    
                                            var innerxmldoc = XDocument.Parse(textValue);
                                            ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, innerxmldoc, nestedXpath);
                                            // Written back without formatting.
                                            text.Value = innerxmldoc.ToString(SaveOptions.DisableFormatting);
                                        }
                                        catch (System.Xml.XmlException ex)
                                        {
                                            Log.LogWarning(
                                                ex,
                                                "Nested Element Xpath Select {Select} contains invalid Xml: {Value}",
                                                xpath.Select, textValue);
                                        }
                                    }
                                }
                            }
                        }

                        foreach (var text in nodes.OfType<XText>())
                        {
                            if (text is not null)
                            {
                                var textValue = text.Value;
                                try
                                {
                                    // Attempt to parse as xml.
                                    var innerxmldoc = XDocument.Parse(textValue);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, innerxmldoc, nestedXpath);
                                    text.Value = innerxmldoc.ToString(SaveOptions.DisableFormatting);
                                }
                                catch (System.Xml.XmlException ex)
                                {
                                    Log.LogWarning(
                                        ex,
                                        "Nested Element Xpath Select {Select} contains invalid Xml: {Value}",
                                        xpath.Select, textValue);
                                }
                            }
                        }
                    }
                }
            }

            // Lookups run after the nested XPaths, on the values those left.
            if (xpath.Lookups.Count > 0)
            {
                // One substitution map per Select expression, shared by every lookup of this XPath
                // and, through the caller's dictionary, by every row using it.
                if (!xmlSubstitutions.TryGetValue(xpath.Select, out var xpathMap))
                {
                    xpathMap = new XmlSubstitutionResult();
                    xmlSubstitutions.Add(xpath.Select, xpathMap);
                }

                foreach (var lookup in xpath.Lookups)
                {
                    // The database is asked only for selected values that are not yet hashes; the
                    // selection is then evaluated again because an earlier lookup of the same
                    // XPath may have replaced values.
                    var lookupResult = XpathLookupResults(conn, xpath.Select, xpath.Type, schema, lookup, xmldoc, xpathMap);
                    var xpathresults = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);

                    if ("Attribute".Equals(xpath.Type))
                    {
                        // Every node an Attribute XPath selects must be an attribute, since each
                        // is cast to XAttribute.
                        foreach (XAttribute attribute in xpathresults)
                        {
                            // The lookup column's value is compared as text with the attribute's;
                            // the first matching row is taken, and a value with no match stays as
                            // it was.
                            var resultRow = AsEnumerable(lookupResult).Where(lookupRow =>
                                Convert.ToString(GetField<object>(lookupRow, lookup.Column)) == attribute.Value).FirstOrDefault();

                            if (resultRow != null)
                            {
                                var lookupKeyValue = Convert.ToString(resultRow["HASHBYTES"]) ?? string.Empty;

                                // A reference is recorded each time a value maps to a hash,
                                // whether or not that key is new.
                                if (lookup.ReferenceId != null)
                                {
                                    xpathMap.AddLookupReference(lookupKeyValue, lookup);
                                }

                                // Key and criteria are recorded only for the first value hashing
                                // to a key, so repeats in this or later rows add nothing.
                                if (!xpathMap.ContainsKey(lookupKeyValue))
                                {
                                    xpathMap.AddKey(
                                        lookupKeyValue, lookup.Column, resultRow[lookup.Column]);

                                    foreach (var criteria in lookup.Criterias)
                                    {
                                        xpathMap.AddCriteria(
                                            lookupKeyValue, criteria.Column, GetField<object>(resultRow, criteria.Column));
                                    }
                                }

                                // The selected value is replaced by its hash.
                                attribute.SetValue(lookupKeyValue);
                            }
                        }
                    }

                    else if ("Element".Equals(xpath.Type))
                    {
                        // Element results get the same matching as attributes, for each element's
                        // own text nodes and then for text nodes selected directly.
                        var nodes = xpathresults is IList<object> list ? list : xpathresults.Cast<object>().ToList();
                        foreach (var element in nodes.OfType<XElement>())
                        {
                            if (element is not null)
                            {
                                foreach (var text in element.Nodes().OfType<XText>())
                                {
                                    var resultRow = AsEnumerable(lookupResult).Where(lookupRow =>
                                        Convert.ToString(GetField<object>(lookupRow, lookup.Column)) == text.Value).FirstOrDefault();

                                    if (resultRow != null)
                                    {
                                        var lookupKeyValue = Convert.ToString(resultRow["HASHBYTES"]) ?? string.Empty;

                                        if (lookup.ReferenceId != null)
                                        {
                                            xpathMap.AddLookupReference(lookupKeyValue, lookup);
                                        }

                                        if (!xpathMap.ContainsKey(lookupKeyValue))
                                        {
                                            xpathMap.AddKey(
                                                lookupKeyValue, lookup.Column, resultRow[lookup.Column]);

                                            foreach (var criteria in lookup.Criterias)
                                            {
                                                xpathMap.AddCriteria(
                                                    lookupKeyValue, criteria.Column, GetField<object>(resultRow, criteria.Column));
                                            }
                                        }

                                        text.Value = lookupKeyValue;
                                    }
                                }
                            }
                        }

                        foreach (var text in nodes.OfType<XText>())
                        {
                            if (text != null)
                            {
                                var resultRow = AsEnumerable(lookupResult).Where(lookupRow =>
                                    Convert.ToString(GetField<object>(lookupRow, lookup.Column)) == text.Value).FirstOrDefault();

                                if (resultRow != null)
                                {
                                    var lookupKeyValue = Convert.ToString(resultRow["HASHBYTES"]) ?? string.Empty;

                                    if (lookup.ReferenceId != null)
                                    {
                                        xpathMap.AddLookupReference(lookupKeyValue, lookup);
                                    }

                                    if (!xpathMap.ContainsKey(lookupKeyValue))
                                    {
                                        xpathMap.AddKey(
                                            lookupKeyValue, lookup.Column, resultRow[lookup.Column]);

                                        foreach (var criteria in lookup.Criterias)
                                        {
                                            xpathMap.AddCriteria(
                                                lookupKeyValue, criteria.Column, GetField<object>(resultRow, criteria.Column));
                                        }
                                    }

                                    text.Value = lookupKeyValue;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ProcessXmlColumnXpath(IDbConnection conn, string schema,
            Dictionary<string, Dictionary<string, string>> xmlSubstitutions, XDocument xmldoc,
            XmlColumnXpath xpath)
        {
            if (xpath.Xpaths.Count > 0)
            {
                foreach (var nestedXpath in xpath.Xpaths)
                {
                    var xpathresults = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);
                    if ("Attribute".Equals(xpath.Type))
                    {
                        foreach (var attribute in xpathresults.Cast<XAttribute>())
                        {
                            if (attribute != null)
                            {
                                try
                                {
                                    // Attempt to parse as xml.
                                    var innerxmldoc = XDocument.Parse(attribute.Value);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, innerxmldoc, nestedXpath);

                                    // Serialize the xmldoc to the attribute
                                    var sb = new StringBuilder();
                                    if (!string.IsNullOrEmpty(xpath.Declaration))
                                    {
                                        sb.Append(xpath.Declaration);
                                    }
                                    sb.Append(innerxmldoc.ToString(SaveOptions.DisableFormatting));
                                    attribute.Value = sb.ToString();                                
                                }
                                catch (System.Xml.XmlException ex)
                                {
                                    Log.LogWarning(
                                        ex,
                                        "Nested Xpath Attribute Select {Select} contains invalid Xml: {Value}",
                                        xpath.Select, attribute.Value);
                                }
                            }
                            else
                            {
                                Log.LogWarning(
                                    "Xpath Attribute Select {Select} selected null attribute at: {Value}",
                                    xpath.Select, xpathresults.ToString());
                            }
                        }
                    }
                    else if ("Element".Equals(xpath.Type))
                    {
                        var nodes = xpathresults is IList<object> list ? list : xpathresults.Cast<object>().ToList();
                        foreach (var element in nodes.OfType<XElement>())
                        {
                            if (element is not null)
                            {
                                foreach (var text in element.Nodes().OfType<XText>())
                                {
                                    if (text is not null)
                                    {
                                        var textValue = text.Value;
                                        try
                                        {
                                            // Attempt to parse as xml.    
                                            var innerxmldoc = XDocument.Parse(textValue);
                                            ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, innerxmldoc, nestedXpath);
                                            text.Value = innerxmldoc.ToString(SaveOptions.DisableFormatting);
                                        }
                                        catch (System.Xml.XmlException ex)
                                        {
                                            Log.LogWarning(
                                                ex,
                                                "Nested Element Xpath Select {Select} contains invalid Xml: {Value}",
                                                xpath.Select, textValue);
                                        }
                                    }
                                }
                            }
                        }

                        foreach (var text in nodes.OfType<XText>())
                        {
                            if (text is not null)
                            {
                                var textValue = text.Value;
                                try
                                {
                                    // Attempt to parse as xml.
                                    var innerxmldoc = XDocument.Parse(textValue);
                                    ProcessXmlColumnXpath(conn, schema, xmlSubstitutions, innerxmldoc, nestedXpath);
                                    text.Value = innerxmldoc.ToString(SaveOptions.DisableFormatting);
                                }
                                catch (System.Xml.XmlException ex)
                                {
                                    Log.LogWarning(
                                        ex,
                                        "Nested Element Xpath Select {Select} contains invalid Xml: {Value}",
                                        xpath.Select, textValue);
                                }
                            }
                        }
                    }
                }
            }

            if (xpath.Lookups.Count > 0)
            {
                if (!xmlSubstitutions.TryGetValue(xpath.Select, out var xpathMap))
                {
                    xpathMap = [];
                    xmlSubstitutions.Add(xpath.Select, xpathMap);
                }

                foreach (var lookup in xpath.Lookups)
                {
                    var lookupResult = XpathLookupResults(conn, xpath.Select, xpath.Type, schema, lookup, xmldoc, xpathMap);
                    var xpathresults = (IEnumerable)xmldoc.XPathEvaluate(xpath.Select);

                    if ("Attribute".Equals(xpath.Type))
                    {
                        foreach (XAttribute attribute in xpathresults)
                        {
                            var resultRow = AsEnumerable(lookupResult).Where(lookupRow =>
                                Convert.ToString(GetField<object>(lookupRow, lookup.Column)) == attribute.Value).FirstOrDefault();

                            if (resultRow != null)
                            {
                                var lookupKeyValue = Convert.ToString(resultRow["HASHBYTES"]) ?? string.Empty;

                                if (!xpathMap.ContainsKey(lookupKeyValue))
                                {
                                    StringBuilder? lookupValue = null;
                                    foreach (var criteria in lookup.Criterias)
                                    {
                                        if (lookupValue == null)
                                        {
                                            lookupValue = new StringBuilder();
                                        }
                                        else
                                        {
                                            lookupValue.Append(", ");
                                        }
                                        var rawValue = GetField<object>(resultRow, criteria.Column);
                                        lookupValue.Append(criteria.Column);
                                        lookupValue.Append('=');
                                        if (rawValue == null)
                                        {
                                            lookupValue.Append("NULL");
                                        }
                                        else
                                        {
                                            lookupValue.Append('\'');
                                            lookupValue.Append(rawValue);
                                            lookupValue.Append('\'');
                                        }
                                    }
                                    if (lookupValue is not null)
                                        xpathMap.Add(lookupKeyValue, lookupValue.ToString());
                                }

                                attribute.SetValue(lookupKeyValue);
                            }
                        }
                    }
                    else if ("Element".Equals(xpath.Type))
                    {
                        var nodes = xpathresults is IList<object> list ? list : xpathresults.Cast<object>().ToList();
                        foreach (var element in nodes.OfType<XElement>())
                        {
                            if (element is not null)
                            {
                                foreach (var text in element.Nodes().OfType<XText>())
                                {
                                    var resultRow = AsEnumerable(lookupResult).Where(lookupRow =>
                                        Convert.ToString(GetField<object>(lookupRow, lookup.Column)) == text.Value).FirstOrDefault();

                                    if (resultRow != null)
                                    {
                                        var lookupKeyValue = Convert.ToString(resultRow["HASHBYTES"]) ?? string.Empty;

                                        if (!xpathMap.ContainsKey(lookupKeyValue))
                                        {
                                            StringBuilder? lookupValue = null;
                                            foreach (var criteria in lookup.Criterias)
                                            {
                                                if (lookupValue == null)
                                                {
                                                    lookupValue = new StringBuilder();
                                                }
                                                else
                                                {
                                                    lookupValue.Append(", ");
                                                }
                                                lookupValue.Append(criteria.Column);
                                                lookupValue.Append('=');
                                                lookupValue.Append(GetField<object>(resultRow, criteria.Column));
                                            }
                                            if (lookupValue is not null)
                                                xpathMap.Add(lookupKeyValue, lookupValue.ToString());
                                        }

                                        text.Value = lookupKeyValue;
                                    }
                                }
                            }
                        }

                        foreach (var text in nodes.OfType<XText>())
                        {
                            if (text is not null)
                            {
                                var resultRow = AsEnumerable(lookupResult).Where(lookupRow =>
                                    Convert.ToString(GetField<object>(lookupRow, lookup.Column)) == text.Value).FirstOrDefault();

                                if (resultRow != null)
                                {
                                    var lookupKeyValue = Convert.ToString(resultRow["HASHBYTES"]) ?? string.Empty;

                                    if (!xpathMap.ContainsKey(lookupKeyValue))
                                    {
                                        StringBuilder? lookupValue = null;
                                        foreach (var criteria in lookup.Criterias)
                                        {
                                            if (lookupValue == null)
                                            {
                                                lookupValue = new StringBuilder();
                                            }
                                            else
                                            {
                                                lookupValue.Append(", ");
                                            }
                                            lookupValue.Append(criteria.Column);
                                            lookupValue.Append('=');
                                            lookupValue.Append(GetField<object>(resultRow, criteria.Column));
                                        }
                                        if (lookupValue is not null)
                                            xpathMap.Add(lookupKeyValue, lookupValue.ToString());
                                    }

                                    text.Value = lookupKeyValue;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the count variable for a rule: the lookup table name without leading '#' or '@',
        /// with every character but letters, digits, '#', '$' and '_' turned to '_', in lower case,
        /// then '_rc' and the rule number; e.g. '#Order Lines' and rule 3 give order_lines_rc3.
        /// </summary>
        private static string NotFoundVariable(Lookup lookup, int number)
        {
            var table = string.Concat(lookup.Table.TrimStart('#', '@').Select(c => IsPlainIdentifierCharacter(c) ? c : '_')).ToLowerInvariant();
            // An empty name, or one starting with anything but a letter, is prefixed with 'v_',
            // e.g. '1st' gives v_1st.
            if (table.Length == 0 || !char.IsLetter(table[0]))
            {
                table = "v_" + table;
            }

            var suffix = "_rc" + Convert.ToString(number);
            // The table part is cut so the whole stays within MaxVariableLength, e.g. rule 12
            // gives a five-character suffix _rc12, leaving 25 characters for the table part.
            var maxTable = MaxVariableLength - suffix.Length;
            if (table.Length > maxTable)
            {
                table = table.Substring(0, maxTable);
            }
            return table + suffix;
        }

        /// <summary>
        /// Writes one warning block per column for the rules gathered for the default warning; the
        /// count variable is named from the last rule gathered.
        /// </summary>
        private void WriteDefaultNotFoundWarning(ISqlWriter writer, TableDefinition tableDef,
            ColumnDefinition columnDefinition, IReadOnlyList<(Lookup lookup, int ruleNumber)> lookups)
        {
            if (lookups.Count == 0)
                return;

            var (lastLookup, number) = lookups[^1];
            var countVar = NotFoundVariable(lastLookup, number);

            writer.WriteLine("DECLARE");
            writer.Indentation(true);
            writer.WriteLine($"{countVar} INT;");
            writer.Indentation(false);
            writer.WriteLine("BEGIN");
            writer.Indentation(true);

            var script = new StringBuilder();
            script.Append("SELECT COUNT(1) INTO ").Append(countVar)
                .Append(" FROM ").Append(Component.GetTempTableName(tableDef));
            script.Append(" WHERE \"").Append(columnDefinition.Name).Append("\" IS NULL");
            if (Changeset is not null)
                script.Append(" AND ").Append(OracleChangesetScript.AfterRows(Component));
            // The lambda quotes each column name DefaultNotFoundRows asks for, e.g. CODE becomes
            // "CODE".
            script.Append(" AND ").Append(LookupCondition.DefaultNotFoundRows(
                lookups.Select(l => l.lookup), column => $"\"{column}\""))
                .Append(';');
            writer.WriteLine(script.ToString());

            writer.WriteLine($"IF ({countVar} > 0) THEN");
            writer.Indentation(true);
            writer.WriteLine(
                $"dbms_output.put_line('WARN: ' || {countVar} || ' Lookups Not Found for Table {GetTableName(tableDef)} Column \"{columnDefinition.Name}\"');");
            writer.Indentation(false);
            writer.WriteLine("END IF;");
            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.WriteLine();
        }

        /// <summary>
        /// The rows that left a column unresolved only because their source row did not resolve it there.
        /// Nothing is added for a rollback script or for a rule that does not count such rows.
        /// </summary>
        private string UnresolvedAtSource(ColumnDefinition column, Lookup lookup, bool isRollbackScript)
        {
            if (isRollbackScript || !LookupCondition.CountsUnresolvedAtSource(lookup))
                return string.Empty;

            // The branch starts with OR and follows the count's AND conditions; as AND binds
            // tighter than OR, it adds rows on its own, here rows whose column holds a value,
            // which the IS NULL conditions before it exclude.
            var extra = new StringBuilder(" OR (");
            if (Changeset is not null)
                extra.Append(OracleChangesetScript.AfterRows(Component)).Append(" AND ");
            // Such rows hold a value in the column, meet the rule's When, and have NULL in every
            // staged criterion StagedCriteriaWhenUnresolved names.
            extra.Append('(').Append(lookup.When).Append(") AND \"").Append(column.Name).Append("\" IS NOT NULL");

            foreach (var name in LookupCondition.StagedCriteriaWhenUnresolved(column, lookup))
                extra.Append(" AND \"").Append(name).Append("\" IS NULL");

            var numeric = OracleGeneralScript.IsNumericType(column);
            // Empty accepted values are dropped; for a RAW column the rest are upper-cased to
            // compare with RAWTOHEX output.
            var held = LookupCondition.AcceptedValues(column.Lookups, column.Default)
                .Where(value => value.Length > 0);
            var (field, upper) = AsText(column);
            if (upper)
                held = held.Select(text => text.ToUpperInvariant());
            // Numbers go through AsNumbers unquoted; text is quoted with single quotes doubled,
            // e.g. it's becomes 'it''s'.
            var literals = numeric
                ? LookupCondition.AsNumbers(held)
                : held.Select(text => $"'{text.Replace("'", "''", StringComparison.Ordinal)}'");
            var list = string.Join(", ", literals);
            // With no accepted values the NOT IN test is left out instead of written as an empty
            // list.
            if (list.Length > 0)
                extra.Append(" AND ").Append(field).Append(" NOT IN (").Append(list).Append(')');

            return extra.Append(')').ToString();
        }

        /// <summary>
        /// Reads a column as text. The flag is whether the result is then folded to upper case before it is
        /// compared: RAWTOHEX gives upper-case hexadecimal.
        /// </summary>
        private static (string expression, bool upper) AsText(ColumnDefinition column)
            => AsText(column, $"\"{column.Name}\"");

        /// <summary>
        /// Reads a column BY NAME as text, by the rule of the column's data type.
        /// </summary>
        internal static (string expression, bool upper) AsText(ColumnDefinition column, string name)
        {
            // Type names are compared trimmed and upper-cased, e.g. ' varchar2 ' reads as
            // VARCHAR2.
            var type = column.DataType.Trim().ToUpperInvariant();
            // A number already reads as it is written.
            if (OracleGeneralScript.IsNumericType(column))
                return new(name, false);
            // Both CLOB and NCLOB end in CLOB; only their first 4000 characters are compared.
            if (type.EndsWith("CLOB", StringComparison.Ordinal))
                return new($"DBMS_LOB.SUBSTR({name}, 4000)", false);
            if (type.StartsWith("RAW", StringComparison.Ordinal))
                return new($"RAWTOHEX({name})", true);
            if (type.StartsWith("VARCHAR", StringComparison.Ordinal) ||
                type.StartsWith("NVARCHAR", StringComparison.Ordinal) ||
                type.StartsWith("CHAR", StringComparison.Ordinal) ||
                type.StartsWith("NCHAR", StringComparison.Ordinal))
                return new(name, false);
            // Any other type, such as DATE or TIMESTAMP, goes through TO_CHAR.
            return new($"TO_CHAR({name})", false);
        }

        /// <summary>
        /// Writes the MERGE filling one lookup column in staging: staged rows are joined to the
        /// lookup table on every criterion, and the lookup value is copied into the column wherever
        /// it is still NULL.
        /// </summary>
        private void WriteLookup(ISqlWriter writer, TableDefinition tableDef, ColumnDefinition columnDefinition,
            Lookup lookup)
        {
            var indexScript = new StringBuilder();
            indexScript.Append("-- Update the lookup field ");
            indexScript.Append(GetTableName(tableDef));
            indexScript.Append(":\"");
            indexScript.Append(columnDefinition.Name);
            indexScript.Append("\" via ");
            indexScript.Append(GetTableName(lookup.RequireLookupTableDefinition));

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            indexScript.Append("MERGE INTO ");
            indexScript.Append(Component.GetTempTableName(tableDef));
            indexScript.Append(" \"TGT\"");

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            indexScript.Append("USING ( ");
            writer.WriteLine(indexScript.ToString());

            indexScript.Clear();

            indexScript.Append("SELECT DISTINCT ");

            // Prefix and Suffix are literal text around the value, e.g. Prefix ID- gives 'ID-' ||
            // value.
            if (!string.IsNullOrEmpty(lookup.Prefix))
            {
                indexScript.Append('\'');
                indexScript.Append(lookup.Prefix);
                indexScript.Append("' || ");
            }

            if (!string.IsNullOrEmpty(lookup.Type))
            {
                indexScript.Append("CAST(");
            }

            indexScript.Append('"');
            indexScript.Append(lookup.TableAlias);
            indexScript.Append('"');
            indexScript.Append('.');
            indexScript.Append('"');
            indexScript.Append(lookup.Column);
            indexScript.Append('"');

            if (!string.IsNullOrEmpty(lookup.Type))
            {
                indexScript.Append(" AS ");
                indexScript.Append(
                    OracleGeneralScript.GetDataTypeSql(
                        lookup.Type,
                        lookup.Length,
                        lookup.Precision,
                        lookup.Scale));
                indexScript.Append(')');
            }

            if (!string.IsNullOrEmpty(lookup.Suffix))
            {
                indexScript.Append(" || '");
                indexScript.Append(lookup.Suffix);
                indexScript.Append('\'');
            }

            // The value is selected under As when set, else under the lookup column's name; the
            // SET clause below reads the same name.
            indexScript.Append(" AS ");
            indexScript.Append('"');

            if (!string.IsNullOrEmpty(lookup.As))
            {
                indexScript.Append(lookup.As);
            }
            else
            {
                indexScript.Append(lookup.Column);
            }

            indexScript.Append('"');

            // The criterion columns follow under their own names, for the outer ON clause.
            foreach (var criteria in lookup.Criterias)
            {
                indexScript.Append(", ");
                indexScript.Append('"');
                indexScript.Append(lookup.RequireLookupTableDefinition.Alias);
                indexScript.Append('"');
                indexScript.Append('.');
                indexScript.Append('"');
                indexScript.Append(criteria.Column);
                indexScript.Append('"');
            }

            writer.Indentation(true);
            writer.WriteLine(indexScript.ToString());

            indexScript.Clear();

            indexScript.Append("FROM ");
            indexScript.Append(Component.GetTempTableName(tableDef));
            indexScript.Append($" \"{Component.TempTableAlias}\"");

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            // LEFT JOIN unless the rule is Inner.
            indexScript.Append(!lookup.Inner ? "LEFT JOIN " : "INNER JOIN ");
            indexScript.Append(GetTableName(lookup.RequireLookupTableDefinition));
            indexScript.Append(' ');
            indexScript.Append('"');
            indexScript.Append(lookup.RequireLookupTableDefinition.Alias);
            indexScript.Append('"');

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            indexScript.Append("ON ");
            var index = 0;
            foreach (var lookupColumn in lookup.Criterias)
            {
                if (index > 0)
                {
                    indexScript.Append(" AND ");
                }
                // NVL to the text 'NULL' on both sides lets a NULL criterion match a NULL staged
                // value, which a plain = would not.
                indexScript.Append("NVL(");
                indexScript.Append('"');
                indexScript.Append(lookup.TableAlias);
                indexScript.Append('"');
                indexScript.Append('.');
                indexScript.Append('"');
                indexScript.Append(lookupColumn.Column);
                indexScript.Append('"');
                indexScript.Append(", 'NULL') = ");
                indexScript.Append("NVL(");
                // Staged criterion columns are named alias_column, as in ProcessTable.
                indexScript.Append($"\"{Component.TempTableAlias}\".");
                indexScript.Append('"');
                indexScript.Append(lookup.TableAlias);
                indexScript.Append('_');
                indexScript.Append(lookupColumn.Column);
                indexScript.Append('"');
                indexScript.Append(", 'NULL')");

                index++;
            }
            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            // Only filters marked DeployTime are written; the first one opens WHERE and each later
            // one starts with AND.
            var where = true;
            if (lookup.Filters.Any())
            {
                foreach (var filter in lookup.Filters)
                {
                    if (filter.Type.Equals(FilterType.Value))
                    {
                        if (filter is not FilterValue filterValue || !filterValue.DeployTime)
                            continue;

                        if (where)
                        {
                            indexScript.Append("WHERE ");
                            where = false;
                        }
                        else
                        {
                            indexScript.Append("AND ");
                        }

                        if (filterValue is not null)
                        {
                            // The numeric operator writes ISNUMERIC(column) = 1 when Value is
                            // 'true' and = 0 otherwise.
                            if ("numeric".Equals(filterValue.Operator))
                            {
                                indexScript.Append("ISNUMERIC(");
                            }

                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                indexScript.Append("CAST(");
                            }
                            indexScript.Append('"');
                            indexScript.Append(lookup.TableAlias);
                            indexScript.Append("\".\"");
                            indexScript.Append(filterValue.Column);
                            indexScript.Append('"');
                            if (!string.IsNullOrEmpty(filterValue.DataType))
                            {
                                indexScript.Append("AS ");
                                indexScript.Append(
                                    OracleGeneralScript.GetDataTypeSql(
                                        filterValue.DataType,
                                        filterValue.Length,
                                        filterValue.Precision,
                                        filterValue.Scale));
                                indexScript.Append(')');
                            }

                            if ("numeric".Equals(filterValue.Operator))
                            {
                                indexScript.Append(')');
                                indexScript.Append(" = ");
                                indexScript.Append("true".Equals(filterValue.Value) ? 1 : 0);
                            }
                            else
                            {
                                indexScript.Append(' ');
                                indexScript.Append(filterValue.EscapedOperator);
                                indexScript.Append(' ');
                                // A value is written unquoted for a numeric type, taken from the
                                // filter's DataType when set, else from the lookup table's column;
                                // an unknown column gets quotes.
                                if (!string.IsNullOrEmpty(filterValue.DataType))
                                {
                                    if (OracleDataTypeHelper.IsNumericType(filterValue.DataType))
                                    {
                                        indexScript.Append(filterValue.Value);
                                    }
                                    else
                                    {
                                        indexScript.Append('\'');
                                        indexScript.Append(filterValue.Value);
                                        indexScript.Append('\'');
                                    }
                                }
                                else
                                {
                                    var filterColumn = lookup.RequireLookupTableDefinition.GetColumnDefinition(filterValue.Column);
                                    if (filterColumn is not null)
                                    {
                                        if (OracleDataTypeHelper.IsNumericType(filterColumn.DataType))
                                        {
                                            indexScript.Append(filterValue.Value);
                                        }
                                        else
                                        {
                                            indexScript.Append('\'');
                                            indexScript.Append(filterValue.Value);
                                            indexScript.Append('\'');
                                        }
                                    }
                                    else
                                    {
                                        indexScript.Append('\'');
                                        indexScript.Append(filterValue.Value);
                                        indexScript.Append('\'');
                                    }
                                }
                            }
                        }
                    }

                    if (filter.Type.Equals(FilterType.SubQuery))
                    {
                        if (filter is not FilterSubQuery filterSq || !filterSq.DeployTime)
                            continue;

                        if (where)
                        {
                            indexScript.Append("WHERE ");
                            where = false;
                        }
                        else
                        {
                            indexScript.Append("AND ");
                        }

                        if (filterSq is not null)
                        {
                            if (!string.IsNullOrEmpty(filterSq.DataType))
                            {
                                indexScript.Append("CAST(");
                            }
                            indexScript.Append('"');
                            indexScript.Append(lookup.TableAlias);
                            indexScript.Append("\".\"");
                            indexScript.Append(filterSq.Column);
                            indexScript.Append('"');
                            if (!string.IsNullOrEmpty(filterSq.DataType))
                            {
                                indexScript.Append("AS ");
                                indexScript.Append(
                                    OracleGeneralScript.GetDataTypeSql(
                                        filterSq.DataType,
                                        filterSq.Length,
                                        filterSq.Precision,
                                        filterSq.Scale));
                                indexScript.Append(')');
                            }

                            indexScript.Append(' ');
                            // A subquery filter compares the column with its subquery using the
                            // filter's operator upper-cased, or IN when none is set.
                            if (string.IsNullOrEmpty(filterSq.EscapedOperator))
                            {
                                indexScript.Append("IN");
                            }
                            else
                            {
                                indexScript.Append(filterSq.EscapedOperator.ToUpperInvariant());
                            }
                            indexScript.Append(" (");
                            indexScript.Append(filterSq.SubQuery);
                            indexScript.Append(')');
                        }
                    }

                    if (filter.Type.Equals(FilterType.Exists))
                    {
                        if (filter is not FilterExists filterEx || !filterEx.DeployTime)
                            continue;

                        if (where)
                        {
                            indexScript.Append("WHERE ");
                            where = false;
                        }
                        else
                        {
                            indexScript.Append("AND ");
                        }

                        if (filterEx is not null)
                        {
                            // An exists filter writes EXISTS, or NOT EXISTS, over its subquery.
                            if (filterEx.NotExists)
                            {
                                indexScript.Append("NOT ");
                            }
                            indexScript.Append("EXISTS (");
                            indexScript.Append(filterEx.SubQuery);
                            indexScript.Append(')');
                        }
                    }

                    // Once a filter has been written, each iteration flushes its line; a skipped
                    // filter continues before reaching here.
                    if (!where)
                    {
                        writer.WriteLine(indexScript.ToString());
                        indexScript.Clear();
                    }
                }
            }
            writer.Indentation(false);
            indexScript.Append(") SRC ON (");
            index = 0;
            // The outer ON repeats the NVL matching between the selected criterion values and the
            // staged alias_column values.
            foreach (var lookupColumn in lookup.Criterias)
            {
                if (index > 0)
                {
                    indexScript.Append(" AND ");
                }
                indexScript.Append("NVL(");
                indexScript.Append('"');
                indexScript.Append("SRC");
                indexScript.Append('"');
                indexScript.Append('.');
                indexScript.Append('"');
                indexScript.Append(lookupColumn.Column);
                indexScript.Append('"');
                indexScript.Append(", 'NULL') = ");
                indexScript.Append("NVL(");
                indexScript.Append("\"TGT\".");
                indexScript.Append('"');
                indexScript.Append(lookup.TableAlias);
                indexScript.Append('_');
                indexScript.Append(lookupColumn.Column);
                indexScript.Append('"');
                indexScript.Append(", 'NULL')");

                index++;
            }
            indexScript.Append(')');
            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            writer.WriteLine("WHEN MATCHED THEN UPDATE");

            indexScript.Append("SET ");
            indexScript.Append('"');
            indexScript.Append("TGT");
            indexScript.Append("\".\"");
            indexScript.Append(columnDefinition.Name);
            indexScript.Append("\" = \"");
            indexScript.Append("SRC");
            indexScript.Append("\".\"");
            if (!string.IsNullOrEmpty(lookup.As))
            {
                indexScript.Append(lookup.As);
            }
            else
            {
                indexScript.Append(lookup.Column);
            }
            indexScript.Append('"');

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            // Only rows still NULL are updated, so a value already staged or set by an earlier
            // rule is kept.
            indexScript.Append("WHERE \"TGT\".");
            indexScript.Append('"');
            indexScript.Append(columnDefinition.Name);
            indexScript.Append('"');
            indexScript.Append(" IS NULL;");
            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            indexScript.Append("dbms_output.put_line('INFO: ");
            indexScript.Append(GetTableName(tableDef));
            indexScript.Append(" : ");
            indexScript.Append(columnDefinition.Name);
            indexScript.Append(" Lookup Via ");
            indexScript.Append(GetTableName(lookup.RequireLookupTableDefinition));
            indexScript.Append(" Identifiers Matched : ' || sql%rowcount);");
            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            writer.WriteLine();
        }

        /// <summary>
        /// Stamps INSERT on staged rows whose identity appears in staging but, through MINUS, not
        /// in the target rows with the same identity.
        /// </summary>
        private void WriteIdentifyInserts(ISqlWriter writer, TableDefinition tableDef)
        {
            var indexScript = new StringBuilder();
            indexScript.Append("-- IDENTIFY INSERTS : ");
            indexScript.Append(tableDef.Name);
            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            indexScript.Append("UPDATE ");
            indexScript.Append(Component.GetTempTableName(tableDef));
            indexScript.Append($" {Component.TempTableAlias}");

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            indexScript.Append("SET ");
            indexScript.Append($"\"{Component.TempTableAlias}\".\"");
            indexScript.Append(Component.GttActionColumn);
            indexScript.Append("\" = 'INSERT' WHERE EXISTS");

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            writer.WriteLine("(");

            writer.Indentation(true);

            // The staging side of the set difference takes the alias for index 1, the target side
            // the one for index 2.
            var index = 1;
            var aa = TableAliasUtil.IntToAA(index);

            indexScript.Append("SELECT ");
            indexScript.Append(OracleGeneralScript.GetIdentityColumns(Component, tableDef, aa));
            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            indexScript.Append("FROM ");
            indexScript.Append(Component.GetTempTableName(tableDef));
            indexScript.Append(" \"");
            indexScript.Append(aa);
            indexScript.Append('"');

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            indexScript.Append("WHERE ");
            indexScript.Append(OracleGeneralScript.GetIdentityJoined(Component, tableDef, aa, Component.TempTableAlias));
            if (Changeset is not null)
            {
                indexScript.Append(" AND ");
                indexScript.Append(OracleChangesetScript.AfterRows(Component, aa));
            }

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            writer.WriteLine("MINUS");

            var targetAlias = TableAliasUtil.IntToAA(index + 1);

            indexScript.Append("SELECT ");
            indexScript.Append(OracleGeneralScript.GetIdentityColumns(Component, tableDef, targetAlias));
            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            indexScript.Append("FROM ");
            indexScript.Append(GetTableName(tableDef));
            indexScript.Append(" \"");
            indexScript.Append(targetAlias);
            indexScript.Append('"');

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            indexScript.Append("WHERE ");
            indexScript.Append(OracleGeneralScript.GetIdentityJoined(Component, tableDef, targetAlias, Component.TempTableAlias));

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();

            writer.Indentation(false);

            // Only rows not yet stamped are touched, so a BEFORE row keeps its action.
            indexScript.Append($") AND \"{Component.TempTableAlias}\".\"");
            indexScript.Append(Component.GttActionColumn);
            indexScript.Append("\" IS NULL;");

            writer.WriteLine(indexScript.ToString());
            indexScript.Clear();
        }

        /// <summary>
        /// Stamps UPDATE on the staged rows whose compared columns differ from the target. Returns whether the
        /// statement was written.
        /// </summary>
        private bool WriteIdentifyUpdates(ISqlWriter writer, TableDefinition tableDef)
        {
            var updateColumns = tableDef.GetUpdateColumnDefinitions().ToArray();
            // Only when some column is actually compared.
            if (updateColumns.Length == 0 || !updateColumns.Any(OracleGeneralScript.IsCompared))
                return false;

            var script = new StringBuilder();
            script.Append("-- IDENTIFY UPDATES : ");
            script.Append(tableDef.Name);
            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("UPDATE ");
            script.Append(Component.GetTempTableName(tableDef));
            script.Append($" {Component.TempTableAlias}");

            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("SET ");
            script.Append($"\"{Component.TempTableAlias}\".\"");
            script.Append(Component.GttActionColumn);
            script.Append("\" = 'UPDATE' WHERE EXISTS");

            writer.WriteLine(script.ToString());
            script.Clear();

            writer.WriteLine("(");

            writer.Indentation(true);

            var index = 1;
            var aa = TableAliasUtil.IntToAA(index);

            script.Append("SELECT ");
            // GetUpdateColumnCriteria is called with true for the staging side and false for the
            // target side; MINUS leaves staged rows whose compared values differ from the target
            // row with the same identity.
            script.Append(OracleGeneralScript.GetUpdateColumnCriteria(updateColumns, aa, true));
            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("FROM ");
            script.Append(Component.GetTempTableName(tableDef));
            script.Append(" \"");
            script.Append(aa);
            script.Append('"');

            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("WHERE ");
            script.Append(OracleGeneralScript.GetIdentityJoined(Component, tableDef, aa, Component.TempTableAlias));
            if (Changeset is not null)
            {
                script.Append(" AND ");
                script.Append(OracleChangesetScript.AfterRows(Component, aa));
            }

            writer.WriteLine(script.ToString());
            script.Clear();

            writer.WriteLine("MINUS");

            var targetAlias = TableAliasUtil.IntToAA(index + 1);

            script.Append("SELECT ");
            script.Append(OracleGeneralScript.GetUpdateColumnCriteria(updateColumns, targetAlias, false));
            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("FROM ");
            script.Append(GetTableName(tableDef));
            script.Append(" \"");
            script.Append(targetAlias);
            script.Append('"');

            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("WHERE ");
            script.Append(OracleGeneralScript.GetIdentityJoined(Component, tableDef, targetAlias, Component.TempTableAlias));

            writer.WriteLine(script.ToString());
            script.Clear();

            writer.Indentation(false);

            script.Append($") AND \"{Component.TempTableAlias}\".\"");
            script.Append(Component.GttActionColumn);
            // Only rows not yet stamped, so rows already marked INSERT stay INSERT; rows equal to
            // the target stay NULL and the final MERGE skips them.
            script.Append("\" IS NULL;");

            writer.WriteLine(script.ToString());
            script.Clear();
            return true;
        }

        /// <summary>
        /// Yields the joins a delete cascades through: joins to a table with a lower template Id
        /// and a relationship other than None, and only when this table sets DeleteCascade.
        /// </summary>
        private static IEnumerable<JoinTable> CascadeJoins(TableDefinition tableDef)
        {
            // Cascade is chosen per table in the template (Table.DeleteCascade), so it
            // never changes behaviour for a template that leaves it unset.
            var table = tableDef.RequireTable;
            // A join to a table with a higher Id is never cascaded from this side.
            foreach (var join in table.JoinTables.Where(jtb => table.Id > jtb.RequireReferenceTable.RequireTable.Id))
            {
                if (!Equals(join.Relationship, Relationship.None))
                {
                    if (table.DeleteCascade == true)
                    {
                        yield return join;
                    }
                }
            }
        }

        /// <summary>
        /// Fails the deploy when more than one target row holds an alternative key of the source rows, for a
        /// table whose primary key is transient. The rows read are kept for the table's processing.
        /// </summary>
        protected void WriteAlternativeKeyCheck(int tableId, ISqlWriter writer, ISqlComponent component,
            IDbConnection conn, Dictionary<int, DataTable> readRows)
        {
            var tableDef = TableFor(tableId);
            // The same rule as ProcessTable, so a table that writes nothing reads nothing here.
            if (!tableDef.RequireTable.InsertEnabled && !tableDef.RequireTable.UpdateEnabled &&
                !tableDef.DeleteEnabled)
            {
                return;
            }

            var altKeys = tableDef.GetAlternativeKeyDefinitions();
            // Only tables with alternative keys and a transient primary key are checked; those are
            // the tables whose keys ProcessTable takes from the target by alternative key.
            if (altKeys.Length == 0 || !tableDef.GetPrimaryKeyDefinitions().Any(pk => pk.Transient))
            {
                return;
            }

            // Once the table qualifies, its rows are read and stored in readRows, so ProcessTable
            // stages these same rows without a second read.
            var rows = RowDataSource is not null
                ? RowDataSource.GetTableData(tableDef, component, false)
                : FillDataTable(OracleQueryHelper.GetTableDataQuery(tableDef, component, false, true), conn);

            readRows[tableId] = rows;

            // If a key column is absent from the result, no check is written but the rows stay in
            // readRows.
            if (altKeys.Any(k => !rows.Columns.Contains(k.Name)))
                return;

            // Only rows that carry every key value identify a row at the target at all: one holding NULL
            // carries no identity.
            var keys = rows.Rows.Cast<DataRow>()
                .Where(row => altKeys.All(k => !row.IsNull(k.Name)))
                .Select(row => string.Join(", ", altKeys.Select(k =>
                    $"{OracleGeneralScript.ToEscapedString(row[k.Name], k)} AS \"{k.Name}\"")))
                .ToList();
            if (keys.Count == 0)
                return;

            // The qualified target name is used in the join and in the error text.
            var target = OracleGeneralScript.GetQualifiedName(tableDef);
            var select = string.Join(", ", altKeys.Select(k => $"\"DS_S\".\"{k.Name}\""));
            var join = string.Join(" AND ", altKeys.Select(k => $"\"DS_S\".\"{k.Name}\" = \"DS_T\".\"{k.Name}\""));
            // Builds the report text, e.g. keys CODE and REGION give 'CODE = ' || TO_CHAR(...) ||
            // ', ' || 'REGION = ' || TO_CHAR(...).
            var report = string.Join(" || ', ' || ", altKeys.Select(k =>
                $"'{k.Name.Replace("'", "''", StringComparison.Ordinal)} = ' || TO_CHAR(\"DS_S\".\"{k.Name}\")"));

            // A source key matched by more than one target row cannot say which row a change means.
            writer.WriteLine($"-- Check {Component.GetTempTableName(tableDef)} Alternative Keys Identify One Row");
            writer.WriteLine("DECLARE");
            writer.Indentation(true);
            writer.WriteLine("v_key VARCHAR2(4000);");
            writer.Indentation(false);

            writer.WriteLine("BEGIN");
            writer.Indentation(true);

            // MIN picks one offending key to report, e.g. CODE = X, REGION = N; a NULL result
            // means none was found.
            writer.WriteLine("SELECT MIN(\"DS_KEY\") INTO v_key FROM (");
            writer.Indentation(true);
            writer.WriteLine("SELECT " + report + " AS \"DS_KEY\"");
            writer.WriteLine("FROM (");
            writer.Indentation(true);
            // Each row's keys become one SELECT ... FROM DUAL joined by UNION ALL, so the source
            // keys reach the database as literals.
            for (var index = 0; index < keys.Count; index++)
                writer.WriteLine("SELECT " + keys[index] + " FROM DUAL" + (index < keys.Count - 1 ? " UNION ALL" : string.Empty));
            writer.Indentation(false);
            writer.WriteLine(") \"DS_S\"");
            // LEFT JOIN keeps a source key with no target row as a group of one; a key matched by
            // two target rows forms a group of two and is reported.
            writer.WriteLine($"LEFT JOIN {target} \"DS_T\" ON {join}");
            writer.WriteLine($"GROUP BY {select}");
            writer.WriteLine($"HAVING COUNT(1) > 1);");
            writer.Indentation(false);

            writer.WriteLine("IF v_key IS NOT NULL THEN");
            writer.Indentation(true);
            writer.WriteLine($"RAISE_APPLICATION_ERROR(-20003, 'Table {target.Replace("'", "''", StringComparison.Ordinal)} : more than one row holds ' || v_key || ', so which row each change means cannot be told. Make the key unique, or correct the template''s alternative key, then deploy again.');");
            writer.Indentation(false);
            writer.WriteLine("END IF;");

            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.WriteLine();
        }

        /// <summary>
        /// The same question asked of a changeset's staged rows: fails the deploy when any staged key is held
        /// by more than one target row.
        /// </summary>
        private void WriteChangesetKeyCheck(ISqlWriter writer, TableDefinition tableDef,
            ColumnDefinition[] altKeys, ChangesetStaging changeset)
        {
            // Reads the staged rows already in the staging table rather than the source rows.
            var source = Component.GetTempTableName(tableDef);
            var target = OracleGeneralScript.GetQualifiedName(tableDef);
            var join = string.Join(" AND ", altKeys.Select(k => $"\"DS_S\".\"{k.Name}\" = \"DS_T\".\"{k.Name}\""));
            var report = string.Join(" || ', ' || ", altKeys.Select(k =>
                $"'{k.Name} = ' || TO_CHAR(\"DS_S\".\"{k.Name}\")"));
            // Single quotes in the work item and table name are doubled, as the subject goes
            // inside a quoted literal.
            var subject = $"{changeset.WorkItem} : {target}".Replace("'", "''", StringComparison.Ordinal);

            writer.WriteLine($"-- Changeset keys held by more than one row of {target}");
            writer.WriteLine("DECLARE");
            writer.Indentation(true);
            writer.WriteLine("v_key VARCHAR2(4000);");
            writer.Indentation(false);
            writer.WriteLine("BEGIN");
            writer.Indentation(true);
            // For each staged row the correlated subquery counts target rows holding its keys; MIN
            // over the failing rows' report text names one key.
            writer.WriteLine($"SELECT MIN({report}) INTO v_key FROM {source} \"DS_S\"");
            writer.WriteLine($"WHERE (SELECT COUNT(1) FROM {target} \"DS_T\" WHERE {join}) > 1;");
            writer.WriteLine("IF v_key IS NOT NULL THEN");
            writer.Indentation(true);
            // The conflict goes to server output before the error is raised.
            writer.WriteLine($"dbms_output.put_line('ERROR: Changeset Conflict : {target.Replace("'", "''", StringComparison.Ordinal)} : Key : ' || v_key);");
            writer.WriteLine($"RAISE_APPLICATION_ERROR(-20002, 'Changeset {subject} : more than one target row holds ' || v_key || ', so which row the change means cannot be told. Make the key unique in the target, then deploy again.');");
            writer.Indentation(false);
            writer.WriteLine("END IF;");
            writer.Indentation(false);
            writer.WriteLine("END;");
            writer.WriteLine();
        }

        /// <summary>
        /// Stages DELETE rows: target keys selected through the table's joins and filters, minus
        /// the keys staging still holds (with a changeset, intersected with the keys it records as
        /// deleted), plus any cascaded rows; each staged row holds only its keys and the DELETE
        /// action.
        /// </summary>
        private void WriteIdentifyDeletes(ISqlWriter writer, TableDefinition tableDef, ISqlComponent itemComponent)
        {
            var script = new StringBuilder();
            script.Append("-- IDENTIFY DELETES : ");
            script.Append(tableDef.Name);
            writer.WriteLine(script.ToString());
            script.Clear();

            // The target's keys are staged as DELETE rows: the primary-key columns, then the alternative-key
            // columns, each column once.
            var primaryKeys = new List<string>();
            script.Append("INSERT INTO ");
            script.Append(Component.GetTempTableName(tableDef));
            script.Append(" (");
            // A column that is both a primary and an alternative key is listed once.
            foreach (var pk in tableDef.GetPrimaryKeyDefinitions())
                if (!primaryKeys.Contains(pk.Name))
                    primaryKeys.Add(pk.Name);
            var keysOwnColumns = OracleGeneralScript.IdentifiedByOwnKey(Component, tableDef);
            foreach (var ak in tableDef.GetAlternativeKeyDefinitions())
                if (!primaryKeys.Contains(ak.Name))
                    primaryKeys.Add(ak.Name);
            // The key columns are listed alphabetically.
            primaryKeys.Sort(StringComparer.OrdinalIgnoreCase);

            var first = true;
            foreach (var key in primaryKeys)
            {
                if (!first)
                    script.Append(", ");
                script.Append('"');
                script.Append(key);
                script.Append('"');
                first = false;
            }
            // The action column always comes last, so the INSERT list and each SELECT list line up
            // column by column.
            if (!first)
                script.Append(", ");
            script.Append('"');
            script.Append(Component.GttActionColumn);
            script.Append('"');
            script.Append(')');
            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("SELECT ");
            first = true;
            foreach (var key in primaryKeys)
            {
                if (!first)
                    script.Append(", ");
                script.Append('"');
                script.Append(tableDef.Alias);
                script.Append("\".\"");
                script.Append(key);
                script.Append('"');
                first = false;
            }
            if (!first)
                script.Append(", ");
            script.Append("'DELETE'");
            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("FROM ");
            script.Append(GetTableName(tableDef));
            script.Append($" \"{tableDef.Alias}\"");
            writer.WriteLine(script.ToString());
            script.Clear();

            // Joins with a relationship other than None are written after FROM, so the filters
            // below can name the joined tables.
            foreach (var join in tableDef.RequireTable.JoinTables)
            {
                if (!Equals(join.Relationship, Relationship.None))
                {
                    script.Append(OracleQueryHelper.ProcessJoinTable(tableDef, join).Trim());

                    writer.WriteLine(script.ToString());
                    script.Clear();
                }
            }

            // The first filter opens WHERE: its trimmed text loses its first four characters and
            // follows WHERE directly; later filters are appended whole, with a space added when
            // they start without one.
            var hasWhere = false;
            var table = tableDef.Table;
            if (table is not null)
            {
                foreach (var filter in table.Filters)
                {
                    if (!hasWhere)
                    {
                        var whereClause = OracleQueryHelper.GetFilterCriterion(tableDef, filter).Trim();
                        script.Append("WHERE ");
                        script.Append(whereClause.Substring(4));
                        hasWhere = true;

                        writer.WriteLine(script.ToString());
                        script.Clear();
                    }
                    else
                    {
                        var whereClause = OracleQueryHelper.GetFilterCriterion(tableDef, filter);
                        if (!whereClause.StartsWith(" "))
                        {
                            script.Append(' ');
                        }
                        script.Append(whereClause);

                        writer.WriteLine(script.ToString());
                        script.Clear();
                    }
                }
            }

            // Join filters continue the same clause; an empty first join filter does not open
            // WHERE.
            foreach (var join in tableDef.RequireTable.JoinTables)
            {
                if (!Equals(join.Relationship, Relationship.None))
                {
                    if (!hasWhere)
                    {
                        var whereClause = OracleQueryHelper.ProcessJoinFilter(join).Trim();
                        if (whereClause.Length > 0)
                        {
                            script.Append("WHERE ");
                            script.Append(whereClause.Substring(4));
                            hasWhere = true;

                            writer.WriteLine(script.ToString());
                            script.Clear();
                        }
                    }
                    else
                    {
                        var whereClause = OracleQueryHelper.ProcessJoinFilter(join);
                        if (!whereClause.StartsWith(" "))
                        {
                            script.Append(' ');
                        }
                        script.Append(whereClause);

                        writer.WriteLine(script.ToString());
                        script.Clear();
                    }
                }
            }

            if (script.Length > 0)
            {
                writer.WriteLine(script.ToString());
                script.Clear();
            }

            // With a changeset, only the keys it records as deleted are kept; otherwise every target key the
            // staged rows no longer hold is a delete.
            var useChangesetKeys = Changeset is not null;
            // Set operations need matching columns: the second SELECT lists primaryKeys in the
            // same order and then the 'DELETE' literal.
            var minusTable = useChangesetKeys ? OracleChangesetScript.BeforeRowAlias : Component.TempTableAlias;
            writer.WriteLine(useChangesetKeys ? "INTERSECT" : "MINUS");

            // A table identified by its own key reads the kept keys back from the target.
            var rowsKeptIn = keysOwnColumns ? "DS_KEPT" : minusTable;
            script.Append("SELECT ");
            first = true;
            foreach (var pk in primaryKeys)
            {
                if (!first)
                    script.Append(", ");
                script.Append('"');
                script.Append(rowsKeptIn);
                script.Append("\".\"");
                script.Append(pk);
                script.Append('"');
                first = false;
            }
            if (!first)
                script.Append(", ");
            script.Append("'DELETE'");
            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("FROM ");
            // With a changeset the FROM reads the rows DeletedRows names; otherwise every staged
            // row under the staging alias.
            var changesetKeys = useChangesetKeys ? OracleChangesetScript.DeletedRows(Component, tableDef) : $"\"{Component.TempTableAlias}\"";
            // With the table's own key, target rows are kept when a staged row (or a changeset's
            // deleted row) matches them through the merge join, and their key values are read from
            // the target.
            if (keysOwnColumns)
            {
                script.Append(GetTableName(tableDef));
                script.Append(" \"DS_KEPT\" WHERE EXISTS (SELECT 1 FROM ");
                script.Append(Component.GetTempTableName(tableDef));
                script.Append(' ');
                script.Append(changesetKeys);
                script.Append(useChangesetKeys ? " AND " : " WHERE ");
                script.Append(OracleGeneralScript.GetMergeOnJoin(tableDef, minusTable, "DS_KEPT"));
                script.Append(')');
            }
            else
            {
                script.Append(Component.GetTempTableName(tableDef));
                script.Append(' ');
                script.Append(changesetKeys);
            }

            // Cascade: also delete the rows of this table joined to parent rows which will be deleted.
            foreach (var join in tableDef.RequireTable.JoinTables)
            {
                // Oracle evaluates MINUS, INTERSECT and UNION left to right with equal precedence,
                // so each UNION adds cascaded rows to the result of the difference above instead
                // of being subtracted.
                if (tableDef.RequireTable.Id > join.RequireReferenceTable.RequireTable.Id)
                {
                    // Cascade is a template setting per table; a table left unset never deletes further than itself.
                    var cascade = tableDef.RequireTable.DeleteCascade == true;
                    if (!join.Relationship.Equals(Relationship.None) && cascade)
                    {
                        if (script.Length > 0)
                        {
                            writer.WriteLine(script.ToString());
                            script.Clear();
                        }

                        writer.WriteLine("UNION");

                        script.Append("SELECT ");
                        first = true;
                        foreach (var pk in primaryKeys)
                        {
                            if (!first)
                                script.Append(", ");
                            script.Append('"');
                            script.Append(tableDef.Alias);
                            script.Append("\".\"");
                            script.Append(pk);
                            script.Append('"');
                            first = false;
                        }

                        if (!first)
                        {
                            script.Append(", ");
                        }

                        script.Append("'DELETE'");
                        writer.WriteLine(script.ToString());
                        script.Clear();

                        script.Append("FROM ");
                        script.Append(GetTableName(tableDef));
                        script.Append(" \"");
                        script.Append(tableDef.Alias);
                        script.Append('"');
                        writer.WriteLine(script.ToString());
                        script.Clear();

                        // The parent's rows are read from its staging table, so its DELETE stamps
                        // must already be staged when this statement runs; only parents with a
                        // lower Id are joined.
                        script.Append("INNER JOIN ");
                        script.Append(
                            $"{Component.GetTempTableName(join.RequireReferenceTable)} \"{join.RequireReferenceTable.Alias}\"");
                        script.Append(" ON ");

                        var pairCount = 0;
                        foreach (var joinColumn in join.JoinColumns)
                        {
                            if (pairCount > 0)
                            {
                                script.Append(" AND ");
                            }

                            script.Append('"');
                            script.Append(join.RequireReferenceTable.Alias);
                            script.Append('"');
                            script.Append('.');
                            script.Append('"');
                            script.Append(joinColumn.ReferenceColumn);
                            script.Append('"');
                            script.Append(" = ");
                            script.Append('"');
                            script.Append(tableDef.Alias);
                            script.Append('"');
                            script.Append('.');
                            script.Append('"');
                            script.Append(joinColumn.Column);
                            script.Append('"');
                            pairCount++;
                        }

                        writer.WriteLine(script.ToString());
                        script.Clear();

                        script.Append("WHERE ");
                        script.Append('"');
                        script.Append(
                            $"{join.RequireReferenceTable.Alias}\".\"{Component.GttActionColumn}\" = 'DELETE'");
                    }
                }
            }

            // The last line left in the builder, a FROM or a cascade WHERE, takes the closing
            // semicolon.
            if (script.Length > 0)
            {
                script.Append(';');
                writer.WriteLine(script.ToString());
                script.Clear();
            }
        }


        private System.Data.DataTable XpathLookupResults(
            System.Data.IDbConnection conn,
            string xpathSelect,
            string xpathType,
            string? schema,
            Lookup lookup,
            XDocument xmldoc,
            Dictionary<string, string> xmlsubs)
        {
            var hasValues = false;
            var script = new StringBuilder();
            script.Append("SELECT ");
            script.Append("CAST(DBMS_CRYPTO.HASH(");
            script.Append("UTL_I18N.STRING_TO_RAW(");
            var i = 0;
            foreach (var criteria in lookup.Criterias)
            {
                if (i > 0)
                {
                    script.Append(" || ");
                }
                script.Append('"');
                script.Append(criteria.Column);
                script.Append('"');
                i++;
            }
            script.Append("),2) AS VARCHAR2(32)) AS HASHBYTES, ");
            script.Append('"');
            script.Append(lookup.Column);
            script.Append('"');
            foreach (var criteria in lookup.Criterias)
            {
                script.Append(", ");
                script.Append('"');
                script.Append(criteria.Column);
                script.Append('"');
            }
            script.Append(" FROM ");
            var condition = schema;
            if (string.IsNullOrEmpty(condition))
            {
                condition = lookup.Schema;
            }
            if (!string.IsNullOrEmpty(condition))
            {
                script.Append('"');
                script.Append(condition);
                script.Append("\".");
            }
            script.Append('"');
            script.Append(lookup.Table);
            script.Append('"');
            script.Append(" WHERE ");
            script.Append('"');
            script.Append(lookup.Column);
            script.Append('"');
            script.Append(" IN ");
            script.Append('(');

            DatabaseTable? lookupDefn;
            if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("@"))
            {
                lookupDefn = LoadTempDatabaseTable(lookup.Table);
            }
            else
            {
                lookupDefn = _databaseModelService.LoadDatabaseTable(conn, condition, lookup.Table);
            }

            if (lookupDefn is null)
            {
                throw new InvalidOperationException(
                    $"Lookup table '{lookup.Table}' on column '{lookup.Column}' was not resolved, so its values cannot be looked up.");
            }

            var columnDefinition = lookupDefn.Columns
                .SingleOrDefault(cc => cc.Name.Equals(lookup.Column, StringComparison.OrdinalIgnoreCase));
            var isNumericColumn = false;
            if (columnDefinition is not null)
            {
                isNumericColumn = OracleDataTypeHelper.IsNumericType(columnDefinition.DataType);
            }

            // Lookup values are quoted as text; a numeric column takes only values that parse as numbers,
            // unquoted.
            var values = 0;
            var xpathresults = (IEnumerable)xmldoc.XPathEvaluate(xpathSelect);
            if ("Attribute".Equals(xpathType))
            {
                foreach (XAttribute attribute in xpathresults)
                {
                    if (!string.IsNullOrEmpty(attribute.Value) && !xmlsubs.ContainsKey(attribute.Value))
                    {
                        // A value a numeric column could never hold is left out of the IN list.
                        if (isNumericColumn &&
                            !(double.TryParse(attribute.Value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var asNumber) &&
                              double.IsFinite(asNumber)))
                        {
                            continue;
                        }

                        if (values > 0) AppendInSeparator(script, lookup.Column, values);
                        if (!isNumericColumn)
                            script.Append('\'');
                        script.Append(isNumericColumn ? attribute.Value : attribute.Value.Replace("'", "''"));
                        if (!isNumericColumn)
                            script.Append('\'');
                        hasValues = true;
                        values++;
                    }
                }
            }
            else if ("Element".Equals(xpathType))
            {
                var pathNodes = xpathresults as object[] ?? xpathresults.Cast<object>().ToArray();
                foreach (var element in pathNodes.OfType<XElement>())
                {
                    if (element != null)
                    {
                        foreach (var text in element.Nodes().OfType<XText>())
                        {
                            if (!string.IsNullOrEmpty(text.Value) && !xmlsubs.ContainsKey(element.Value))
                            {
                                if (isNumericColumn &&
                                    !(double.TryParse(text.Value, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out var asNumber) &&
                                      double.IsFinite(asNumber)))
                                {
                                    continue;
                                }

                                if (values > 0) AppendInSeparator(script, lookup.Column, values);
                                if (!isNumericColumn)
                                    script.Append('\'');
                                script.Append(isNumericColumn ? text.Value : text.Value.Replace("'", "''"));
                                if (!isNumericColumn)
                                    script.Append('\'');
                                hasValues = true;
                                values++;
                            }
                        }
                    }
                }

                foreach (var text in pathNodes.OfType<XText>())
                {
                    if (text != null && !string.IsNullOrEmpty(text.Value) && !xmlsubs.ContainsKey(text.Value))
                    {
                        if (isNumericColumn &&
                            !(double.TryParse(text.Value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var asNumber) &&
                              double.IsFinite(asNumber)))
                        {
                            continue;
                        }

                        if (values > 0) AppendInSeparator(script, lookup.Column, values);
                        if (!isNumericColumn)
                            script.Append('\'');
                        script.Append(isNumericColumn ? text.Value : text.Value.Replace("'", "''"));
                        if (!isNumericColumn)
                            script.Append('\'');
                        hasValues = true;
                        values++;
                    }
                }
            }
            script.Append(')');

            var lookupResult = new DataTable();
            if (hasValues)
            {
                lookupResult = FillDataTable(script.ToString(), conn);
            }

            return lookupResult;
        }

        /// <summary>
        /// Queries the lookup table for every selected value not yet substituted and returns those
        /// rows with a HASHBYTES column of their criteria; with no value to look up no query runs,
        /// and an empty table with no columns is returned, so nothing is replaced.
        /// </summary>
        private System.Data.DataTable XpathLookupResults(
            System.Data.IDbConnection conn,
            string xpathSelect,
            string xpathType,
            string? schema,
            Lookup lookup,
            XDocument xmldoc,
            XmlSubstitutionResult xmlsubs)
        {
            var hasValues = false;
            var script = new StringBuilder();
            script.Append("SELECT ");
            // HASHBYTES hashes the criterion columns concatenated in template order and cast to
            // VARCHAR2(32); equal criteria give equal text, so it can stand for them in the XML.
            script.Append("CAST(DBMS_CRYPTO.HASH(");
            script.Append("UTL_I18N.STRING_TO_RAW(");
            var i = 0;
            foreach (var criteria in lookup.Criterias)
            {
                if (i > 0)
                {
                    script.Append(" || ");
                }
                script.Append('"');
                script.Append(criteria.Column);
                script.Append('"');
                i++;
            }
            script.Append("),2) AS VARCHAR2(32)) AS HASHBYTES, ");
            script.Append('"');
            script.Append(lookup.Column);
            script.Append('"');
            foreach (var criteria in lookup.Criterias)
            {
                script.Append(", ");
                script.Append('"');
                script.Append(criteria.Column);
                script.Append('"');
            }
            script.Append(" FROM ");
            // The schema is the table's, or the lookup's own when the table has none.
            var condition = schema;
            if (string.IsNullOrEmpty(condition))
            {
                condition = lookup.Schema;
            }
            if (!string.IsNullOrEmpty(condition))
            {
                script.Append('"');
                script.Append(condition);
                script.Append("\".");
            }
            script.Append('"');
            script.Append(lookup.Table);
            script.Append('"');
            script.Append(" WHERE ");
            script.Append('"');
            script.Append(lookup.Column);
            script.Append('"');
            script.Append(" IN ");
            script.Append('(');

            DatabaseTable? lookupDefn;
            // Temp names ('#' or '@') are answered from the template's declarations.
            if (lookup.Table.StartsWith("#") || lookup.Table.StartsWith("@"))
            {
                lookupDefn = LoadTempDatabaseTable(lookup.Table);
            }
            else
            {
                lookupDefn = _databaseModelService.LoadDatabaseTable(conn, condition, lookup.Table);
            }

            // Here an unresolved lookup table stops processing with an exception.
            if (lookupDefn is null)
            {
                throw new InvalidOperationException(
                    $"Lookup table '{lookup.Table}' on column '{lookup.Column}' was not resolved, so its values cannot be looked up.");
            }

            // SingleOrDefault throws when two columns match the name ignoring case; when none
            // matches, values are treated as text.
            var columnDefinition = lookupDefn.Columns
                .SingleOrDefault(cc => cc.Name.Equals(lookup.Column, StringComparison.OrdinalIgnoreCase));
            var isNumericColumn = false;
            if (columnDefinition is not null)
            {
                isNumericColumn = OracleDataTypeHelper.IsNumericType(columnDefinition.DataType);
            }

            // Lookup values are quoted as text; a numeric column takes only values that parse as numbers,
            // unquoted.
            var values = 0;
            var xpathresults = (IEnumerable)xmldoc.XPathEvaluate(xpathSelect);
            if ("Attribute".Equals(xpathType))
            {
                foreach (XAttribute attribute in xpathresults)
                {
                    // Empty values and values that are already keys of the map, hashes written
                    // earlier, are not queried again.
                    if (!string.IsNullOrEmpty(attribute.Value) && !xmlsubs.ContainsKey(attribute.Value))
                    {
                        // A value a numeric column could never hold is left out of the IN list.
                        if (isNumericColumn &&
                            !(double.TryParse(attribute.Value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var asNumber) &&
                              double.IsFinite(asNumber)))
                        {
                            continue;
                        }

                        if (values > 0) AppendInSeparator(script, lookup.Column, values);
                        if (!isNumericColumn)
                            script.Append('\'');
                        script.Append(isNumericColumn ? attribute.Value : attribute.Value.Replace("'", "''"));
                        if (!isNumericColumn)
                            script.Append('\'');
                        hasValues = true;
                        values++;
                    }
                }
            }
            else if ("Element".Equals(xpathType))
            {
                var pathNodes = xpathresults as object[] ?? xpathresults.Cast<object>().ToArray();
                foreach (var element in pathNodes.OfType<XElement>())
                {
                    if (element != null)
                    {
                        foreach (var text in element.Nodes().OfType<XText>())
                        {
                            if (!string.IsNullOrEmpty(text.Value) && !xmlsubs.ContainsKey(element.Value))
                            {
                                if (isNumericColumn &&
                                    !(double.TryParse(text.Value, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out var asNumber) &&
                                      double.IsFinite(asNumber)))
                                {
                                    continue;
                                }

                                if (values > 0) AppendInSeparator(script, lookup.Column, values);
                                if (!isNumericColumn)
                                    script.Append('\'');
                                script.Append(isNumericColumn ? text.Value : text.Value.Replace("'", "''"));
                                if (!isNumericColumn)
                                    script.Append('\'');
                                hasValues = true;
                                values++;
                            }
                        }
                    }
                }

                foreach (var text in pathNodes.OfType<XText>())
                {
                    if (text != null && !string.IsNullOrEmpty(text.Value) && !xmlsubs.ContainsKey(text.Value))
                    {
                        if (isNumericColumn &&
                            !(double.TryParse(text.Value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var asNumber) &&
                              double.IsFinite(asNumber)))
                        {
                            continue;
                        }

                        if (values > 0) AppendInSeparator(script, lookup.Column, values);
                        if (!isNumericColumn)
                            script.Append('\'');
                        script.Append(isNumericColumn ? text.Value : text.Value.Replace("'", "''"));
                        if (!isNumericColumn)
                            script.Append('\'');
                        hasValues = true;
                        values++;
                    }
                }
            }
            script.Append(')');

            var lookupResult = new DataTable();
            if (hasValues)
            {
                // An attached row source runs the query; otherwise the connection does.
                lookupResult = RowDataSource is not null
                    ? RowDataSource.ExecuteQuery(script.ToString())
                    : FillDataTable(script.ToString(), conn);
            }

            return lookupResult;
        }

        /// <summary>
        /// Oracle takes at most 1000 expressions in one IN list, so every 1000th value starts a
        /// new list joined with OR.
        /// </summary>
        private static void AppendInSeparator(StringBuilder script, string column, int values)
        {
            // values is the count already written, e.g. with 1000 written the 1001st value opens
            // ') OR "COL" IN (' instead of a comma.
            if (values % 1000 == 0)
                script.Append(") OR \"").Append(column).Append("\" IN (");
            else
                script.Append(", ");
        }

        #region Temp database table lookups

        /// <summary>
        /// Returns the definition declared for a temp table name, or null when none is declared; a
        /// null is not cached, so the declarations are searched again next time.
        /// </summary>
        private DatabaseTable? LoadTempDatabaseTable(string name)
        {
            if (_tempDatabaseTableDictionary.TryGetValue(name, out var tempTable))
            {
                return tempTable;
            }
            
            // Declarations match ignoring case, but the cache key is the name as passed, so 'T'
            // and 't' are converted separately.
            var tempTableDef = Component.TableDefinitions.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (tempTableDef is null)
            {
                Log.LogDebug("No <TempTable> declaration found for '{Name}'", name);
                return null;
            }

            tempTable = new DatabaseTable
            {
                TableName = tempTableDef.Name
            };
            
            foreach (var col in tempTableDef.Columns)
            {
                // Null declared names and types become empty strings.
                tempTable.Columns.Add(new DatabaseColumn
                {
                    Name = col.Name ?? string.Empty,
                    DataType = col.DataType ?? string.Empty,
                    Length = col.Length,
                    Precision = col.Precision,
                    Scale = col.Scale
                });
            }
            // TryAdd keeps whichever entry came first if the same name was added in the meantime;
            // this call still returns its own copy.
            _tempDatabaseTableDictionary.TryAdd(name, tempTable);
            return tempTable;
        }
        #endregion

        /// <summary>
        /// Refuses the changeset against this template unless the template can apply every change it holds --
        /// enforced before any statement is produced.
        /// </summary>
        protected void RequireChangesetSupport(ChangesetStaging changeset, bool deleting, bool structureOnly = false)
        {
            ArgumentNullException.ThrowIfNull(changeset);

            var workItem = changeset.WorkItem;
            // The checks run in a fixed order: delete scripts, structure-only scripts,
            // template-wide refusals, then each table the changeset touches; the first failure
            // throws.
            if (deleting)
                throw new ScriptingException(
                    $"Changeset {workItem} has no delete script: it deletes only the rows it records as deletes");
            if (structureOnly)
                throw new ScriptingException(
                    $"Changeset {workItem} has no structure-only script: a changeset is rows, and a script without its data has none");

            var refusals = ChangesetSupport.Refusals(Component, DatabaseVendor.Oracle);
            if (refusals.Count > 0)
                throw new ScriptingException(
                    $"Changeset {workItem} cannot be applied: {string.Join("; ", refusals)}");

            // Only a table the package changes is checked against what the template deploys.
            var templateName = Component.FileName ?? Component.Name ?? "the template";
            foreach (var table in Component.Tables)
            {
                var counts = changeset.CountsFor(table.Id);
                // Tables the changeset leaves untouched, or that did not resolve, are not checked.
                if (counts.Total == 0 || !TableDictionary.TryGetValue(table.Id, out var tableDef))
                    continue;

                if (!table.InsertEnabled && !table.UpdateEnabled && !tableDef.DeleteEnabled)
                    throw new ScriptingException(
                        $"Changeset {workItem} changes table '{table.TableName}', which template '{templateName}' does not deploy");
                // A table that deploys but does not delete refuses a changeset deleting from it,
                // e.g. 2 deletes give 'deletes 2 row(s)'.
                if (counts.Deletes > 0 && !tableDef.DeleteEnabled)
                    throw new ScriptingException(
                        $"Changeset {workItem} deletes {counts.Deletes} row(s) of table '{table.TableName}', " +
                        $"which template '{templateName}' does not delete from");
            }
        }

        /// <summary>
        /// Generates the deployable script.
        /// </summary>
        public void GenerateScript(
            ISqlWriter writer,
            ISqlComponent component,
            IDbConnection conn,
            bool deleteMode,
            bool deleteAll,
            CancellationToken cancellationToken)
        {
            // deleteAll goes in as the abstract overload's excludeData, with isRollbackScript
            // false.
            GenerateScript(writer, component, conn, deleteMode, deleteAll, isRollbackScript: false,
                cancellationToken);
        }

        /// <summary>
        /// Generates the deployable script. <paramref name="isRollbackScript"/> marks the inverse of a prior
        /// deploy.
        /// </summary>
        public abstract void GenerateScript(
            ISqlWriter writer,
            ISqlComponent component,
            IDbConnection conn,
            bool deleteMode,
            bool excludeData,
            bool isRollbackScript,
            CancellationToken cancellationToken);

        #region Helpers Overridden

        /// <summary>
        /// Prepares whatever the derived class reads from before Resolve loads any table.
        /// </summary>
        protected abstract void InitializeDataSource(IDbConnection conn);

        /// <summary>
        /// Runs a query on the connection and returns its rows; used wherever no row source is
        /// attached.
        /// </summary>
        protected abstract DataTable FillDataTable(string sqlquery, IDbConnection conn);

        /// <summary>
        /// Row access for the value matching in the XPath lookups.
        /// </summary>
        protected abstract IEnumerable<DataRow> AsEnumerable(DataTable dataTable);

        protected abstract T GetField<T>(DataRow dataRow, string column);

        /// <summary>
        /// Setups and teardowns take an optional writer; the overloads below pass null.
        /// </summary>
        protected abstract void ProcessSetups(ISqlWriter? writer, List<StateSetUp> setups, IDbConnection conn);

        protected abstract void ProcessTearDowns(ISqlWriter? writer, List<StateTearDown> teardowns, IDbConnection conn);

        #endregion

        #region Overridden

        /// <summary>
        /// Empties the staging table of a table that deletes.
        /// </summary>
        protected void ProcessCleanUp(int tableId, ISqlWriter writer)
        {
            var tableDef = TableFor(tableId);

            // A table that does not delete gets no clean-up statement.
            if (!tableDef.DeleteEnabled)
                return;

            var script = new StringBuilder();
            script.Append("-- CLEAN UP : ");
            script.Append(Component.GetTempTableName(tableDef));
            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("DELETE FROM ");
            script.Append(Component.GetTempTableName(tableDef));
            script.Append(';');
            writer.WriteLine(script.ToString());
            script.Clear();
        }

        protected void ProcessDelete(int tableId, ISqlWriter writer, bool deleteMode)
        {
            var tableDef = TableFor(tableId);

            // Runs for a table that deletes, or for any table when deleteMode is set.
            if (!tableDef.DeleteEnabled && !deleteMode)
                return;

            var script = new StringBuilder();
            script.Append("-- DELETE : ");
            script.Append(GetTableName(tableDef));
            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("DELETE FROM ");
            script.Append(GetTableName(tableDef));
            script.Append(" \"TGT\"");
            writer.WriteLine(script.ToString());
            script.Clear();

            // Removes each target row that a staged row stamped DELETE matches through the merge
            // join.
            writer.WriteLine("WHERE EXISTS (");

            writer.Indentation(true);

            script.Append("SELECT 1 FROM ");
            script.Append(Component.GetTempTableName(tableDef));
            script.Append(" \"SRC\"");

            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("WHERE \"SRC\".\"");
            script.Append(Component.GttActionColumn);
            script.Append("\" = 'DELETE'");
            writer.WriteLine(script.ToString());
            script.Clear();

            script.Append("AND ");
            script.Append(OracleGeneralScript.GetMergeOnJoin(tableDef, "SRC", "TGT"));

            writer.WriteLine(script.ToString());
            script.Clear();

            writer.Indentation(false);

            writer.WriteLine(");");
        }

        /// <summary>
        /// Processes the setup database scripts.
        /// </summary>
        protected void ProcessSetups(List<StateSetUp> setups, IDbConnection conn)
        {
            ProcessSetups(null, setups, conn);
        }

        /// <summary>
        /// Processes the teardown database scripts.
        /// </summary>
        protected void ProcessTearDowns(List<StateTearDown> teardowns, IDbConnection conn)
        {
            ProcessTearDowns(null, teardowns, conn);
        }

        #endregion

        /// <summary>
        /// The definition of a table this component depends on, or the reason there is none.
        /// </summary>
        protected TableDefinition TableFor(int tableId)
        {
            // The reason Resolve recorded is used when there is one; otherwise a message naming
            // the Id and the template.
            if (!TableDictionary.TryGetValue(tableId, out var tableDef))
                throw new InvalidOperationException(
                    _unreadableTables.TryGetValue(tableId, out var reason)
                        ? reason
                        : $"Table {tableId} of template '{Component.Name}' was not loaded.");

            return tableDef;
        }

        /// <summary>
        /// Why a table could not be resolved: a missing table and one this user may not read look alike, so
        /// the table is probed directly where its name allows.
        /// </summary>
        internal static string WhyUnreadable(IDbConnection conn, string? schema, string tableName)
        {
            // The qualified name is used in the message and, when allowed, in the probe.
            var qualified = string.IsNullOrEmpty(schema) ? tableName : schema + "." + tableName;
            var detail = $"Table '{qualified}' in database '{conn.Database}'";

            // A name that is not a plain identifier is not put into the probe.
            if (!IsPlainIdentifier(tableName) || !string.IsNullOrEmpty(schema) && !IsPlainIdentifier(schema))
                return detail + " was not found, or this user may not read it.";

            try
            {
                // WHERE 1 = 0 returns no rows, so the probe tests only that the table can be read
                // at all.
                using var probe = OracleReads.WithTimeout(conn.CreateCommand());
                probe.CommandText = "SELECT * FROM " + qualified + " WHERE 1 = 0";
                using var reader = OracleReads.Read(probe, probe.ExecuteReader);
                return detail + " can be read, but its columns could not be.";
            }
            catch (Exception ex)
            {
                // Any exception's message becomes the reason.
                return detail + " could not be read: " + ex.Message;
            }
        }

        /// <summary>
        /// Whether a name is made only of letters, digits, '#', '$' and '_', so it can be written into the
        /// probe SQL unquoted.
        /// </summary>
        private static bool IsPlainIdentifier(string identifier) =>
            identifier.Length > 0 && identifier.All(IsPlainIdentifierCharacter);

        /// <summary>
        /// char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII ones.
        /// </summary>
        private static bool IsPlainIdentifierCharacter(char c) => char.IsLetterOrDigit(c) || c is '#' or '$' or '_';

        /// <summary>
        /// Writes a temp table definition for each template table when no PttTablePrefix is set;
        /// TableFor runs first for every table, so an unresolved table throws even when a prefix is
        /// set.
        /// </summary>
        public void GetGlobalTempTableScript(ISqlWriter writer)
        {
            foreach (var table in Component.Tables)
            {
                var tableDef = TableFor(table.Id);
                if (string.IsNullOrEmpty(Component.PttTablePrefix))
                {
                    OracleGeneralScript.WriteTempTable(writer, Component, tableDef);
                }
            }
        }

#region Search & Replace Helpers

        /// <summary>
        /// Resolves the lookups of an XPath and of every XPath nested under it, nested ones first,
        /// in the schema given.
        /// </summary>
        private void InitializeXpathColumn(System.Data.IDbConnection conn, string? schema, XmlColumnXpath xpathColumn)
        {
            foreach (var xpath in xpathColumn.Xpaths)
            {
                InitializeXpathColumn(conn, schema, xpath);
            }

            foreach (var lookup in xpathColumn.Lookups)
            {
                InitializeLookup(conn, schema, lookup);
            }
        }

        /// <summary>
        /// Loads a lookup's table and stores its definition and alias on the lookup; the schema is
        /// used only under IncludeSchema, the lookup's own before the table's.
        /// </summary>
        private void InitializeLookup(System.Data.IDbConnection conn, string? tableSchema, Lookup lookup)
        {
            string? condition = null;
            if (Component.IncludeSchema)
            {
                if (!string.IsNullOrEmpty(lookup.Schema))
                {
                    condition = lookup.Schema;
                }
                else
                {
                    condition = tableSchema;
                }
            }

            DatabaseTable? defn;
            // Names starting with the temp table alias and '_' are tried as declared temp tables
            // first; when none is declared, the name minus its first four characters is loaded
            // from the database.
            if (lookup.Table.StartsWith(Component.TempTableAlias + "_"))
            {
                defn = LoadTempDatabaseTable(lookup.Table);
                if (defn is null && lookup.Table.StartsWith(Component.TempTableAlias + "_"))
                {
                    defn = _databaseModelService.LoadDatabaseTable(conn, condition, lookup.Table.Substring(4));
                }
            }
            else
            {
                defn = _databaseModelService.LoadDatabaseTable(conn, condition, lookup.Table);
            }

            // An unresolved lookup is only logged here; LookupTableDefinition keeps whatever it
            // held before.
            if (defn is null)
            {
                Log.LogWarning("Lookup table '{Table}' on column '{Column}' could not be resolved " +
                    "(no <TempTable> declaration and no matching database object); " +
                    "its join cannot be built and script generation for this component will fail",
                    lookup.Table, lookup.Column);
            }

            if (defn is not null)
            {
                if (string.IsNullOrWhiteSpace(lookup.Alias))
                {
                    lookup.Alias = NextAlias;
                }
                lookup.LookupTableDefinition = new TableDefinition(lookup.Alias, condition, defn);

                // A Length below 1 counts as unset and is taken from the lookup table's column
                // when found; criterion lengths are filled the same way.
                if (lookup.Length < 1)
                {
                    var lookupColumn = lookup.LookupTableDefinition.GetColumnDefinition(lookup.Column);
                    if (lookupColumn is not null)
                    {
                        lookup.Length = lookupColumn.Length;
                    }
                }

                foreach (var criteria in lookup.Criterias)
                {
                    if (criteria.Length < 1)
                    {
                        var criteriaColumn = lookup.LookupTableDefinition.GetColumnDefinition(criteria.Column);
                        if (criteriaColumn is not null)
                        {
                            criteria.Length = criteriaColumn.Length;
                        }
                    }
                }
            }
        }

        // The alias counter is held on the template, so every read of that template continues where the
        // last one left off.
        private string NextAlias
        {
            get
            {
                var assignment = AliasAssignments.GetOrCreateValue(Component);
                // Given is raised before conversion, so a template's first alias is IntToAA(1) and
                // its second IntToAA(2).
                return TableAliasUtil.IntToAA(++assignment.Given);
            }
        }

        #region Utility Functions

        /// <summary>
        /// Quotes schema and name separately, e.g. schema HR and table EMP give "HR"."EMP"; with no
        /// schema only the quoted name.
        /// </summary>
        private static string GetTableName(TableDefinition tableDef)
        {
            var script = new StringBuilder();

            if (!string.IsNullOrEmpty(tableDef.Schema))
            {
                script.Append('"');
                script.Append(tableDef.Schema);
                script.Append('"');
                script.Append('.');
            }

            script.Append('"');
            script.Append(tableDef.Name);
            script.Append('"');

            return script.ToString();
        }
        #endregion
        #endregion
    }
}

/*
 * Computes per-document checksums of table data, captures lookup table schemas and an optional
 * database name, and resolves lookup references against SQL Server. Each public method enters a
 * database context scope named by the component's Database after variable substitution. The
 * checksum and capture paths then call InitializeCore before reading _tableDictionary, and each
 * method walks the component's tables through that dictionary. Template setups run before the data
 * reads and tear-downs run after them. RowDataSource, when set, replaces the live connection as
 * the row source in the checksum and capture paths.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using EldeTia.Common.Utils;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.LicenseManager;
using EldeTia.Repository.Model;
using EldeTia.SqlServer.Scripting.Helpers;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;

namespace EldeTia.SqlServer.Scripting;

/// <summary>
/// Gets the insert script for the supplied data component (only compatible with 
/// Microsoft Sql Server).
/// </summary>
public partial class MicrosoftDataScript : IScript
{
    /// <summary>
    /// Runs the template's setups against the row source ahead of the read, and its tear-downs
    /// once the read has finished. A read can throw, so the tear-downs run in a finally.
    /// </summary>
    private void WithBuildTimeSetUps(IRowDataSource rowSource, Dictionary<string, string> variables, Action read)
    {
        // Without build-time setups the read runs on its own, with neither setups nor tear-downs
        // around it.
        if (!HasBuildTimeSetUps)
        {
            read();
            return;
        }

        // Setups run outside the try, so a setup that throws skips both the read and the
        // tear-downs.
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

    /// <summary>
    /// Builds the checksum table list in component order, plus a map from table id to that table's
    /// position in the list. For ids 7, 3 and 9 where 3 isn't loaded, the list holds 7 and 9 and
    /// the map is {7:0, 9:1}. A repeated id adds a second entry, and the map keeps the later index.
    /// </summary>
    private (List<(TableDefinition Definition, IReadOnlyList<ChecksumColumn> Columns, bool HasPrimaryStamp)> Tables,
        Dictionary<int, int> OrderByTable) ChecksumTables()
    {
        var tables = new List<(TableDefinition, IReadOnlyList<ChecksumColumn>, bool)>();
        var orderByTable = new Dictionary<int, int>();

        foreach (var reference in _component.Tables)
        {
            if (!_tableDictionary.TryGetValue(reference.Id, out var definition))
            {
                continue;
            }

            // MicrosoftChecksumQuery.IsHashable filters the table's columns, and the primary-stamp
            // flag comes back with them.
            var (columns, hasPrimaryStamp) = ChecksumColumns.Of(definition, MicrosoftChecksumQuery.IsHashable);
            orderByTable[reference.Id] = tables.Count;
            tables.Add((definition, columns, hasPrimaryStamp));
        }

        return (tables, orderByTable);
    }

    /// <summary>
    /// Returns one checksum per document, in the same order. A connection that isn't a
    /// SqlConnection is rejected before any document is read.
    /// </summary>
    public IReadOnlyList<DataDocumentChecksum> ChecksumDocuments(
        IReadOnlyList<DataDocument> documents, IDbConnection conn, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(conn);

        if (conn is not SqlConnection connection)
        {
            throw new ApplicationException($"Unsupported connection type {conn.GetType().FullName}");
        }

        // Sized to the input, so result[i] always belongs to documents[i]. An empty input gives an
        // empty array.
        var result = new DataDocumentChecksum[documents.Count];

        for (var i = 0; i < documents.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var rows = new ChecksumDocumentRows(documents[i]);
            // The database name can differ per document because it is substituted with that
            // document's own component variables.
            var database = DatabaseNameResolver.SubstituteVariables(
                _component.Database, rows.Component.Variables);

            // Enter the database once per document.
            using (DatabaseContextScope.Enter(conn, string.IsNullOrWhiteSpace(database) ? null : database))
            {
                // Runs inside the scope so the table definitions that ChecksumTables reads next
                // are loaded from the database just entered.
                InitializeCore(conn, false);

                var (tables, orderByTable) = ChecksumTables();

                // With no loaded tables, no query is sent and the document gets the fold of an
                // empty part list.
                if (tables.Count == 0)
                {
                    result[i] = DataDocumentChecksums.Fold([]);
                    continue;
                }

                // A single query covers every listed table, pairing each definition and its
                // hashable columns with the document's rows for it.
                var sql = MicrosoftChecksumQuery.DocumentQuery(
                    rows.Component, [.. tables.Select(t => (t.Definition, t.Columns, rows.Rows(t.Definition, t.Columns)))]);
                var parts = new List<TableChecksum>();

                // The live connection is the fallback row source. It is used only when no
                // RowDataSource is set.
                var rowSource = RowDataSource ?? new LiveConnectionRowDataSource(connection);

                WithBuildTimeSetUps(rowSource, rows.Component.Variables, () =>
                {
                    using var command = connection.Command(sql);
                    // The registration cancels the running command when the token fires. The using
                    // declarations dispose the reader first, then the registration, then the
                    // command.
                    using var registration = cancellationToken.Register(command.Cancel);
                    using var reader = command.Read(command.ExecuteReader, cancellationToken);

                    // Only the summary query returns rows: [t] table id, [n] row count, [s] hash sum.
                    do
                    {
                        // Each row carries the table id as an int in column 0, the row count as a
                        // long in column 1 and the hash sum as a decimal in column 2.
                        while (reader.Read())
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var id = reader.GetInt32(0);
                            // A NULL hash sum is recorded as zero.
                            var sum = reader.IsDBNull(2) ? decimal.Zero : reader.GetDecimal(2);
                            // The invariant culture keeps the decimal point fixed, so 1234.5 is
                            // written as "1234.5" under every thread culture. The returned id must
                            // be one of the listed tables, or the orderByTable lookup throws.
                            parts.Add(new TableChecksum(id, reader.GetInt64(1),
                                sum.ToString(System.Globalization.CultureInfo.InvariantCulture), tables[orderByTable[id]].HasPrimaryStamp));
                        }
                    } while (reader.NextResult());
                });

                // The parts are folded in the order the query returned them.
                result[i] = DataDocumentChecksums.Fold(parts);
            }
        }

        return result;
    }

    /// <summary>
    /// Collects the schema of every lookup table reachable from the loaded tables, including
    /// lookups nested in XML column xpaths. When the component names no database, the
    /// includedatabasecontext option can add the current database name.
    /// </summary>
    public CapturedContext CaptureContext(ISqlComponent component, IDbConnection conn)
    {
        using var scope = DatabaseContextScope.Enter(conn, DatabaseNameResolver.SubstituteVariables(
            _component.Database, component.Variables));

        InitializeCore(conn, false);

        var context = new CapturedContext
        {
            LicensedTo = License.Instance.LicensedTo
        };

        // One case-insensitive set is shared by the column loop and the xpath recursion, so each
        // lookup table is recorded only once per capture.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var tableDef in _tableDictionary.Values)
        {
            foreach (var cd in tableDef.ColumnDefinitions)
            {
                if (cd.HasLookup)
                {
                    foreach (var lookup in cd.Lookups)
                    {
                        AddLookupSchema(context, seen, lookup);
                    }
                }

                if (cd.IsXmlColumn && cd.XmlColumn != null)
                {
                    // Lookups used by xpaths of an xml column are captured the same way.
                    foreach (var xpath in cd.XmlColumn.Xpaths)
                    {
                        AddXpathLookupSchemas(context, seen, xpath);
                    }
                }
            }
        }

        // A component that names its database doesn't record the context's database name.
        var wantsContext = !string.IsNullOrWhiteSpace(
            DatabaseNameResolver.SubstituteVariables(_component.Database, component.Variables));

        // The database name is fetched only when the component names no database and the option
        // asks for it.
        if (!wantsContext)
        {
            // The first option whose name matches case-insensitively wins. bool.TryParse accepts
            // "true" in any casing; any other value leaves wantsContext false.
            var includeDatabaseContext = _component.Options.FirstOrDefault(o =>
                o.Name.Equals("includedatabasecontext", StringComparison.OrdinalIgnoreCase));

            if (includeDatabaseContext != null)
            {
                if (bool.TryParse(includeDatabaseContext.Value, out wantsContext) && wantsContext)
                {
                    // Without a RowDataSource the connection is cast to SqlConnection, so any
                    // other connection type throws here.
                    var source = RowDataSource ?? new LiveConnectionRowDataSource((SqlConnection)conn);

                    try
                    {
                        // A failed lookup of the name is only logged as a warning, and the context
                        // is still returned without a database name.
                        context.DatabaseContextName = source.ExecuteScalarString(DatabaseNameSql);
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning(ex, "Failed to execute: {DatabaseNameSql}", DatabaseNameSql);
                    }
                }
            }
        }

        return context;
    }

    /// <summary>
    /// Walks an xpath and all its nested xpaths depth-first, feeding every lookup into the shared
    /// seen set.
    /// </summary>
    private static void AddXpathLookupSchemas(
        CapturedContext context, HashSet<string> seen, XmlColumnXpath xpath)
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
    /// Records one lookup's table, once per table in the capture. A lookup against a
    /// temporary table or a table variable is skipped.
    /// <see cref="LookupSchemaCapture.Trim"/> decides the columns.
    /// </summary>
    private static void AddLookupSchema(CapturedContext context, HashSet<string> seen, Lookup lookup)
    {
        var definition = lookup.LookupTableDefinition;

        if (definition == null)
        {
            return;
        }

        var name = definition.Name;

        if (name.StartsWith('#') || name.StartsWith('@'))
        {
            return;
        }

        // The key is "schema.name" compared without case, so "dbo.Customer" and "DBO.customer"
        // count as one table. The first lookup seen for a table decides its trimmed columns, and
        // later lookups on that table are dropped.
        if (!seen.Add($"{definition.Schema}.{name}"))
        {
            return;
        }

        context.LookupSchemas.Add(new CapturedSchemaTable(definition.Schema, LookupSchemaCapture.Trim(lookup, definition.DbTable)));
    }

    /// <summary>
    /// Runs the xpath substitutions of the table's XML columns over the captured rows and
    /// records the substitution results on the captured table.
    /// </summary>
    private void CaptureXmlSubstitutions(IRowDataSource rowSource, IDbConnection conn, TableDefinition tableDef,
        System.Data.DataTable data, CapturedTable capturedTable)
    {
        // Only XML columns with at least one xpath take part. If there are none, the captured
        // table keeps its substitutions unchanged.
        var xmlColumns = tableDef.ColumnDefinitions
            .Where(cd => cd.IsXmlColumn && cd.XmlColumn.Xpaths.Any()).ToList();

        if (xmlColumns.Count == 0)
        {
            return;
        }

        // Keyed by column name, then by the keys ProcessXmlColumnXpath uses. It is shared across
        // all rows, so results build up over the whole table.
        var results = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();

        foreach (DataRow row in data.Rows)
        {
            foreach (var cd in xmlColumns)
            {
                var xmlColumn = cd.XmlColumn;

                // Columns absent from the captured data, and NULL cells, are skipped without
                // adding a result entry.
                if (xmlColumn == null || !data.Columns.Contains(cd.Name) || row.IsNull(cd.Name))
                {
                    continue;
                }

                if (!results.TryGetValue(cd.Name, out var xmlResults))
                {
                    xmlResults = [];
                    results[cd.Name] = xmlResults;
                }

                // Each cell is parsed into its own document so the xpath processing can work on
                // that row's XML.
                var doc = System.Xml.Linq.XDocument.Parse(Convert.ToString(row[cd.Name]) ?? String.Empty);

                foreach (var xpath in xmlColumn.Xpaths)
                {
                    ProcessXmlColumnXpath(rowSource, conn, tableDef.Schema, xmlResults, doc, xpath);
                }

                // The document is written back into the row without indentation, so the captured
                // data carries the processed XML.
                row[cd.Name] = doc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
            }
        }

        // The nested per-column results are flattened into the captured table's form only after
        // every row has been processed.
        capturedTable.XmlSubstitutions = XmlSubstitutionCapture.Flatten(results);
    }

    /// <summary>
    /// Resolves reference statements for the lookup values found in each table's lookup data. It
    /// also resolves references for lookups reached through XML column xpaths. The statements
    /// gathered by the collector are returned.
    /// </summary>
    public List<SqlComponent> GetReferences(ISqlComponent component, IDbConnection conn)
    {
        if (conn is not SqlConnection connection)
        {
            var message = $"Unsupported connection type {conn?.GetType().FullName ?? "null"}";
            Log.LogError(message);
            throw new ApplicationException(message);
        }

        using var scope = DatabaseContextScope.Enter(conn, DatabaseNameResolver.SubstituteVariables(
            _component.Database, component.Variables));

        // Method for querying the database.
        var collector = new ReferenceCollector(_component.References, sql =>
        {
            var refResults = new System.Data.DataTable();

            using (var cmd = MicrosoftReads.Command(sql, connection))
            using (var dataAdapter = new SqlDataAdapter(cmd))
            {
                MicrosoftReads.Read(cmd, () => dataAdapter.Fill(refResults));
            }

            return refResults;
        });

        // This path always reads through the live connection and does not consult RowDataSource.
        var rowSource = new LiveConnectionRowDataSource(connection);

        // Setups run ahead of every query below, so those queries see what the setups did.
        MicrosoftGeneralScript.ProcessSetups(_component.SetUps, component.Variables, rowSource);

        foreach (var table in _component.Tables)
        {
            if (!_tableDictionary.ContainsKey(table.Id))
            {
                continue;
            }

            var def = _tableDictionary[table.Id];

            // Get the lookup data and references
            var lookupDataQuery = MicrosoftQueryHelper.GetLookupDataQuery(def, component);

            // A null lookup query means the table has nothing to look up, so it is skipped.
            if (lookupDataQuery is null)
            {
                continue;
            }

            // A failure anywhere in one table is logged and the loop moves on, so the tear-downs
            // after the loop still run.
            try
            {
                var results = new System.Data.DataTable();

                using (var cmd = MicrosoftReads.Command(lookupDataQuery, connection))
                using (var dataAdapter = new SqlDataAdapter(cmd))
                {
                    MicrosoftReads.Read(cmd, () => dataAdapter.Fill(results));
                }

                foreach (DataRow row in results.Rows)
                {
                    // Only the component's own column entries that carry lookups are considered;
                    // the loaded definition's columns are not used here.
                    foreach (var cd in table.Columns.Where(c => c.Lookups is { Count: > 0 }))
                    {
                        try
                        {
                            foreach (var lookup in cd.Lookups.Where(r =>
                                         !String.IsNullOrWhiteSpace(r.ReferenceId)))
                            {
                                // The lookup data query exposes each value as alias_column, so
                                // alias "c" and column "Id" read the cell "c_Id".
                                if (row.IsNull($"{lookup.TableAlias}_{lookup.Column}"))
                                {
                                    continue;
                                }

                                object fieldValue = row[$"{lookup.TableAlias}_{lookup.Column}"];

                                var reference = collector.FindReference(lookup.ReferenceId);

                                if (reference == null
                                    || reference.Text == null
                                    || reference.Text.Length == 0)
                                {
                                    continue;
                                }

                                // Only the first statement of the reference is used. Replace
                                // substitutes every occurrence of the reference variable with the
                                // escaped value.
                                var stmt = reference.Text[0];

                                if (stmt != null)
                                {
                                    stmt = stmt.Trim();

                                    var targetType = lookup.Type;

                                    if (string.IsNullOrWhiteSpace(targetType))
                                    {
                                        // A lookup without a type is escaped as VARCHAR.
                                        targetType = "VARCHAR";
                                    }

                                    stmt = stmt.Replace(reference.Variable,
                                        MicrosoftGeneralScript.ToEscapedString(fieldValue, targetType));

                                    collector.Collect(stmt);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure stops the remaining lookups of this column only; the other
                            // columns of the row still run.
                            Log.LogError(e, "Failed to resolve lookup on column {Name}", cd.Name);
                        }
                    }

                    // Fresh for every row, so XML lookup keys from one row don't leak into the
                    // next.
                    var lookupResults = new Dictionary<string, Dictionary<string, XmlSubstitutionResult>>();

                    foreach (var column in table.Columns.Where(column => column.XmlColumn != null))
                    {
                        var name = column.Name;

                        if (name == null)
                        {
                            continue;
                        }

                        if (column.XmlColumn is not { Xpaths.Count: > 0 })
                        {
                            continue;
                        }

                        if (!lookupResults.TryGetValue(name, out var lookupResult))
                        {
                            lookupResult = [];
                            lookupResults.Add(name, lookupResult);
                        }

                        var cd = def.GetColumnDefinition(name);

                        if (cd == null)
                        {
                            Log.LogWarning("Skipping Xml Column {Name} as could not determine column definition.", column.Name);
                            continue;
                        }

                        // Fills lookupResult with the lookups and keys found in this row's XML for
                        // the column.
                        ProcessXmlColumn(rowSource, conn, def.Schema, cd, lookupResult, row, null);
                    }

                    // Each hash key maps back to its lookup. The first key value is the one
                    // substituted into the reference statement.
                    foreach (var lookupResult in lookupResults.Values)
                    {
                        foreach (var referenceResult in lookupResult.Values)
                        {
                            foreach (var referenceHashKey in referenceResult.GetLookupReferenceKeys())
                            {
                                var lookup = referenceResult.GetLookupForHashKey(referenceHashKey);

                                if (lookup == null)
                                {
                                    continue;
                                }

                                var reference = collector.FindReference(lookup.ReferenceId);

                                if (reference == null
                                    || reference.Text == null
                                    || reference.Text.Length == 0)
                                {
                                    continue;
                                }

                                var keys = referenceResult.GetKeys(referenceHashKey);

                                if (keys == null || keys.Count <= 0)
                                {
                                    continue;
                                }

                                // A first key with no value gives nothing to substitute, so that
                                // reference is skipped.
                                if (keys[0].Value == null)
                                {
                                    continue;
                                }

                                var stmt = reference.Text[0];

                                if (stmt != null)
                                {
                                    stmt = stmt.Trim();

                                    var targetType = lookup.Type;

                                    if (string.IsNullOrWhiteSpace(targetType))
                                    {
                                        targetType = "VARCHAR";
                                    }

                                    stmt = stmt.Replace(reference.Variable,
                                        MicrosoftGeneralScript.ToEscapedString(keys[0].Value, targetType));

                                    collector.Collect(stmt);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Failed to resolve references on table {Name}", table.TableName);
            }
        }

        // Tear-downs run once, after every table has been processed.
        MicrosoftGeneralScript.ProcessTearDowns(_component.TearDowns, component.Variables, rowSource);

        return collector.Found;
    }

    /// <summary>
    /// The definition a table id stands for, and otherwise the reason there isn't one.
    /// </summary>
    private TableDefinition TableFor(int tableId)
    {
        if (_tableDictionary.TryGetValue(tableId, out var table))
        {
            return table;
        }

        // A recorded reason for an unreadable table takes precedence. Otherwise, for table 12 of
        // template "Orders", the message is "Table 12 of template 'Orders' was not loaded."
        throw new InvalidOperationException(_unreadableTables.TryGetValue(tableId, out var reason)
            ? reason
            : $"Table {tableId} of template '{_component.Name}' was not loaded.");
    }

    /// <summary>
    /// Says why a table couldn't be loaded, by trying to read it and reporting the error.
    /// </summary>
    internal static string WhyUnreadable(IDbConnection conn, string schema, string tableName)
    {
        // Without a schema, the table name is used unqualified in both the message and the probe
        // query.
        var qualified = string.IsNullOrEmpty(schema) ? tableName : $"{schema}.{tableName}";
        var context = $"Table '{qualified}' in database '{conn.Database}'";

        try
        {
            using var cmd = MicrosoftReads.WithTimeout(conn.CreateCommand());

            // TOP (0) returns no rows, so the query only checks that the table exists and can be
            // read.
            cmd.CommandText = string.IsNullOrEmpty(schema)
                ? "SELECT TOP (0) * FROM " + Bracket(tableName)
                : "SELECT TOP (0) * FROM " + Bracket(schema) + "." + Bracket(tableName);

            // The reader is disposed at once. Success means the table is readable, so the failure
            // must have come from loading its columns.
            MicrosoftReads.Read(cmd, cmd.ExecuteReader).Dispose();
            return context + " can be read, but its columns could not be.";
        }
        catch (Exception ex)
        {
            // The provider's error message becomes the explanation, appended to the table and
            // database context.
            return context + " could not be read: " + ex.Message;
        }
    }

    /// <summary>
    /// Doubling every ']' keeps the name quoted intact, so "a]b" becomes "[a]]b]".
    /// </summary>
    private static string Bracket(string identifier) => "[" + identifier.Replace("]", "]]") + "]";
}

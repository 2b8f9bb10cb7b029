using System.Data;
using System.Globalization;
using System.Text;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;
using Filter = EldeTia.Templates.Model.Filter;

namespace EldeTia.Client.Services;

/// <summary>
/// Recovers missing <c>${...}</c> variable values by running a targeted <c>SELECT</c> against the
/// template's first table, using the session's own connection.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Resolve"/> builds its <c>WHERE</c> clause from the table's equality <c>Filters</c>.
/// <see cref="HydrateVariablesFromName"/> builds it from the concatenation that a composite name
/// projection describes.
/// </para>
/// <para>
/// Filter shapes handled by <see cref="Resolve"/>:
/// </para>
/// <list type="bullet">
///   <item>
///     <description>
///       <b>Equality on a literal or variable-substitutable value</b>:
///       <c>FilterValue { Column="MISC_TYPE", Value="SECURITY", Operator="eq" }</c> becomes
///       <c>WHERE "MISC_TYPE" = 'SECURITY'</c>.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Deploy-time filters</b>: entries with <c>DeployTime=true</c> are skipped and contribute
///       nothing to the <c>WHERE</c> clause.
///     </description>
///   </item>
/// </list>
/// <para>
/// Bails (returns <c>null</c>) on anything outside this set: filters that are not
/// <c>FilterValue</c>s, non-equality operators, filters on a transient column of the target table,
/// or filter values that still carry an unresolved <c>${...}</c> token after substitution.
/// </para>
/// </remarks>
internal static class CompositeColumnResolver
{
    private static readonly ILogger Log = EldeTia.Common.Logging.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Look up the row whose composite name projection (e.g. <c>"${NAME_};${COMP_NO_}"</c>) equals
    /// the name of <paramref name="source"/> and return the variable values recoverable from it,
    /// keyed by their variable tokens.
    /// </summary>
    /// <returns>
    /// A dictionary mapping the name variable to the source name and every single-column projection
    /// to its persisted string value, or <c>null</c> if any step (template shape, table lookup, row
    /// fetch) fails. The resolver never throws to the caller.
    /// </returns>
    public static Dictionary<string, string>? HydrateVariablesFromName(
        IEldeTiaTemplate? template,
        SqlComponent? source,
        IDatabaseSession? session,
        string nameVariableKey)
    {
        // Unlike Resolve, these early exits return null without logging.
        if (template is null || source is null || session is null)
        {
            return null;
        }

        if (string.IsNullOrEmpty(source.Name) || string.IsNullOrEmpty(nameVariableKey))
        {
            return null;
        }

        if (template is not DataTemplate dataTemplate)
        {
            return null;
        }

        List<Table> tables = dataTemplate.Tables;
        if (tables is null || tables.Count <= 0)
        {
            return null;
        }

        // Only the first table is ever queried; any further tables in the template are ignored by
        // this resolver.
        Table firstTable = tables[0];
        if (string.IsNullOrEmpty(firstTable.TableName))
        {
            return null;
        }

        // Find the projection for the name variable. Without one there is nothing to hydrate.
        CompositeVariableParser.VariableProjection? nameProjection =
            CompositeVariableParser.GetAllProjections(template)
                .FirstOrDefault(p =>
                    string.Equals(p.VariableKey, nameVariableKey, StringComparison.Ordinal));

        // A projection with no parts cannot produce a WHERE expression, so it is treated like a
        // missing one.
        if (nameProjection is null || nameProjection.Parts.Count == 0)
        {
            Log.LogInformation(
                "Hydrate variables: no parseable projection for {Var} in template '{Template}' — cannot resolve '{Source}'",
                nameVariableKey, dataTemplate.Name, source.Name);
            return null;
        }

        // Bail out if any projected column is a transient synthetic on the source table — those
        // don't exist as physical columns and the SELECT would fail with "column not found".
        foreach (CompositeVariableParser.CompositePart part in nameProjection.Parts)
        {
            // A part with a null Column is a literal separator and needs no check.
            if (part.Column is not null &&
                IsColumnTransient(firstTable, part.Column))
            {
                Log.LogInformation(
                    "Hydrate variables: projection for {Var} references transient column '{Col}' — bailing",
                    nameVariableKey, part.Column);
                return null;
            }
        }

        // WHERE clause is the concat-equality expression: reconstruct the projection from its
        // columns and literals and require it to equal the bound source name.
        string? whereExpression = BuildConcatEqualityWhere(nameProjection.Parts, source.Name, session.DatabaseVendor);
        if (whereExpression is null)
        {
            Log.LogInformation(
                "Hydrate variables: projection for {Var} contains no columns (literals only) — cannot build WHERE",
                nameVariableKey);
            return null;
        }

        // These are declared outside the try so the no-match log after it can still report the
        // schemas attempted.
        IDbConnection? conn = null;
        Dictionary<string, string>? row = null;
        List<string>? schemaCandidates = null;
        try
        {
            conn = session.GetConnection();
            if (conn is null)
            {
                return null;
            }

            // The connection belongs to the session. It is opened if needed and deliberately
            // neither closed nor disposed here.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            List<string> schemaTried = [];
            if (!string.IsNullOrEmpty(firstTable.Schema))
            {
                schemaTried.Add(firstTable.Schema!);
            }
            if (!string.IsNullOrEmpty(dataTemplate.Schema))
            {
                schemaTried.Add(dataTemplate.Schema!);
            }
            if (!string.IsNullOrEmpty(session.SchemaName))
            {
                schemaTried.Add(session.SchemaName!);
            }
            // The empty candidate always goes last, so an unqualified query against the
            // connection's default schema is only the final fallback.
            schemaTried.Add(string.Empty);

            // Distinct preserving order.
            schemaTried = [.. schemaTried
                .Where(s => s is not null)
                .Distinct(StringComparer.OrdinalIgnoreCase)];

            schemaCandidates = schemaTried;

            foreach (string schema in schemaTried)
            {
                // The first schema that yields exactly one row wins. A schema that errors, has no
                // match or has several matches falls through to the next candidate.
                row = TryQueryWithWhere(conn, firstTable.TableName, schema, whereExpression);
                if (row is not null)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // This catch sees GetConnection and Open failures. Per-schema query errors are already
            // absorbed inside TryQueryWithWhere.
            Log.LogInformation(ex, "Hydrate variables threw for {Table}", firstTable.TableName);
            return null;
        }

        if (row is null)
        {
            Log.LogInformation(
                "Hydrate variables: no row in {Table} matched concat-equality for '{Source}' (schemas tried: {Schemas}; WHERE shape: {Where})",
                firstTable.TableName, source.Name,
                string.Join(", ", (schemaCandidates ?? []).Select(s => "'" + (s ?? "(null)") + "'")),
                whereExpression);
            return null;
        }

        // Build the variable -> value map: the name variable points at the bound source name, and
        // every single-column projection that appears in the row maps to its persisted value.
        Dictionary<string, string> result = new(StringComparer.Ordinal)
        {
            [nameVariableKey] = source.Name
        };

        IReadOnlyList<CompositeVariableParser.VariableProjection> allProjections =
            CompositeVariableParser.GetAllProjections(template);

        foreach (CompositeVariableParser.VariableProjection projection in allProjections)
        {
            // Skip the name key itself - already bound to the source name above.
            if (string.Equals(projection.VariableKey, nameVariableKey, StringComparison.Ordinal))
            {
                continue;
            }

            // Only single-column projections can be bound directly from the row.
            if (!CompositeVariableParser.IsSingleColumn(projection, out string column))
            {
                continue;
            }

            // The row dictionary ignores case, so a projection column "name_" still matches a
            // returned "NAME_".
            if (!row.TryGetValue(column, out string? value))
            {
                continue;
            }

            // The name key was added first and is never overwritten. If two projections share a
            // key, the first one in projection order keeps its value.
            result.TryAdd(projection.VariableKey, value);
        }

        return result;
    }

    /// <summary>
    /// Build the equality WHERE clause that mirrors the projection's concat – the SQL that would
    /// reproduce <paramref name="value"/> from the projection's columns and literal separators.
    /// Adjacent literals are not merged: every literal becomes its own quoted segment.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> when the projection has no column parts (pure-literal formulas have
    /// nothing to concat-compare). Single-column projections still produce a valid expression.
    /// <para>
    /// <b>Vendor-aware concat:</b> Oracle concatenates with <c>||</c> and gets unprefixed literals;
    /// other vendors concatenate with <c>+</c> and get <c>N'...'</c> unicode literals.
    /// </para>
    /// </remarks>
    private static string? BuildConcatEqualityWhere(
        IReadOnlyList<CompositeVariableParser.CompositePart> parts,
        string value,
        EldeTia.Common.DatabaseVendor vendor)
    {
        // Worked example for parts [column NAME_, literal ";", column COMP_NO_] and value "A;7".
        // Non-Oracle gives "NAME_" + N';' + "COMP_NO_" = N'A;7'. Oracle gives "NAME_" || ';' ||
        // "COMP_NO_" = 'A;7'.
        string opSql = vendor == EldeTia.Common.DatabaseVendor.Oracle ? " || " : " + ";
        string literalPrefix = vendor == EldeTia.Common.DatabaseVendor.Oracle ? "" : "N";

        StringBuilder expression = new();
        bool first = true;
        bool anyColumn = false;
        foreach (CompositeVariableParser.CompositePart part in parts)
        {
            if (!first)
            {
                expression.Append(opSql);
            }
            first = false;

            // An empty column name counts as a literal, so it never sets anyColumn.
            if (part.Column is { Length: > 0 } col)
            {
                anyColumn = true;
                expression.Append('"').Append(SafeIdentifier(col)).Append('"');
            }
            else
            {
                // An embedded quote is doubled, so a literal O'B becomes 'O''B'. A part whose
                // Column is null or empty is always emitted as its Literal.
                expression.Append(literalPrefix).Append('\'').Append(part.Literal.Replace("'", "''")).Append('\'');
            }
        }

        // Bail out if the reconstructed SQL has no column references at all — reproducing a pure
        // literal projection is meaningless because every call would match the same row.
        if (!anyColumn)
        {
            return null;
        }

        // The bound name is compared with the same prefix and quote-doubling as the separators, so
        // both sides of the equality are the same kind of string literal.
        expression.Append(" = ").Append(literalPrefix).Append('\'').Append(value.Replace("'", "''")).Append('\'');
        return expression.ToString();
    }

    /// <summary>
    /// Try the same SELECT against a single schema. Returns the first row's column dictionary
    /// (column name -> stringified value) or <c>null</c> if no row matched or the query threw.
    /// </summary>
    /// <remarks>
    /// Does not log on miss at Information level - the caller emits a single summary log once all
    /// schemas have been tried. Matches the schema-name handling in <see cref="TryQuery"/>:
    /// an empty schema omits the qualifier so the SQL relies on the connection's default schema.
    /// </remarks>
    private static Dictionary<string, string>? TryQueryWithWhere(
        IDbConnection? conn,
        string tableName,
        string schema,
        string whereExpression)
    {
        try
        {
            using IDbCommand cmd = conn!.CreateCommand();
            StringBuilder sql = new();
            sql.Append("SELECT * FROM ");
            if (!string.IsNullOrEmpty(schema))
            {
                sql.Append('"').Append(SafeIdentifier(schema))
                    .Append('"')
                    .Append('.');
            }

            sql.Append('"').Append(SafeIdentifier(tableName)).Append('"');
            sql.Append(" WHERE ").Append(whereExpression);
            cmd.CommandText = sql.ToString();
            // This is five seconds per schema attempt. With up to four candidates, a full miss can
            // take about twenty seconds before the caller gets null.
            cmd.CommandTimeout = 5;
            Log.LogDebug("Hydrate variables query: {Sql}", cmd.CommandText);

            using IDataReader reader = cmd.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            Dictionary<string, string> row = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // A database NULL and an empty string both come back as "", so callers cannot tell
                // them apart.
                string value = reader.IsDBNull(i) ? string.Empty : (reader.GetValue(i)?.ToString() ?? string.Empty);
                // TryAdd protects against a SELECT * that returns two columns with the same name.
                // No reliable way to pick the "right" duplicate, so keep the first.
                row.TryAdd(name, value);
            }

            // If more than one row matched, the WHERE was not selective enough - bail out so the
            // caller does not silently pick one of an ambiguous set.
            if (reader.Read())
            {
                Log.LogDebug(
                    "Hydrate variables: more than one row matched in schema '{Schema}' for {Table}",
                    string.IsNullOrEmpty(schema) ? "(none)" : schema, tableName);
                return null;
            }

            return row;
        }
        catch (Exception ex)
        {
            // A schema miss often throws before any row is read (table not found in that schema);
            // record at Debug and let the caller try the next candidate.
            Log.LogDebug(ex, "Hydrate variables: schema '{Schema}' miss for {Table}",
                string.IsNullOrEmpty(schema) ? "(none)" : schema, tableName);
            return null;
        }
    }

    /// <summary>
    /// Derive the variable -> value bindings for the missing variable(s) by running a single
    /// <c>SELECT *</c> against the template's first table, filtered by the template's resolved
    /// equality filters. Returns <c>null</c> on any miss / error.
    /// </summary>
    public static Dictionary<string, string>? Resolve(
        IEldeTiaTemplate? template,
        SqlComponent? source,
        IDatabaseSession? session)
    {
        if (template is null)
        {
            Log.LogDebug("Composite column resolve: no template");
            return null;
        }

        // The session is checked before the source so this message can still fall back to "(null)"
        // when the source is missing too.
        if (session is null)
        {
            Log.LogInformation(
                "Composite column resolve: no database session - falling back to literal split for {Source}",
                source?.Id ?? "(null)");
            return null;
        }

        if (source is null)
        {
            return null;
        }

        if (template is not DataTemplate dataTemplate)
        {
            Log.LogDebug("Composite column resolve: template is not a DataTemplate ({Type})",
                template.GetType().Name);
            return null;
        }

        List<Table> tables = dataTemplate.Tables;
        if (tables is null || tables.Count <= 0)
        {
            Log.LogDebug("Composite column resolve: template has no tables");
            return null;
        }

        // Only the first table is used for the lookup.
        Table firstTable = tables[0];
        if (string.IsNullOrEmpty(firstTable.TableName))
        {
            Log.LogDebug("Composite column resolve: first table has no name");
            return null;
        }

        if (firstTable.Filters is null || firstTable.Filters.Count == 0)
        {
            Log.LogDebug("Composite column resolve: first table has no Filters block");
            return null;
        }

        // Collect filter/value pairs for a column-targeted WHERE clause. See class summary
        // for the supported shapes - everything else bails.
        List<(string Column, string Value, bool IsNumeric)> queryParts = [];
        foreach (Filter filter in firstTable.Filters)
        {
            // A null entry also lands here and is logged as "(null)".
            if (filter is not FilterValue fv)
            {
                Log.LogDebug(
                    "Composite column resolve: filter is not a FilterValue ({Type}) — bailing",
                    filter?.GetType().Name ?? "(null)");
                return null;
            }

            // Deploy-time filters are configured at deploy time rather than used for lookup;
            // skip them and let the equality filters drive the lookup below.
            if (fv.DeployTime)
            {
                // Deploy-time entries are skipped before the column and value checks, so empty
                // values on them never cause a bail.
                continue;
            }

            // A missing column or value bails without logging, unlike the other rejection paths.
            if (string.IsNullOrEmpty(fv.Column) || string.IsNullOrEmpty(fv.Value))
            {
                return null;
            }

            // Only equality (or absent operator, treated as equality) is supported.
            if (!IsEqualityOperator(fv.Operator))
            {
                Log.LogDebug(
                    "Composite column resolve: filter operator '{Op}' not supported — bailing",
                    fv.Operator);
                return null;
            }

            // Don't try to filter against a transient column — it doesn't exist as a physical column.
            if (IsColumnTransient(firstTable, fv.Column))
            {
                Log.LogDebug(
                    "Composite column resolve: filter on transient column '{Col}' — bailing",
                    fv.Column);
                return null;
            }

            // A variable-driven filter value is only usable once every token in it is bound from
            // the source's variables. Otherwise the resolver gives up rather than query with a raw
            // token.
            string? resolvedValue = SubstituteVariables(fv.Value, source.Variables);
            if (resolvedValue is null)
            {
                string availableKeys = source.Variables is null
                    ? "(no variables)"
                    : string.Join(", ", source.Variables.Keys);
                Log.LogInformation(
                    "Composite column resolve: filter value '{Value}' could not be resolved from source variables [{Keys}] — falling back to literal split",
                    fv.Value, availableKeys);
                return null;
            }

            queryParts.Add((fv.Column, resolvedValue, IsNumericDataType(fv.DataType)));
        }

        // If every filter was deploy-time, nothing is left to filter on and BuildSelectStatement
        // would emit a bare WHERE with no predicate, so this check must stay ahead of the query.
        if (queryParts.Count == 0)
        {
            return null;
        }

        IDbConnection? conn = null;
        try
        {
            conn = session.GetConnection();
            if (conn is null)
            {
                return null;
            }

            // The session owns the connection lifecycle; open it if needed and leave it open.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            // Schema candidate order: the table's schema, the template's schema and the session's
            // schema, in priority order, falling back to no schema if all miss.
            List<string> schemaTried = [];
            if (!string.IsNullOrEmpty(firstTable.Schema))
            {
                schemaTried.Add(firstTable.Schema!);
            }
            if (!string.IsNullOrEmpty(dataTemplate.Schema))
            {
                schemaTried.Add(dataTemplate.Schema!);
            }
            if (!string.IsNullOrEmpty(session.SchemaName))
            {
                schemaTried.Add(session.SchemaName!);
            }
            // The empty entry guarantees at least one attempt even when no schema is configured
            // anywhere.
            schemaTried.Add(string.Empty);

            // Distinct preserving order.
            schemaTried = [.. schemaTried
                .Where(s => s is not null)
                .Distinct(StringComparer.OrdinalIgnoreCase)];

            foreach (string schema in schemaTried)
            {
                // The first schema with exactly one matching row wins; ambiguous or failing
                // schemas fall through to the next.
                Dictionary<string, string>? hit = TryQuery(conn, firstTable.TableName, schema, queryParts);
                if (hit is not null)
                {
                    Log.LogDebug(
                        "Composite column resolve: matched in schema '{Schema}' for {Table}",
                        string.IsNullOrEmpty(schema) ? "(none)" : schema,
                        firstTable.TableName);
                    return hit;
                }
            }

            Log.LogInformation(
                "Composite column resolve: no match for {Table} after trying schemas {Schemas} with filters {Filters}",
                firstTable.TableName,
                string.Join(", ", schemaTried.Select(s => "'" + (s ?? "(null)") + "'")),
                string.Join(", ", queryParts.Select(p => $"{p.Column}={p.Value}")));
            return null;
        }
        catch (Exception ex)
        {
            // This catch sees connection acquisition and open failures. Query errors per schema
            // are swallowed in TryQuery and never reach here.
            Log.LogInformation(ex, "Composite column resolve threw for {Table}", firstTable.TableName);
            return null;
        }
    }

    /// <summary>
    /// Run a single <c>SELECT *</c> with the supplied column predicates against
    /// <c>[schema.]tableName</c>. Returns a dictionary of column name -> stringified value for the
    /// first row, or <c>null</c> if no row or more than one row matched, or the query raised a
    /// database error.
    /// </summary>
    /// <remarks>
    /// An empty schema skips the qualifier - the query then relies on the connection's default
    /// schema resolution.
    /// </remarks>
    private static Dictionary<string, string>? TryQuery(
        IDbConnection conn,
        string tableName,
        string schema,
        List<(string Column, string Value, bool IsNumeric)> whereParts)
    {
        try
        {
            using IDbCommand cmd = conn.CreateCommand();
            cmd.CommandText = BuildSelectStatement(tableName, schema, whereParts);
            // This is five seconds per schema attempt. With up to four candidates, one resolve can
            // block for about twenty seconds.
            cmd.CommandTimeout = 5;
            Log.LogDebug("Composite column resolve query: {Sql}", cmd.CommandText);

            using IDataReader reader = cmd.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            Dictionary<string, string> row = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // A database NULL and an empty string are indistinguishable in the returned row.
                string value = reader.IsDBNull(i) ? string.Empty : (reader.GetValue(i)?.ToString() ?? string.Empty);
                // TryAdd guards against SELECT * returning two columns with the same name.
                // First wins.
                row.TryAdd(name, value);
            }

            // If more than one row matched, the WHERE was not selective enough - bail out so the
            // caller does not silently pick one of a set of matches.
            if (reader.Read())
            {
                Log.LogDebug(
                    "Composite column resolve: more than one row in schema '{Schema}' for {Table}",
                    string.IsNullOrEmpty(schema) ? "(none)" : schema, tableName);
                return null;
            }

            return row;
        }
        catch (Exception ex)
        {
            // A schema miss often throws before any row is read (table not found in that schema);
            // record at Debug and let the caller try the next candidate.
            Log.LogDebug(ex, "Composite column resolve: schema '{Schema}' miss for {Table}",
                string.IsNullOrEmpty(schema) ? "(none)" : schema, tableName);
            return null;
        }
    }

    private static bool IsColumnTransient(Table table, string columnName)
    {
        // An empty name is never transient, so the caller's check falls through.
        if (string.IsNullOrEmpty(columnName))
        {
            return false;
        }

        // A column counts as transient if any column with that name has Transient set; a null
        // Transient is treated as false.
        foreach (Column col in table.Columns)
        {
            // Column names match ignoring case, consistent with the case-insensitive row lookup.
            if (!string.Equals(col.Name, columnName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (col.Transient ?? false)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Operators that translate to a simple equality <c>WHERE</c> clause. Anything else (in, like,
    /// between, gt, isnotnull, ...) bails the resolver.
    /// </summary>
    private static bool IsEqualityOperator(string op)
    {
        if (string.IsNullOrEmpty(op))
        {
            // Unspecified operator - default to equality.
            return true;
        }

        // "eq" matches in any case, while "=" must match exactly.
        return op.Equals("eq", StringComparison.OrdinalIgnoreCase) ||
               op.Equals("=", StringComparison.Ordinal);
    }

    /// <summary>
    /// Heuristic: does the column's data type look numeric (so an unquoted <c>WHERE</c> literal is
    /// sensible)? Anything ambiguous is treated as text and single-quoted.
    /// </summary>
    private static bool IsNumericDataType(string? dataType)
    {
        if (string.IsNullOrEmpty(dataType))
        {
            return false;
        }

        string lowerType = dataType.ToLowerInvariant();
        // This is a substring test on the lower-cased type, so "BIGINT", "NUMBER(10,2)" and
        // "SMALLMONEY" all count as numeric.
        return lowerType.Contains("int", StringComparison.Ordinal)
               || lowerType.Contains("number", StringComparison.Ordinal)
               || lowerType.Contains("numeric", StringComparison.Ordinal)
               || lowerType.Contains("decimal", StringComparison.Ordinal)
               || lowerType.Contains("float", StringComparison.Ordinal)
               || lowerType.Contains("double", StringComparison.Ordinal)
               || lowerType.Contains("real", StringComparison.Ordinal)
               || lowerType.Contains("money", StringComparison.Ordinal);
    }

    /// <summary>
    /// Apply the source's variable dictionary on top of a filter value string, replacing each
    /// variable key with its value. Returns the text unchanged when there are no variables, and
    /// null if a <c>${</c> token persists after substitution.
    /// </summary>
    private static string? SubstituteVariables(string text, IReadOnlyDictionary<string, string>? variables)
    {
        if (variables is null || variables.Count == 0)
        {
            return text;
        }

        string result = text;
        foreach (KeyValuePair<string, string> kvp in variables)
        {
            result = result.Replace(kvp.Key, kvp.Value);
        }

        // Any "${" left over makes the whole filter unusable, including one introduced by a
        // substituted value. Keys are replaced as plain substrings, so a key must carry its full
        // token text to be removed, e.g. "${NAME_}" -> "X".
        return result.Contains("${", StringComparison.Ordinal) ? null : result;
    }

    /// <summary>
    /// Build the <c>SELECT * FROM schema.table WHERE col = 'value' AND ...</c> statement.
    /// </summary>
    private static string BuildSelectStatement(
        string tableName,
        string schema,
        List<(string Column, string Value, bool IsNumeric)> whereParts)
    {
        StringBuilder sb = new();
        sb.Append("SELECT * FROM ");
        if (!string.IsNullOrEmpty(schema))
        {
            sb.Append('"').Append(SafeIdentifier(schema)).Append('"')
                .Append('.');
        }

        sb.Append('"').Append(SafeIdentifier(tableName)).Append('"');

        sb.Append(" WHERE ");
        for (int i = 0; i < whereParts.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(" AND ");
            }

            (string column, string value, bool isNumeric) = whereParts[i];
            sb.Append('"').Append(SafeIdentifier(column)).Append('"')
                .Append(" = ");

            // Heuristic literal-vs-quoted: if the value parses as a number AND the column looks
            // numeric, emit it unquoted; otherwise single-quote with embedded-quote escaping.
            if (isNumeric && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
            {
                sb.Append(value);
            }
            else
            {
                sb.Append('\'').Append(value.Replace("'", "''")).Append('\'');
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Defensively strip characters that have no place in a quoted identifier, so a malformed
    /// schema/table/column name cannot corrupt the statement.
    /// </summary>
    private static string SafeIdentifier(string raw)
    {
        // A null or empty name is returned unchanged.
        if (string.IsNullOrEmpty(raw))
        {
            return raw;
        }

        // Removal happens before Trim, so whitespace exposed by stripping is also trimmed. For
        // example, ` my"tbl; ` becomes `mytbl`.
        return raw
            .Replace("\"", "")
            .Replace("'", "")
            .Replace(";", "")
            .Trim();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

using EldeTia.Database.Model;
using EldeTia.Templates.Model;


namespace EldeTia.Database.Helper;

/// <summary>
/// Identifies table columns that the data document does not store as values because
/// the scripter computes them at apply time.
/// </summary>
/// <remarks>
/// <para>
/// The data document stores information data. A column scripted as
/// <c>GETDATE()</c> for each applying system's clock, or as a per-run token such as
/// <c>%JIDM_XMLIN%</c>, differs in every environment, so recording what each applying
/// run wrote into it documents the scripter's run rather than the data.
/// </para>
/// </remarks>
public static class UnscriptedColumns
{
    /// <summary>
    /// <c>True</c> when the scripter computes the column at apply time.
    /// </summary>
    /// <remarks>
    /// There are four ways a column gets its value at apply time: the column's <c>Include</c>
    /// when it is false (<see cref="Column.Include"/>), the column's <c>CurrentDate</c>
    /// (<see cref="Column.CurrentDate"/>, the applying system's clock), and the column's
    /// <c>Value</c> when it is a run token written as <c>%TOKEN%</c>.
    ///
    /// The fourth is <c>Increment</c>: an identity column (any increment above <c>-1</c>)
    /// is numbered by the scripter on each apply.
    /// </remarks>
    public static bool IsUnscripted(Column column)
    {
        // A null column is rejected up front rather than treated as scripted, since every test
        // below reads a member.
        ArgumentNullException.ThrowIfNull(column);

        // A value counts as a run token only when it has at least one character between the two
        // percent signs, so "%" and "%%" stay stored data; any increment of zero or more marks an
        // identity column, and -1 or below means none.
        return column.Include == false || column.CurrentDate is not null || column.Value is { Length: > 2 } value && value.StartsWith('%') && value.EndsWith('%') || column.Increment > -1;
    }
    
    
    /// <summary>
    /// Builds a template from a surface record's tables and their columns, or returns
    /// <c>null</c> when a table or column in it is malformed.
    /// </summary>
    public static DataTemplate FromSurface(System.Text.Json.Nodes.JsonObject surface)
    {
        ArgumentNullException.ThrowIfNull(surface);

        var template = new DataTemplate();

        // A record with no tables array, or one that is not an array, gives an empty template
        // rather than null; only a malformed entry inside the array fails the whole build.
        if (surface["tables"] is not System.Text.Json.Nodes.JsonArray jsonTables)
        {
            return template;
        }

        foreach (var tableNode in jsonTables)
        {
            // One bad table fails the whole template: a partial template would leave columns
            // unstripped without any sign of it.
            if (tableNode is not System.Text.Json.Nodes.JsonObject jsonTable)
            {
                return null;
            }

            var table = new Table();

            // Values arrive as text, so only what the script writer produces is read.
            if (Text(jsonTable, "id", out var id) && id is not null)
            {
                // Ids are parsed with the invariant culture, so "12" reads the same on every host;
                // a present but unparsable id fails the record, while an absent id leaves the
                // default.
                if (!int.TryParse(id, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var tableId))
                {
                    return null;
                }

                table.Id = tableId;
            }

            if (Text(jsonTable, "tableName", out var tableName) && tableName is not null)
            {
                table.TableName = tableName;
            }
            else if (jsonTable["tableName"] is not null)
            {
                return null;
            }

            var columns = jsonTable["columns"] as System.Text.Json.Nodes.JsonArray;

            if (columns != null)
            {
                foreach (var columnNode in columns)
                {
                    // Each property may be absent (read as null), but one present with a
                    // non-string type, such as a bare number or boolean, fails the whole record.
                    if (columnNode is not System.Text.Json.Nodes.JsonObject jsonColumn
                        || !Text(jsonColumn, "name", out var name)
                        || !Text(jsonColumn, "include", out var included)
                        || !Text(jsonColumn, "currentDate", out var currentDate)
                        || !Text(jsonColumn, "value", out var value)
                        || !Text(jsonColumn, "increment", out var increment))
                    {
                        return null;
                    }

                    var column = new Column
                    {
                        Name = name,
                        IncludeString = included,
                        CurrentDate = currentDate,
                        Value = value
                    };

                    if (increment is not null)
                    {
                        if (!int.TryParse(increment, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var incrementNumber))
                        {
                            return null;
                        }

                        column.Increment = incrementNumber;
                    }

                    // The include text is checked after the column is built but before it is
                    // added, so a malformed value never reaches the table.
                    if (included is not null && !bool.TryParse(included, out _))
                    {
                        // The script writer produces only "true" and "false" here, so
                        // anything else is a malformed row rather than a missing one.
                        return null;
                    }

                    table.Columns.Add(column);
                }
            }
            
            template.Tables.Add(table);
        }

        return template;
    }

    /// <summary>
    /// Reads a property as text: <c>true</c> with <c>null</c> when it is absent,
    /// <c>false</c> when it is present but not a string.
    /// </summary>
    private static bool Text(System.Text.Json.Nodes.JsonObject written, string name, out string text)
    {
        // The out value is set first so every return path leaves it defined.
        text = null;

        var node = written[name];

        if (node is null)
        {
            return true;
        }

        // A JSON number or boolean is refused here rather than converted, so "1" as a string is
        // accepted but 1 as a number is not.
        if (node is not System.Text.Json.Nodes.JsonValue value || !value.TryGetValue<string>(out var s))
        {
            return false;
        }

        text = s;

        return true;
    }

    /// <summary>
    /// Removes unscripted columns from a tabular data document, unless the document
    /// carries its template script.
    /// </summary>
    /// <remarks>
    /// The substitution keys are dropped with the columns: a column the scripter
    /// computes is not one the applying system looks up, so its entries are noise.
    /// </remarks>
    public static void StripUncarried(DataDocument document, DataTemplate template)
    {
        // The template is not checked here because a document carrying its script returns before
        // it is used.
        ArgumentNullException.ThrowIfNull(document);

        // A template-controlled document carries the script, which the apply re-runs,
        // so there is nothing to strip.
        if (document.TemplateScript is not null)
        {
            return;
        }
        
        Strip(document, template);
    }

    public static void Strip(DataDocument document, DataTemplate template)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Unlike StripUncarried, a null template is rejected even when the document carries its
        // script.
        ArgumentNullException.ThrowIfNull(template);
        
        foreach (var table in document.Tables)
        {
            if (table.Columns is not { Count: > 0 })
            {
                continue;
            }

            // A table the template does not describe keeps all its columns, since nothing says
            // which of them are computed.
            if (ChangesetRowIdentity.FindTable(template, table) is not { } templateTable)
            {
                continue;
            }

            // Stripped by name, as the scripter wrote them.
            var unscripted = new HashSet<string>(
                templateTable.Columns
                    .Where(IsUnscripted)
                    .Select(c => c.Name ?? string.Empty)
                    .Where(n => n.Length > 0),
                StringComparer.OrdinalIgnoreCase);

            // The stripped names are taken from the document's own keys, so their spelling matches
            // the row and change dictionaries they are removed from below.
            var strippedColumns = table.Columns.Keys.Where(unscripted.Contains).ToList();

            if (strippedColumns.Count == 0)
            {
                continue;
            }

            // A stripped column that has a data type is kept as a schema-only column,
            // so its type still travels with the document.
            var schemaOnlyColumns = (table.SchemaOnlyColumns ?? []).ToList();

            foreach (var column in strippedColumns)
            {
                var dataType = table.Columns[column].DataType;

                // A column already listed as schema-only, compared without case, is not added
                // twice; a stripped column with no data type is dropped without a trace.
                if (dataType is { Length: > 0 } && !schemaOnlyColumns.Any(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase)))
                {
                    schemaOnlyColumns.Add(new DataDocumentSchemaColumn
                    {
                        Name = column,
                        DataType = dataType,
                        Length = table.Columns[column].Length ?? default,
                        Precision = table.Columns[column].Precision ?? default,
                        Scale = table.Columns[column].Scale ?? default,
                        PrimaryKey = table.Columns[column].PrimaryKey,
                    });
                }
            }
            
            // The columns are rebuilt only after their types were copied into the schema-only
            // list, since the copy reads from this dictionary.
            table.Columns = table.Columns
                .Where(c => !unscripted.Contains(c.Key))
                .ToDictionary(c => c.Key, c => c.Value);

            table.SchemaOnlyColumns = schemaOnlyColumns;

            foreach (var row in table.Rows)
            {
                foreach (var column in strippedColumns)
                {
                    row.Remove(column);
                }
            }

            foreach (var change in table.Changes ?? [])
            {
                foreach (var column in strippedColumns)
                {
                    change.Before?.Remove(column);

                    change.After?.Remove(column);
                }
            }

            if (table.XmlSubstitutions is { } substitutions)
            {
                var projected = substitutions
                    .Where(s => !unscripted.Contains(s.Key))
                    .ToDictionary(s => s.Key, s => s.Value);

                // An emptied substitution map is stored as null rather than as an empty object.
                table.XmlSubstitutions = projected.Count > 0 ? projected : null;
            }
        }
    }
}

using EldeTia.Client.ViewModels;
using EldeTia.Common.Logging;
using EldeTia.Database;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Generates the source component's SQL against the bound database (the same
/// <see cref="IScriptService.GetScript"/> + live-writer pipeline the SQL-compare does)
/// and pulls the EDIT-marked literal seeds out of it. Only the actual source gets the
/// EDIT round-trip — named variables are excluded via the writer's exclusion set.
/// </summary>
/// <remarks>
/// Only invoked when the source template has at least one EDIT-marked column, and only
/// on Clone click — it must not run during a keystroke. Failures (no connection, script
/// generation error) yield an empty field set so the clone still proceeds unedited.
/// </remarks>
internal static class CloneEditableFieldsExtractor
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// True when the template has at least one EDIT_GUID-marked column, or at least one
    /// EDIT-marked, non-variable column.
    /// </summary>
    public static bool HasAnyEditColumn(IEldeTiaTemplate? template)
    {
        // Only a DataTemplate has tables to inspect, so any other template kind, or null, has
        // nothing to edit.
        if (template is not DataTemplate dt)
            return false;

        HashSet<string>? variables = null;
        foreach (var table in dt.Tables)
        foreach (var col in table.Columns)
        {
            // EDIT_GUID columns count even when variable-backed; the variable exclusion applies
            // only to plain EDIT.
            if (col.OnCloneAction == CloneAction.NewGuid)
                return true;

            if (col.OnCloneAction != CloneAction.Edit)
                continue;

            // The variable-backed column set is computed lazily, only once an EDIT column is met,
            // so templates with only EDIT_GUID or no marked columns never parse variables.
            variables ??= CompositeVariableParser.GetVariableBackedColumns(template);
            if (!variables.Contains(col.Name ?? string.Empty))
                return true;
        }

        return false;
    }

    public static async Task<IReadOnlyList<EditableField>> ExtractAsync(
        IScriptService scriptService,
        SqlComponent source,
        IEldeTiaTemplate? template,
        IDatabaseSession? sourceSession,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scriptService);
        ArgumentNullException.ThrowIfNull(source);

        if (template is null || sourceSession is null)
            return Array.Empty<EditableField>();

        // Checking for marked columns before generating the script skips the database round-trip
        // when no field could come back.
        if (!HasAnyEditColumn(template))
            return Array.Empty<EditableField>();

        try
        {
            var script = scriptService.GetScript(sourceSession, template);
            if (script is null)
                return Array.Empty<EditableField>();

            // Live writer with the component's named Variables as an exclusion set —
            // those columns produce no literal in the output, so only the source's own
            // literals remain. Same contract the SQL-compare uses.
            var writer = new StringSqlWriter(
                source.Variables is null
                    ? (IEnumerable<KeyValuePair<string, string>>?)null
                    : source.Variables);

            // Opening the connection and generating the script run off the calling thread; the
            // token is passed both to Task.Run and to generation so cancellation can stop either
            // stage.
            await Task.Run(() =>
            {
                using var conn = sourceSession.GetConnection();
                // A session may hand back an already open connection, and opening it a second time
                // would throw.
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();

                script.GenerateScript(writer, source, conn, false, false, false, ct);
            }, ct);

            // An empty seed list returns the shared empty array rather than an empty list.
            var seeds = CloneIdentityResetter.ExtractEditableSeeds(writer.GetContentAsString(), template);
            if (seeds.Count == 0)
                return Array.Empty<EditableField>();

            var fields = new List<EditableField>(seeds.Count);
            foreach (var seed in seeds)
            {
                fields.Add(new EditableField(
                    seed.TableName,
                    seed.ColumnName,
                    seed.RowIndex,
                    seed.RowCount,
                    seed.RowIdentifier,
                    seed.DisplayValue,
                    seed.Action,
                    seed.GuidFormatHint));
            }

            return fields;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller can tell an abort from a failure; every other
            // error is logged and yields no fields, letting the clone proceed unedited.
            throw;
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Failed to extract EDIT-marked literals for {Cat}/{Name}",
                source.Category, source.Name);
            return Array.Empty<EditableField>();
        }
    }
}

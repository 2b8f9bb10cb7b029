using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Text.Json.Nodes;

namespace EldeTia.Database.Services;

/// <summary>
/// Turns a data document into a script for the target database.
/// </summary>
/// <remarks>
/// The resolved template drives a <see cref="DocumentRowDataSource"/> (or a changeset row source),
/// and the <see cref="IScriptingProvider"/> that matches the target vendor turns those rows into the
/// script. Columns come from the target schema when a live database is supplied and from the
/// document otherwise.
/// </remarks>
public sealed class DataDocumentExpander : IDataDocumentExpander
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    private readonly ITemplateProvider _templateProvider;
    private readonly IMicrosoftScriptingProvider _microsoftScriptingProvider;
    private readonly IOracleScriptingProvider _oracleScriptingProvider;

    public DataDocumentExpander(
        ITemplateProvider templateProvider,
        IMicrosoftScriptingProvider microsoftScriptingProvider,
        IOracleScriptingProvider oracleScriptingProvider)
    {
        ArgumentNullException.ThrowIfNull(templateProvider);
        ArgumentNullException.ThrowIfNull(microsoftScriptingProvider);
        ArgumentNullException.ThrowIfNull(oracleScriptingProvider);

        _templateProvider = templateProvider;
        _microsoftScriptingProvider = microsoftScriptingProvider;
        _oracleScriptingProvider = oracleScriptingProvider;
    }

    /// <inheritdoc />
    public ExpansionResult Expand(
        DataDocument document,
        ExpansionOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);

        // Non-changeset documents keep the caller's drift policy. Only changesets are forced to
        // strict below.
        if (document.Operation != DataDocumentOperation.Changeset)
        {
            var driftPolicy = options.DriftPolicy;
            return ExpandCore(document, options, driftPolicy, cancellationToken);
        }

        // A changeset is destined for one vendor and is always inflated strictly.
        var result = document.IsCapturedFrom(options.TargetVendor)
            ? ExpandCore(document, options, DriftPolicy.Strict, cancellationToken)
            : Failed(
                [$"it was captured from {document.SourceVendor}; " +
                "a changeset applies only to the vendor it was captured from"],
                [],
                new DriftReport());

        // A success passes through unchanged. Only failures get the changeset prefix added to each
        // error.
        if (result.Success)
        {
            return result;
        }

        // A failed changeset expansion names its work item and document in every error.
        var workItem = document.Changeset?.WorkItem ?? "(no work item)";

        return new ExpansionResult
        {
            Success = false,
            Warnings = result.Warnings,
            Errors = [.. result.Errors.Select(error =>
                $"Changeset {workItem} for '{document.Category}/{document.Name}': {error}")],
            Drift = result.Drift
        };
    }

    #region Private helpers

    /// <summary>
    /// The data template the workspace provides under the document's template name, or null when
    /// none can be resolved.
    /// </summary>
    private DataTemplate? WorkspaceTemplate(DataDocument document)
    {
        // Any failure to resolve is treated as "no template to compare with", so comparison stays
        // optional and never fails the expansion.
        try
        {
            return _templateProvider.GetTemplateComponent(document.Template) as DataTemplate;
        }
        catch (Exception ex)
        {
            Log.LogDebug(ex, "No template named '{Template}' to compare '{Category}/{Name}' with",
                document.Template, document.Category, document.Name);

            return null;
        }
    }

    private ExpansionResult ExpandCore(
        DataDocument document,
        ExpansionOptions options,
        DriftPolicy driftPolicy,
        CancellationToken cancellationToken)
    {
        // Cancellation is let through so the caller sees it as cancellation. Every other exception
        // becomes a failed result.
        try
        {
            return ExpandUnguarded(document, options, driftPolicy, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.LogError(ex, "Failed to inflate data document for {Category}/{Name}", document.Category, document.Name);

            List<string> errors = [$"Inflating '{document.Category}/{document.Name}' failed: {ex.Message}"];

            return Failed(errors, [], new DriftReport());
        }
    }

    private ExpansionResult ExpandUnguarded(
        DataDocument document,
        ExpansionOptions options,
        DriftPolicy driftPolicy,
        CancellationToken cancellationToken)
    {
        List<string> warnings = [];
        List<string> errors = [];
        DriftReport drift = new();

        // The document is inflated with the data template: its own captured copy when it carries
        // one, otherwise the one resolved by name.
        DataTemplate? dataTemplate = document.TemplateScript is { } capturedTemplate
            ? ScriptSurface.Read(capturedTemplate, document.Template)
            : _templateProvider.GetTemplateComponent(document.Template) as DataTemplate;

        if (dataTemplate is null)
        {
            errors.Add(document.FormatVersion >= 3
                ? $"'{document.Category}/{document.Name}' carries no template to inflate with, and one cannot be resolved by " +
                  $"the name '{document.Template}'; extract the component again"
                : $"Template '{document.Template}' could not be resolved as a data template; the document cannot be inflated without it");

            return Failed(errors, warnings, drift);
        }

        // A document that carries its own template is compared with the workspace's template.
        DataTemplate? conflict = document.TemplateScript is null ? dataTemplate : WorkspaceTemplate(document);

        var workspaceFingerprint = conflict is null ? null : StructuralFingerprint.Compute(conflict);

        // The fingerprint counts as matching when either side has no fingerprint to compare. An
        // older document without one, or no workspace template, therefore never produces a drift
        // finding.
        drift.FingerprintMatches = document.StructuralFingerprint is null
            || workspaceFingerprint is null
            || string.Equals(document.StructuralFingerprint, workspaceFingerprint, StringComparison.Ordinal);

        if (!drift.FingerprintMatches && conflict is not null)
        {
            var description = DescribeTemplateChange(document, conflict);

            // Under the strict policy a fingerprint mismatch is fatal only when the document
            // carries no template of its own. A self-carried template is only compared with the
            // workspace copy, so a difference there stays a warning.
            if (driftPolicy is DriftPolicy.Strict &&
                document.TemplateScript is null) // a self-description is not disputed by the workspace
            {
                errors.Add(description);
            }
            else
            {
                warnings.Add(description);
            }
        }

        // The scripter for the vendor the document will be applied to.
        IScriptingProvider scriptingProvider = options.TargetVendor is DatabaseVendor.Oracle
            ? _oracleScriptingProvider
            : _microsoftScriptingProvider;

        // A live database needs both a connection and a model service. With only one of them the
        // run takes its columns from the document.
        var hasLiveDatabase = options.TargetConnection is not null && options.TargetModelService is not null;

        // A document captured from another vendor can only take its column types from a live target.
        if (!hasLiveDatabase && !document.IsCapturedFrom(options.TargetVendor))
        {
            errors.Add($"'{document.Category}/{document.Name}' was captured from {document.SourceVendor}, so inflating it for {options.TargetVendor} needs " +
                       $"a live {options.TargetVendor} database to take its column types from");

            return Failed(errors, warnings, drift);
        }

        // Reconcile adds to the shared errors and warnings lists, so the error check further down
        // must come after it.
        DataDocument reconciled = Reconcile(document, dataTemplate, options, driftPolicy, drift, warnings, errors);

        // Offline, the schema is described by the reconciled document itself, so columns dropped
        // during reconciliation are not declared either.
        IDatabaseModelService targetModelService = (hasLiveDatabase ? options.TargetModelService : null) ?? new DocumentDatabaseModelService(reconciled);

        if (errors.Count > 0)
        {
            return Failed(errors, warnings, drift);
        }

        IScript script = scriptingProvider.CreateDataScriptor(dataTemplate, targetModelService);
        // Offline means no connection, whether or not a model service was supplied. The row
        // sources use this flag.
        var offline = options.TargetConnection is null;

        script.RowDataSource = reconciled.Operation is DataDocumentOperation.Changeset
            ? new ChangesetRowDataSource(reconciled, offline, dataTemplate)
            : new DocumentRowDataSource(reconciled, offline);

        // The scripter reads the root component, its variables and its constraints when generating;
        // a stand-in carries the captured document's identity, script file name and variables.
        SqlComponent component = new(document.Category, document.Name, false)
        {
            FileName = document.FileName ?? document.Name + ".sql",
            Variables = new Dictionary<string, string>(document.Variables)
        };

        // Any generation failure is an expansion error, not an exception the caller has to guard.
        // Whether the document is a deletion decides how the script is generated.
        IDbConnection connection = options.TargetConnection ?? new OfflineDbConnection(null);

        try
        {
            // A deletion passes the same flag for both generation switches.
            var deleteOnly = document.Operation is DataDocumentOperation.Delete;
            using SqlWriter output = new(component.Variables);

            script.GenerateScript(output, component, connection,
                deleteOnly,
                deleteOnly,
                cancellationToken);

            return new ExpansionResult
            {
                Success = true,
                Sql = output.GetContentAsString(),
                Warnings = warnings,
                Errors = errors,
                Drift = drift
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to inflate data document for {Category}/{Name}", document.Category, document.Name);
            errors.Add($"Inflating '{document.Category}/{document.Name}' failed: {ex.Message}");

            return Failed(errors, warnings, drift);
        }
        finally
        {
            // An offline run put together its own empty connection; a supplied one belongs to the caller.
            if (options.TargetConnection is null)
            {
                // The connection is disposed only when it was built here. A supplied connection is
                // never closed by this method.
                connection.Dispose();
            }
        }
    }

    /// <summary>
    /// Compares each document table with its template table and, when a target database is
    /// available, with the target schema: a captured column the target no longer carries is
    /// reported and, under the permissive policy, dropped; a template column that neither side
    /// carries is reported.
    /// </summary>
    private static DataDocument Reconcile(DataDocument document, DataTemplate dataTemplate,
        ExpansionOptions options, DriftPolicy driftPolicy, DriftReport drift, List<string> warnings, List<string> errors)
    {
        var strict = driftPolicy is DriftPolicy.Strict;

        // A finding against the captured document is fatal under the strict policy and a warning
        // under the permissive one.
        void Report(string message)
        {
            (strict ? errors : warnings).Add(message);
        }

        // The tables are rebuilt one by one below, and each is either the original or a trimmed
        // copy.
        DataDocument result = CopyHeader(document);

        foreach (DataDocumentTable table in document.Tables)
        {
            var templateTable = FindTemplateTable(dataTemplate, table);

            // Columns a format 3 document declared of its own accord exist in the target whether or
            // not the template's copy of the table names them, so they join the picture here too.
            var capturedColumns = new HashSet<string>(
                (table.Columns?.Keys ?? Enumerable.Empty<string>()).Concat(
                    (table.SchemaOnlyColumns ?? []).Select(c => c.Name)),
                StringComparer.OrdinalIgnoreCase);

            DatabaseTable? databaseTable = null;

            // Against a live database, the target table is the schema of record.
            if (options.TargetModelService is { } modelService && options.TargetConnection is { } connection)
            {
                // A missing target table is reported, but the document table is still carried into
                // the result.
                databaseTable = modelService.LoadDatabaseTable(connection, table.Schema, table.Name);

                if (databaseTable is null)
                {
                    drift.MissingTables.Add(table.Name);
                    Report($"Table '{table.Name}' from the document does not exist in the target database");
                }
            }

            // Without a live table, the captured columns stand in for the target schema. In that
            // case the unknown-column check below never runs.
            var liveColumns = databaseTable is not null
                ? new HashSet<string>(databaseTable.Columns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase)
                : capturedColumns;

            // A template column the captured document lacks - and the target does not have either -
            // is declared from the template (name, type and nullability); report it so it is not
            // silently missing data. The declaration cannot be made without a type to declare it as.
            foreach (var templateColumn in templateTable?.Columns ?? [])
            {
                // Template columns with no name are skipped.
                if (string.IsNullOrEmpty(templateColumn.Name) || liveColumns.Contains(templateColumn.Name))
                {
                    continue;
                }

                drift.MissingColumns.Add(table.Name + "." + templateColumn.Name);

                // A missing column with no type is always an error, whatever the policy, because
                // it cannot be declared.
                if (string.IsNullOrEmpty(templateColumn.DataType))
                {
                    errors.Add($"Column '{table.Name}.{templateColumn.Name}' is declared by the template but is in neither " +
                               "the captured document nor the target schema, and the template gives it no type, " +
                               "so its declaration cannot be regenerated");
                }
                else
                {
                    Report($"Column '{table.Name}.{templateColumn.Name}' is missing from the schema; " +
                           "it will be declared from the template and left unset");
                }
            }

            List<string> unknownColumns = [];

            // Typed document columns that the target table no longer has are reported.
            if (databaseTable is not null)
            {
                // Only columns with a declared data type are checked against the target. Untyped
                // columns pass through untouched.
                var declaredColumns = (table.Columns ?? []).Where(c => c.Value.DataType is not null).Select(c => c.Key);

                foreach (var column in declaredColumns)
                {
                    if (!liveColumns.Contains(column))
                    {
                        unknownColumns.Add(column);
                        drift.UnknownColumns.Add(table.Name + "." + column);

                        Report($"Column '{table.Name}.{column}' is in the document but the target no longer has it" +
                               (strict ? string.Empty : "; it will be dropped from the inflated script"));
                    }
                }
            }

            // Under the strict policy unknown columns are reported as errors and the table is kept
            // intact, because expansion fails anyway. Under the permissive policy they are
            // dropped.
            result.Tables.Add(unknownColumns.Count == 0 || strict
                ? table
                : DropColumns(table, unknownColumns));
        }

        return result;
    }

    /// <summary>
    /// Finds the template table a document table matches: by declaration order when the document
    /// recorded one, falling back to the table name.
    /// </summary>
    private static Table? FindTemplateTable(DataTemplate dataTemplate, DataDocumentTable table)
    {
        // An Id of 0 or below means no declaration order was recorded, so the match falls back to
        // the table name, compared case-insensitively. An Id that matches nothing also falls back
        // to the name.
        return (table.Id > 0 ? dataTemplate.Tables.FirstOrDefault(t => t.Id == table.Id) : null)
            ?? dataTemplate.Tables.FirstOrDefault(t => string.Equals(t.TableName, table.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies everything about a document except its tables, which the caller rebuilds.
    /// </summary>
    private static DataDocument CopyHeader(DataDocument document)
    {
        // Variables and LookupSchemas are assigned by reference, not copied.
        return new DataDocument
        {
            FormatVersion = document.FormatVersion,
            Operation = document.Operation,
            Changeset = document.Changeset,
            Template = document.Template,
            TemplateVersion = document.TemplateVersion,
            StructuralFingerprint = document.StructuralFingerprint,
            TemplateScript = document.TemplateScript,
            Category = document.Category,
            Name = document.Name,
            FileName = document.FileName,
            SourceVendor = document.SourceVendor,
            LicensedTo = document.LicensedTo,
            TargetDatabaseExpression = document.TargetDatabaseExpression,
            DatabaseContextName = document.DatabaseContextName,
            Variables = document.Variables,
            LookupSchemas = document.LookupSchemas
        };
    }

    /// <summary>
    /// Copies a table without the named columns, both from the declared column map and from every row.
    /// </summary>
    private static DataDocumentTable DropColumns(DataDocumentTable table, List<string> columnNames)
    {
        var copy = new DataDocumentTable
        {
            Id = table.Id,
            Schema = table.Schema,
            Name = table.Name,
            SchemaOnlyColumns = table.SchemaOnlyColumns,
            XmlSubstitutions = table.XmlSubstitutions,
            Columns = table.Columns?
                .Where(c => !columnNames.Contains(c.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(c => c.Key, c => c.Value)
        };

        foreach (var row in table.Rows)
        {
            // Each row is deep-cloned so that removing columns does not change the caller's
            // document.
            var trimmed = (JsonObject)row.DeepClone();

            foreach (var columnName in columnNames)
            {
                // The removal here is case-sensitive, unlike the case-insensitive filter on the
                // column map. A row key that differs in case from the reported name stays in the
                // row.
                trimmed.Remove(columnName);
            }

            copy.Rows.Add(trimmed);
        }

        return copy;
    }

    /// <summary>
    /// Describes what changed in the template since the document was captured. The structural
    /// fingerprint cannot say this on its own.
    /// </summary>
    private static string DescribeTemplateChange(DataDocument document, DataTemplate template)
    {
        var message = $"Template '{document.Template}' has changed since the document was captured";

        // A recorded version of 0, or one equal to the current version, leaves only the
        // fingerprint to explain the change. Otherwise the template's fingerprint is computed
        // again at the captured version to tell a version bump apart from a real structural
        // change.
        if (document.TemplateVersion == 0 || document.TemplateVersion == template.Version)
        {
            return message + " (structural fingerprint differs)";
        }

        var versionText = $"its Version changed from {document.TemplateVersion} to {template.Version}";

        var structureChanged = !string.Equals(
            StructuralFingerprint.Compute(template, document.TemplateVersion),
            document.StructuralFingerprint,
            StringComparison.Ordinal);

        return message + " (" + versionText +
               (structureChanged ? ", and its structure changed as well)" : ")");
    }

    private static ExpansionResult Failed(List<string> errors, List<string> warnings, DriftReport drift)
    {
        return new ExpansionResult
        {
            Success = false,
            Warnings = warnings,
            Errors = errors,
            Drift = drift
        };
    }

    #endregion
}

/*
 * Rewrites each data document item's script in place as SQL for the target session's vendor,
 * collecting one message per document that cannot be converted instead of stopping at the first.
 * Items that are not data documents, or whose content yields script metadata, pass through with
 * their script untouched. A document is read by DataDocumentArtifact.Read and converted by
 * DataDocumentInflation.Inflate under the strict drift policy. Warnings go to the logger, and only
 * a successful result replaces item.Script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Helper;

/// <summary>
/// Inflates data document script items to SQL before they run, with the deployment's expander and the target session's
/// vendor. An item whose content carries script metadata is left as it is.
/// </summary>
/// <returns>One error for each data document that could not be inflated.</returns>
public static class DataDocumentScriptInflater {
    public static IReadOnlyList<string> Inflate(IEnumerable<IScriptItem> scriptItems, IDataDocumentExpander? expander,
        IDatabaseSession targetSession, IDatabaseModelService? targetModelService, ILogger logger, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(scriptItems);
        ArgumentNullException.ThrowIfNull(targetSession);

        List<string> errors = new();

        foreach (IScriptItem item in scriptItems) {
            if (!DataDocumentArtifact.IsDataDocument(item.FilePath)) {
                continue;
            }
            // A script whose content yields metadata is skipped, so its text is never replaced.
            if (ScriptMetadataHelper.GetScriptMetadataFromContent(item.Script) != null) {
                continue;
            }

            // Every message names the item by this label: its context when non-blank, otherwise
            // the file name, e.g. a blank context with a path ending in "orders.json" gives
            // "orders.json".
            string label = string.IsNullOrWhiteSpace(item.Context) ? Path.GetFileName(item.FilePath) : item.Context;

            // With no expander, each remaining data document yields its own error and keeps its
            // script.
            if (expander == null) {
                errors.Add($"'{label}' is a data document, and this deployment has no expander to inflate it to SQL");
                continue;
            }

            DataDocument? document;
            try {
                document = DataDocumentArtifact.Read(item.FilePath);
            } catch (Exceptions.DataDefinitionException ex) {
                errors.Add($"'{label}' cannot be inflated to SQL: {ex.Message}");
                continue;
            }
            // Read can return null instead of throwing, and that case gets its own message.
            if (document is null) {
                errors.Add($"'{label}' is not a readable data document (missing, malformed, or without a template reference), so it cannot be inflated to SQL");
                continue;
            }

            try {
                ExpansionResult result = DataDocumentInflation.Inflate(expander, document, targetSession.DatabaseVendor,
                    DriftPolicy.Strict, targetSession, targetModelService, cancellationToken);
                foreach (string warning in result.Warnings) {
                    logger?.LogWarning("{Context}: {Warning}", label, warning);
                }
                // A failed result leaves item.Script unchanged and joins all of its errors with ";
                // " into one message.
                if (!result.Success) {
                    errors.Add($"Could not inflate '{label}': {string.Join("; ", result.Errors)}");
                    continue;
                }
                item.Script = result.Sql;
                logger?.LogInformation("Inflated data document {Context} to {Vendor} SQL", label, targetSession.DatabaseVendor);
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception ex) {
                errors.Add($"Could not inflate '{label}': {ex.Message}");
            }
        }

        // An empty list means no data document failed.
        return errors;
    }
}

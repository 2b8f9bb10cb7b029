using System.Collections.Generic;
using System.Data;
using System.Threading;

using EldeTia.Common;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;

using Microsoft.Extensions.Logging;

#nullable enable

namespace EldeTia.Database.Helper;

/// <summary>The shared capture step behind a data save's files.</summary>
/// <remarks>
/// Reads the captured rows of a template's element into a data document and, for a sync of a
/// data template that tracks changes, records the checksum of what was captured.
/// </remarks>
public static class DataDocumentCapture
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>Reads the captured rows of an extracted template into its document.</summary>
    /// <param name="operation">
    /// <see cref="DataDocumentOperation.Sync"/> for a data save, or
    /// <see cref="DataDocumentOperation.Changeset"/> for a changeset.
    /// </param>
    /// <param name="recordChecksum">
    /// Whether this capture may record a checksum; one is recorded only for a sync of a data
    /// template that tracks changes. A checksum that cannot be computed leaves the document
    /// without one and a warning saying why (see <see cref="DataDocumentChecksum"/>).
    /// </param>
    /// <returns>
    /// The document, or <see langword="null"/> when the element holds no captured rows to write.
    /// </returns>
    /// <exception cref="System.OperationCanceledException">
    /// <paramref name="cancellationToken"/> was cancelled while the checksum was being read; any
    /// other checksum failure is reported in the document's warning instead.
    /// </exception>
    public static DataDocument? Capture(
        IScript script,
        IEldeTiaTemplate template,
        SqlComponent component,
        IDbConnection conn,
        DatabaseVendor sourceVendor,
        DataDocumentOperation operation,
        CancellationToken cancellationToken,
        bool recordChecksum = true)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(conn);

        // Only a sync of a data template that tracks changes records a checksum.
        bool recordsChecksum = recordChecksum
            && template is DataTemplate { TrackChanges: true }
            && operation == DataDocumentOperation.Sync;

        DataDocumentChecksum? fingerprint = null;
        string? warning = null;
        if (recordsChecksum)
        {
            // A checksum failure other than cancellation comes back as a warning, so the rows
            // below are still captured.
            fingerprint = CaptureChecksum(
                script,
                component,
                conn,
                cancellationToken,
                out warning);
        }

        // Null means there are no rows to write. Any checksum read above is then dropped with the
        // document.
        IReadOnlyList<CapturedTable>? tables = script.CaptureData(component, conn, cancellationToken);
        if (tables is null)
        {
            return null;
        }

        CapturedContext context = script.CaptureContext(component, conn);
        string? targetDatabase = DatabaseNameResolver.SubstituteVariables(
            template.Database,
            component.Variables);

        DataDocument document = DataDocumentWriter.Build(
            template,
            component,
            tables,
            sourceVendor.ToString(),
            string.IsNullOrWhiteSpace(targetDatabase) ? null : targetDatabase,
            context,
            operation);

        if (recordsChecksum)
        {
            if (fingerprint is not null)
            {
                // The rows hash is taken from the built document, so it covers the rows as they
                // will be written, not as they were read.
                fingerprint.RowsHash = DataDocumentChecksums.RowsHash(document);
            }

            // Both are assigned even when the fingerprint is null, so the warning records why
            // there is no checksum. When no checksum is recorded, both keep whatever Build set.
            document.Checksum = fingerprint;
            document.ChecksumWarning = warning;
        }

        return document;
    }

    /// <summary>The checksum of the component's captured tables (<see cref="IScript.CaptureChecksums"/>).</summary>
    /// <returns>The fingerprint; <see langword="null"/> when <paramref name="warning"/> says why there is none.</returns>
    private static DataDocumentChecksum? CaptureChecksum(
        IScript script,
        SqlComponent component,
        IDbConnection conn,
        CancellationToken cancellationToken,
        out string? warning)
    {
        try
        {
            IReadOnlyList<DataDocumentChecksum>? checksums = script.CaptureChecksums(
                [component], conn, cancellationToken);

            // Only one component is passed, so only the first checksum is used.
            DataDocumentChecksum? fingerprint = checksums?.FirstOrDefault();
            if (fingerprint is null)
            {
                warning = "Extracted without a checksum: this scripter cannot compute one;"
                    + " Check for Changes will report it as needing extraction until a checksum is recorded.";
                return null;
            }

            // A fingerprint without data means none of the template's tables could be read.
            // Recording it would claim a checksum that covers nothing.
            if (fingerprint.Data is null)
            {
                warning = "Extracted without a checksum: no table of the template could be read;"
                    + " Check for Changes will report it as needing extraction until a checksum is recorded.";
                return null;
            }

            warning = null;
            return fingerprint;
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unchanged, not as a warning.
            throw;
        }
        catch (Exception ex)
        {
            // A failure to read the checksum is not a failure to capture the rows; only
            // cancellation stops here. The exception is logged with its detail.
            if (cancellationToken.IsCancellationRequested)
            {
                // A provider may signal cancellation with a different exception. Once the token is
                // cancelled, that exception is reported as cancellation instead of as a missing
                // checksum.
                throw new OperationCanceledException(cancellationToken);
            }

            Log.LogWarning(ex, "The checksum of {Category}/{Name} could not be computed; its document is written without one", component.Category, component.Name);
            warning = $"Extracted without a checksum: {ex.Message.Trim()} Check for Changes will report it"
                + " as needing extraction until a checksum is recorded.";
            return null;
        }
    }
}

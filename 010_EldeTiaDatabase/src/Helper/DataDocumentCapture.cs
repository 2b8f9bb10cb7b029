using System.Data;
using EldeTia.Common;
using EldeTia.Common.Utils;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;
using EldeTia.Common.Logging;

namespace EldeTia.Database.Helper;

/// <summary>
/// Captures a data document: what came out of a template, as one <see cref="DataDocument"/>, read through
/// <see cref="IScript.CaptureData"/> from the scripter of the source vendor.
/// </summary>
/// <remarks>
/// The checksum of a <see cref="DataDocumentOperation.Sync"/> document is computed here, when the template
/// tracks changes.
/// </remarks>
public static class DataDocumentCapture
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Captures the data a script's template produces on <paramref name="conn"/>, as one <see cref="DataDocument"/>,
    /// or <see langword="null"/> when the scripter captures nothing.
    /// </summary>
    /// <remarks>
    /// With <paramref name="recordChecksum"/> set, a template that tracks changes and a
    /// <see cref="DataDocumentOperation.Sync"/> operation, a checksum is computed and recorded on the
    /// document; when none could be computed, the document carries a warning saying why.
    /// </remarks>
    /// <exception cref="OperationCanceledException"/>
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

        // A checksum is computed only when all three conditions hold. Otherwise the document's
        // checksum and warning are left as Build set them.
        var computeChecksum = recordChecksum
                              && template is DataTemplate { TrackChanges: true }
                              && operation == DataDocumentOperation.Sync;
        DataDocumentChecksum? checksum = null;
        string? checksumWarning = null;
        if (computeChecksum)
        {
            // The checksum is taken before the rows are captured. Its rows hash is filled in later
            // from the built document.
            checksum = CaptureChecksum(script, component, conn, cancellationToken, out checksumWarning);
        }

        var tables = script.CaptureData(component, conn, cancellationToken);
        if (tables is null)
        {
            // The checksum computed above is then discarded along with the document.
            return null;
        }

        var context = script.CaptureContext(component, conn);
        // A database name that is blank after variable substitution is recorded as none.
        var database = DatabaseNameResolver.SubstituteVariables(template.Database, component.Variables);
        var document = DataDocumentWriter.Build(
            template,
            component,
            tables,
            sourceVendor.ToString(),
            string.IsNullOrWhiteSpace(database) ? null : database,
            context,
            operation);

        if (computeChecksum)
        {
            // The rows hash is computed from the captured rows.
            if (checksum is not null)
            {
                // This sets the rows hash on the checksum object the scripter returned.
                checksum.RowsHash = DataDocumentChecksums.RowsHash(document);
            }

            // When a checksum was expected but none was computed, null is set here and the warning
            // says why.
            document.Checksum = checksum;

            // Says why a document carries no checksum.
            document.ChecksumWarning = checksumWarning;
        }

        return document;
    }

    /// <summary>
    /// The checksum <paramref name="script"/>'s scripter computes for <paramref name="component"/>, or null
    /// with <paramref name="warning"/> saying why none was recorded.
    /// </summary>
    /// <remarks>
    /// Cancellation propagates; any other failure is logged and turned into a warning.
    /// </remarks>
    private static DataDocumentChecksum? CaptureChecksum(
        IScript script,
        SqlComponent component,
        IDbConnection conn,
        CancellationToken cancellationToken,
        out string? warning)
    {
        try
        {
            // A single component is passed, so only the first result counts.
            var checksums = script.CaptureChecksums([component], conn, cancellationToken);

            var checksum = checksums?.FirstOrDefault();
            if (checksum is null)
            {
                warning =
                    "Extracted without a checksum: this scripter cannot compute one; " +
                    "Check for Changes will report it as needing extraction until a checksum is recorded.";
                return null;
            }

            // A checksum computed over no table of the template is not recorded.
            if (checksum.Data is null)
            {
                warning =
                    "Extracted without a checksum: no table of the template could be read; " +
                    "Check for Changes will report it as needing extraction until a checksum is recorded.";
                return null;
            }

            warning = null;
            return checksum;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failure raised while cancellation is pending is reported as cancellation, not as a
            // missing checksum.
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            // A checksum that cannot be computed leaves the document without one rather than failing it.
            Log.LogWarning(
                ex,
                "The checksum of {Category}/{Name} could not be computed; its document is written without one",
                component.Category,
                component.Name);

            // The trimmed exception message is followed directly by the same advice the other
            // warnings give.
            warning = $"Extracted without a checksum: {ex.Message.Trim()} Check for Changes will report it as needing extraction until a checksum is recorded.";
            return null;
        }
    }
}

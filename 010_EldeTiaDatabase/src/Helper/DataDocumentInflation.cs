using System.Data;
using EldeTia.Common;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;

namespace EldeTia.Database.Helper;

/// <summary>
/// Inflates a data document for a target vendor, taking column types from a live target database when the
/// document was captured from another vendor.
/// </summary>
/// <remarks>
/// The model service is the caller's to own; the connection taken from the live target is opened when
/// needed and disposed here.
/// </remarks>
public static class DataDocumentInflation
{
    /// <summary>
    /// Inflates <paramref name="document"/> the way <see cref="IDataDocumentExpander.Expand"/> does.
    /// </summary>
    /// <param name="liveTarget">
    /// The target database to take column types from &#8212; or null.
    /// </param>
    /// <param name="targetModelService">
    /// Describes that database's columns; required for <paramref name="liveTarget"/> to be used.
    /// </param>
    public static ExpansionResult Inflate(
        IDataDocumentExpander expander,
        DataDocument document,
        DatabaseVendor targetVendor,
        DriftPolicy driftPolicy,
        IDatabaseSession? liveTarget,
        IDatabaseModelService? targetModelService,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expander);
        ArgumentNullException.ThrowIfNull(document);

        // Any one of these three conditions means the expansion runs without a target connection
        // or model service.
        if (document.IsCapturedFrom(targetVendor) || liveTarget is null || targetModelService is null)
        {
            // Captured from the target vendor already, or nothing lives there to take column types from:
            // the recorded read stays what it was.
            return expander.Expand(document, new ExpansionOptions { TargetVendor = targetVendor, DriftPolicy = driftPolicy }, cancellationToken);
        }

        // A vendor mismatch is reported as a failed result rather than an exception.
        if (liveTarget.DatabaseVendor != targetVendor)
        {
            return new ExpansionResult
            {
                Success = false,
                Errors = [$"'{document.Category}/{document.Name}' is being inflated for {targetVendor}, but the connection given " +
                          $"to take column types from is {liveTarget.DatabaseVendor}"],
            };
        }

        // The connection is disposed when this method returns, after Expand has finished with it.
        using var conn = liveTarget.GetConnection();
        // Open is called only on a closed connection, because ADO.NET connections throw when Open
        // is called while already open.
        if (conn.State != ConnectionState.Open)
        {
            conn.Open();
        }

        return expander.Expand(
            document,
            new ExpansionOptions
            {
                TargetVendor = targetVendor,
                DriftPolicy = driftPolicy,
                TargetConnection = conn,
                TargetModelService = targetModelService,
            },
            cancellationToken);
    }
}

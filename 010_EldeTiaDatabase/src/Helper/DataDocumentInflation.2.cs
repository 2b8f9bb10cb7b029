using System.Threading;

using EldeTia.Common;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;

#nullable enable

namespace EldeTia.Database.Helper;

/// <summary>
/// The one inflation, behind both the standalone <c>execute</c> and a package's or
/// changeset's member-data inflate.
/// </summary>
/// <remarks>
/// <para>
/// A document whose capture vendor is not the target's, given a live connection and a
/// model service, takes its column types off that connection; a document captured on
/// the target's vendor, or one given neither input, inflates without a connection.
/// </para>
/// <para>
/// The inputs are supplied together or not at all: a live connection names which
/// database the transfer is about, so a model service query against a different
/// database can only ever be right for the wrong one.
/// </para>
/// </remarks>
public static class DataDocumentInflation
{
    /// <summary>
    /// Inflates <paramref name="document"/> for <paramref name="targetVendor"/>.
    /// </summary>
    /// <param name="liveTarget">
    /// The connection the transfer runs on &#x2014; supplied with
    /// <paramref name="targetModelService"/>, or both omitted. A document already captured on
    /// <paramref name="targetVendor"/> needs neither, so a pair given to such a document is
    /// simply unused.
    /// </param>
    /// <returns>
    /// The expansion result; an unsuccessful one when <paramref name="liveTarget"/> is not of
    /// <paramref name="targetVendor"/>.
    /// </returns>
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

        // A document captured on the target's vendor never uses the connection, and missing either
        // input falls back to inflating without one.
        if (document.IsCapturedFrom(targetVendor)
            || liveTarget is null
            || targetModelService is null)
        {
            return expander.Expand(document, new ExpansionOptions
            {
                TargetVendor = targetVendor,
                DriftPolicy = driftPolicy,
            }, cancellationToken);
        }

        // The vendor is checked before any connection is taken or opened.
        if (liveTarget.DatabaseVendor != targetVendor)
        {
            return new ExpansionResult
            {
                Success = false,
                Errors =
                [
                    $"'{document.Category}/{document.Name}' is being inflated for {targetVendor}, but the " +
                    $"connection given to take column types from is {liveTarget.DatabaseVendor}",
                ],
            };
        }

        // The connection is disposed when this method returns, so it lives only for this one
        // expansion.
        using var conn = liveTarget.GetConnection();

        // A connection already open is used as it is. Any other state is opened here, and a
        // failure to open propagates.
        if (conn.State != System.Data.ConnectionState.Open)
        {
            conn.Open();
        }

        return expander.Expand(document, new ExpansionOptions
        {
            TargetVendor = targetVendor,
            DriftPolicy = driftPolicy,
            TargetConnection = conn,
            TargetModelService = targetModelService,
        }, cancellationToken);
    }
}

/*
 * Records a checksum on a data document so later changes to its rows can be detected. Record
 * clears any previous result, then either carries over a checksum from a matching candidate
 * document or computes one through the template's scripter over an open connection. Update reads a
 * document from disk, applies the same tracking and refusal checks, and leaves an unchanged
 * checksum alone. Otherwise it calls Record with no candidates and writes the document back only
 * when a checksum was computed. Every outcome that records nothing carries a sentence saying why.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EldeTia.Common.Logging;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Services
{
    /// <inheritdoc cref="IDocumentChecksumService" />
    public sealed class DocumentChecksumService : IDocumentChecksumService
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly IScriptService _scriptService;


        public DocumentChecksumService(IScriptService scriptService)
        {
            _scriptService = scriptService;
        }


        /// <inheritdoc />
        public DocumentChecksumOutcome Record(
            DataDocument document,
            IEldeTiaTemplate template,
            IDatabaseSession? session,
            IEnumerable<DataDocument> candidates,
            CancellationToken cancellationToken)
        {
            // The session is not checked here: a null session is allowed and produces a None
            // outcome further down.
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(template);
            ArgumentNullException.ThrowIfNull(candidates);

            // Any earlier checksum or warning is cleared first
            document.Checksum = null;
            document.ChecksumWarning = null;

            // Only Sync documents whose DataTemplate tracks changes get a checksum; anything else
            // returns NotTracked and stays cleared.
            if (Tracked(document, template) is not EldeTia.Templates.Model.DataTemplate templateDefinition)
            {
                return DocumentChecksumOutcome.NotTracked;
            }

            // One already recorded, with nothing in it changed, is carried over as it is
            if (DataDocumentChecksums.CarriedFrom(document, candidates) is { } carried)
            {
                document.Checksum = carried;
                return new DocumentChecksumOutcome(DocumentChecksumSource.Carried);
            }

            // Computing one needs an open database
            if (session is null)
            {
                return None("no database connection was open to compute it. Update Checksum records one once connected");
            }

            try
            {
                // The vendor, scripter and template-fingerprint checks come before any connection
                // is opened.
                if (Refusal(document, templateDefinition, session) is { } refusal)
                {
                    return refusal;
                }

                var script = _scriptService.GetScript(session, templateDefinition);
                if (script is null)
                {
                    // Thrown inside the try, so it ends as a None outcome with this message, or as
                    // a cancellation if the token has been cancelled.
                    throw new InvalidOperationException($"There is no {session.DatabaseVendor} scripter for its template");
                }

                using var connection = session.GetConnection();
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }

                var computed = script.ChecksumDocuments(new[] { document }, connection, cancellationToken);
                // Exactly one result with non-null Data is required, since exactly one document
                // was passed in; anything else means no table was read.
                if (computed is not { Count: 1 } || computed[0]?.Data is null)
                {
                    return None("no table of its template could be read in the open database");
                }

                var checksum = computed[0];
                // The rows hash is taken from the document itself and stored alongside the
                // database-computed checksum.
                checksum.RowsHash = DataDocumentChecksums.RowsHash(document);
                document.Checksum = checksum;

                // A document that names no vendor yet is stamped with the session's
                document.SourceVendor ??= session.DatabaseVendor.ToString();

                return new DocumentChecksumOutcome(DocumentChecksumSource.Computed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // An error that arrives after cancellation is reported as a cancellation, not
                    // as a missing checksum.
                    throw new OperationCanceledException(ex.Message, ex, cancellationToken);
                }

                // A table unreadable here leaves the document without a checksum
                Log.LogWarning(ex, "The checksum of {Category}/{Name} could not be computed from its rows", document.Category, document.Name);
                // The trailing period is trimmed because None adds one: "Table missing." yields
                // "No checksum could be recorded: Table missing."
                return None(ex.Message.Trim().TrimEnd('.'));
            }
        }


        /// <inheritdoc />
        public DocumentChecksumOutcome Update(
            string documentPath,
            IEldeTiaTemplate template,
            IDatabaseSession session,
            CancellationToken cancellationToken)
        {
            // Unlike Record, a session is required, because nothing can be carried over from other
            // documents here.
            ArgumentException.ThrowIfNullOrWhiteSpace(documentPath);
            ArgumentNullException.ThrowIfNull(template);
            ArgumentNullException.ThrowIfNull(session);

            DataDocument document;
            try
            {
                document = DataDocumentArtifact.Read(documentPath);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return None("the document could not be read: " + ex.Message.Trim().TrimEnd('.'));
            }

            if (document is null)
            {
                return None("the workspace file is not a data document");
            }

            // Checked before Refusal, so an untracked document never triggers a scripter lookup.
            if (Tracked(document, template) is not EldeTia.Templates.Model.DataTemplate templateDefinition)
            {
                return DocumentChecksumOutcome.NotTracked;
            }

            // One computed against the wrong database, or against a changed table, is refused
            // rather than written down wrong
            try
            {
                if (Refusal(document, templateDefinition, session) is { } refusal)
                {
                    return refusal;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.LogWarning(ex, "Update Checksum could not read the template of {Path} against {Connection}", documentPath, session.ConnectionName);
                return None(ex.Message.Trim().TrimEnd('.'));
            }

            // A checksum that still matches the document's own rows is left as it is
            if (DataDocumentChecksums.CarriedFrom(document, new[] { document }) is not null)
            {
                return new DocumentChecksumOutcome(DocumentChecksumSource.Unchanged);
            }

            // No candidates are passed, so Record cannot carry anything over and either computes a
            // checksum or returns its reason for not doing so.
            var outcome = Record(document, template, session, Array.Empty<DataDocument>(), cancellationToken);
            if (outcome.Source != DocumentChecksumSource.Computed)
            {
                return outcome;
            }

            try
            {
                // Only input/output and access errors are turned into an outcome; any other
                // exception from the write propagates.
                DataDocumentStore.Write(documentPath, document, templateDefinition, DefinitionLocation.RootFor(documentPath, document.Category));
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                Log.LogWarning(ex, "Update Checksum could not write {Path}", documentPath);
                return None("the document could not be written: " + ex.Message.Trim().TrimEnd('.'));
            }

            Log.LogInformation("Recorded the checksum of {Path} from its rows, computed by {Connection}", documentPath, session.ConnectionName);
            return outcome;
        }


        /// <summary>
        /// Returns the template as a DataTemplate only when it tracks changes and the document's
        /// operation is Sync; null otherwise.
        /// </summary>
        private static DataTemplate? Tracked(DataDocument document, IEldeTiaTemplate template)
        {
            return template is DataTemplate definition && definition.TrackChanges && document.Operation == DataDocumentOperation.Sync ? definition : null;
        }


        /// <summary>
        /// Returns the first reason a checksum cannot be computed for this session, or null when
        /// all three checks pass.
        /// </summary>
        private DocumentChecksumOutcome? Refusal(DataDocument document, DataTemplate template, IDatabaseSession session)
        {
            // A document captured from another vendor than the session's is refused
            if (!document.IsCapturedFrom(session.DatabaseVendor))
            {
                return None(
                    $"it was extracted from {Named(document.SourceVendor!)}, and the open connection is {Named(session.DatabaseVendor.ToString())}. " +
                    $"Update Checksum records one when connected to {Named(document.SourceVendor!)}");
            }

            if (_scriptService.GetScript(session, template) == null)
            {
                return None($"there is no {session.DatabaseVendor} scripter for its template");
            }

            // A template changed since extraction no longer matches the recorded fingerprint
            var fingerprint = document.StructuralFingerprint;
            // A document with no stored fingerprint skips this check; otherwise the fingerprint
            // must equal the template's current one, compared without regard to case.
            if (fingerprint != null && !string.Equals(fingerprint, StructuralFingerprint.Compute(template), StringComparison.OrdinalIgnoreCase))
            {
                return new DocumentChecksumOutcome(
                    DocumentChecksumSource.None,
                    "No checksum could be recorded: its template has changed since it was extracted, so its rows are another query's. Extract it.");
            }

            return null;
        }


        private static string Named(string vendor)
        {
            // Only "Microsoft", in any case, is shown as "SQL Server"; any other vendor name is
            // returned unchanged.
            return string.Equals(vendor, "Microsoft", StringComparison.OrdinalIgnoreCase) ? "SQL Server" : vendor;
        }


        private static DocumentChecksumOutcome None(string why)
        {
            // Every refusal reads "No checksum could be recorded: " plus the reason and a final
            // period.
            return new DocumentChecksumOutcome(DocumentChecksumSource.None, "No checksum could be recorded: " + why + ".");
        }
    }
}

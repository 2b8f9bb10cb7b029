using EldeTia.Common;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Repository.Model;

namespace EldeTia.Database.Services;

/// <summary>
/// Decides what one comparison means, rule by rule.
/// </summary>
public static class ChangeCheck
{
   /// <summary>The Update Checksum remedy both sides quote, so the wording matches wherever it appears.</summary>
   public const string UpdateChecksumRemedy =
      "Update Checksum (--update-checksums in EldeTia.Tools) records the checksum of the rows it holds without extracting; "
      + "Extract replaces them with the database's";

   /// <summary>
   /// The rules that need nothing from the database: what the document is, what it can be checked
   /// against, whether the rows changed under it, whether the template changed since.
   /// <c>null</c> means the database must be asked.
   /// </summary>
   public static ChangeCheckResult? WithoutTheDatabase(
      DataDocument document, DatabaseVendor liveVendor, string? templateFingerprint = null)
   {
      // Rules run in a fixed order and the first that fires wins, so a document from another
      // vendor with no checksum is told to re-extract rather than reported as not checkable.
      ArgumentNullException.ThrowIfNull(document);

      // Only a ReplaceAll document holds all of a component's rows, so only its checksum can match
      // the database's.
      if (document.Operation != DataDocumentOperation.Sync)
      {
         return new ChangeCheckResult(ChangeCheckStatus.NotCheckable, false,
            "Only a component's own document is checked");
      }

      var stored = document.Checksum;
      if (stored is null || stored.Data is null)
      {
         return new ChangeCheckResult(ChangeCheckStatus.ReExtract, false,
            "No checksum recorded: the extract could not compute one (its warning says why), an "
            + "older EldeTia wrote the document, or it was rewritten where no database could "
            + "compute one. " + UpdateChecksumRemedy);
      }

      if (!document.IsCapturedFrom(liveVendor))
      {
         return new ChangeCheckResult(ChangeCheckStatus.NotCheckable, false,
            $"Extracted from {document.SourceVendor}; a checksum compares only within one vendor");
      }

      // Only algorithm 1 is understood; any other number, higher or lower, asks for a fresh
      // checksum.
      if (stored.Algorithm != DataDocumentChecksum.CurrentAlgorithm)
      {
         return new ChangeCheckResult(ChangeCheckStatus.ReExtract, false,
            "The checksum was recorded by another version of EldeTia. " + UpdateChecksumRemedy);
      }

      // The rows are hashed again here; a recorded hash that no longer matches means the stored
      // checksum describes rows the document no longer holds.
      if (!string.Equals(stored.RowsHash, DataDocumentChecksums.RowsHash(document),
         StringComparison.OrdinalIgnoreCase))
      {
         return new ChangeCheckResult(ChangeCheckStatus.ReExtract, false,
            "The document's rows changed since its checksum was recorded (a merge or an edit, say). "
            + UpdateChecksumRemedy);
      }

      // Skipped when either fingerprint is missing, so documents without one still go on to the
      // database.
      if (templateFingerprint is not null
         && document.StructuralFingerprint is not null
         && !string.Equals(templateFingerprint, document.StructuralFingerprint,
            StringComparison.OrdinalIgnoreCase))
      {
         return new ChangeCheckResult(ChangeCheckStatus.ReExtract, false,
            "The template changed since the document was extracted");
      }

      return null;
   }

   /// <summary>
   /// The whole comparison, with the database's checksum in hand.
   /// </summary>
   public static ChangeCheckResult Evaluate(
      DataDocument document, DataDocumentChecksum? live, DatabaseVendor liveVendor,
      string? templateFingerprint = null)
   {
      var local = WithoutTheDatabase(document, liveVendor, templateFingerprint);
      if (local is not null)
      {
         return local;
      }

      var stored = document.Checksum;
      if (stored is null || stored.Data is null)
      {
         // WithoutTheDatabase returned null only when this holds.
         throw new InvalidOperationException("A document that passes the local rules has a checksum.");
      }

      // By this point the stored checksum has data, the vendor matches and the algorithm is 1.
      return Compare(stored, live);
   }

   /// <summary>
   /// Compares what the database said against what the document recorded; <c>null</c> for the
   /// live checksum means the database returned none.
   /// </summary>
   public static ChangeCheckResult Compare(
      DataDocumentChecksum stored, DataDocumentChecksum? live)
   {
      ArgumentNullException.ThrowIfNull(stored);

      if (live is null)
      {
         return new ChangeCheckResult(ChangeCheckStatus.NotCheckable, false,
            "The database returned no checksum");
      }

      if (live.Data is null)
      {
         return new ChangeCheckResult(ChangeCheckStatus.NotCheckable, false,
            "No table of the template could be read in this database");
      }

      // One partial side is enough to make the whole comparison partial; the status still follows
      // the data strings alone.
      var partial = stored.Partial || live.Partial;
      var suffix = partial
         ? "; not every column was compared exactly "
            + "(XML columns with lookups, large objects or types the database cannot hash)"
         : string.Empty;

      // Checksums are compared ignoring case, so the same hex in upper and lower case counts as
      // equal.
      return string.Equals(stored.Data, live.Data, StringComparison.OrdinalIgnoreCase)
         ? new ChangeCheckResult(ChangeCheckStatus.UpToDate, partial,
            partial ? "Same rows" + suffix : "Same rows")
         : new ChangeCheckResult(ChangeCheckStatus.Changed, partial, "Rows differ" + suffix);
   }
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace EldeTia.Database.Model;

/// <summary>
/// Set hashes that make a snapshot tranche verifiable and that let a delta
/// document relate cleanly to its base.
///
/// An aggregate is the SHA-256 of the profile's canonical row text — per
/// table, and per document (the fold of those). Both sides compute the same
/// value, which is the whole point: a mismatch is the change.
///
/// Canonicalization is deliberately small and vendor-neutral, because it has
/// to match between writer and reader and stay stable across releases:
///   - Row: properties ordered by name, each written as <c>name=json</c>,
///     joined by ASCII unit separator.
///   - Table and document: rows sorted ordinally, each row newline-terminated;
///     tables ordered by id.
///   - SHA-256 of the UTF-8 text, lower-case hex, the first sixteen characters
///     (64 bits) are kept.
///
/// 64 bits is a tamper-evident match seal, not a cryptographic guarantee — the
/// same posture git's abbreviated object names take, and the job here is to
/// catch drift and accidental edits, not to resist a deliberate attacker.
/// </summary>
public static class DataDocumentChecksums
{
    /// <summary>
    /// SHA-256 gives 64 hex characters, and only the first 16 (64 bits) are kept.
    /// </summary>
    public const int HexLength = 16;

    public const int BatchSize = 25;

    /// <summary>The comparison key for a whole set of rows.</summary>
    public static string RowsHash(DataDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        foreach (var table in document.Tables.OrderBy(t => t.Id))
        {
            // The "table:id" line keeps identical rows in different tables from hashing alike. It
            // also makes an empty table count.
            hash.AppendData(Encoding.UTF8.GetBytes($"table:{table.Id}\n"));

            // An ordinal sort makes the hash independent of row order. Duplicate rows are kept, so
            // a row count difference changes the hash.
            var rows = table.Rows.Select(Canonical).Order(StringComparer.Ordinal);

            foreach (var row in rows)
            {
                hash.AppendData(Encoding.UTF8.GetBytes(row));
                hash.AppendData("\n"u8);
            }
        }

        // A document with no tables still yields a 16-character hash, the hash of empty input.
        return Hex(hash.GetHashAndReset());
    }

    /// <summary>
    /// Folds per-table aggregates into the document aggregate. No tables gives
    /// an empty checksum.
    /// </summary>
    public static DataDocumentChecksum Fold(IReadOnlyCollection<TableChecksum> tables)
    {
        ArgumentNullException.ThrowIfNull(tables);

        // Tables are joined in id order, so input order does not matter. For example, tables 2 and
        // 1 give "1:r:s\n2:r:s".
        return tables.Count is 0
            ? new DataDocumentChecksum()
            : new DataDocumentChecksum
            {
                Data = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(
                    string.Join('\n', tables.OrderBy(t => t.Id)
                        .Select(t => $"{t.Id}:{t.Rows}:{t.Sum}"))))),
                Partial = tables.Any(t => t.Partial),
            };
    }

    /// <summary>
    /// The <c>data</c> aggregate carried forward from a document whose
    /// <c>rows</c> comparison key matches — that field's sole job. Returns null
    /// when no candidate matches, or when the match cannot be verified by
    /// recomputing: the same fail-open stance as the merge recording nothing
    /// rather than a wrong fact.
    /// </summary>
    public static DataDocumentChecksum? CarriedFrom(
        DataDocument document,
        IEnumerable<DataDocument> candidates)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(candidates);

        // This document's rows hash is computed at most once, and only after some candidate passes
        // the cheap filters.
        string? rows = null;

        // The first matching candidate wins, so the order of candidates matters when several
        // match.
        foreach (var candidate in candidates)
        {
            if (candidate is null || candidate.Operation is not DataDocumentOperation.Sync)
            {
                continue;
            }

            // A candidate qualifies only with a Data aggregate and a rows key, both under the
            // current algorithm.
            if (candidate.Checksum is not { Data: not null, RowsHash: not null } candidateChecksum
                || candidateChecksum.Algorithm is not DataDocumentChecksum.CurrentAlgorithm)
            {
                continue;
            }

            if (!string.Equals(candidate.SourceVendor, document.SourceVendor, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(candidate.StructuralFingerprint, document.StructuralFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            rows ??= RowsHash(document);

            // The candidate's stored key is also checked against a hash recomputed from its own
            // rows. A stale or edited stored key is therefore skipped rather than trusted.
            if (!string.Equals(candidateChecksum.RowsHash, rows, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(candidateChecksum.RowsHash, RowsHash(candidate), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // RowsHash is taken from this document's recomputed value. Data and Partial come from
            // the matching candidate.
            return new DataDocumentChecksum
            {
                Algorithm = candidateChecksum.Algorithm,
                RowsHash = rows,
                Data = candidateChecksum.Data,
                Partial = candidateChecksum.Partial,
            };
        }

        return null;
    }

    private static string Hex(byte[] hash) => Convert.ToHexStringLower(hash)[..HexLength];

    /// <summary>
    /// Keys are sorted ordinally, so property order in the JSON does not matter. A missing value
    /// and JSON null both write as "null". The unit separator keeps "a=1" plus "b=2" apart from a
    /// single value that contains them.
    /// </summary>
    private static string Canonical(JsonObject row) =>
        string.Join('\u001f', row.OrderBy(property => property.Key, StringComparer.Ordinal)
            .Select(property => property.Key + "=" + (property.Value?.ToJsonString() ?? "null")));
}

/*
 * Per-table row count and hash, which Fold sorts by Id and joins into one document hash.
 */
namespace EldeTia.Database.Model;

public readonly record struct TableChecksum(int Id, long Rows, string Sum, bool Partial);

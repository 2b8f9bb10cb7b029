namespace EldeTia.Database.Helper;

/// <summary>
/// One column that is considered for a changeset checksum, with its data type and,
/// where there are any, the columns it is looked up by.
/// </summary>
public readonly record struct ChecksumColumn(
    string Name,
    string DataType,
    IReadOnlyList<string>? LookedUpBy = null);

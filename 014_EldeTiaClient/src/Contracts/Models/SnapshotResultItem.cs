/*
 * Row for one snapshot result: order, file name, category, status text, optional package and
 * database paths, and a metadata flag.
 */
namespace EldeTia.Client.Contracts.Models;

public class SnapshotResultItem
{
    public int Order { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string? PackageFilePath { get; init; }
    public string? DatabaseFilePath { get; init; }
    public bool HasMetadata { get; init; }
}

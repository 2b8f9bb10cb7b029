/*
 * Init-only record of component metadata with value equality; ContentSize is the one non-nullable
 * field, so it defaults to 0 when unset.
 */
using System;

namespace EldeTia.Client.Events;

public record ComponentMetadataUpdate
{
    public DateTime? ExtractedDate { get; init; }
    public string? ExtractedFrom { get; init; }
    public DateTime? UpdatedDate { get; init; }
    public string? ContentHash { get; init; }
    public long ContentSize { get; init; }
    public string? FileStatus { get; init; }
    public DateTime? LastModified { get; init; }
    public string? VersionStatus { get; init; }
}

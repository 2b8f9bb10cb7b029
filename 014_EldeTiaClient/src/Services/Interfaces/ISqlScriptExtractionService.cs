using EldeTia.Templates;
using FluentResults;

namespace EldeTia.Client.Services.Interfaces;

/// <summary>
/// ContentHash and ContentLength default to null and 0 when no content is reported, so a zero
/// length alone does not prove empty content.
/// </summary>
public record ExtractionResult(
    bool Success,
    string? Message,
    bool IsWarning = false,
    bool ComponentNotFound = false,
    string? ContentHash = null,
    long ContentLength = 0
);

/// <summary>
/// Created is false whenever no draft was produced; Message and IsWarning give the reason.
/// </summary>
public record DraftExtractionResult(
    bool Created,
    string? Message,
    bool IsWarning
);

/// <summary>
/// Optional knobs for an extraction run.
/// </summary>
/// <param name="ExistingContentHash">Stored content hash of the component, or null when none is known.</param>
/// <param name="TemplateByDefinitionId">Optional per-definition templates, keyed by definition id.</param>
public sealed record ExtractionOptions(
    string? ExistingContentHash = null,
    IReadOnlyDictionary<string, IEldeTiaTemplate>? TemplateByDefinitionId = null
)
{
    /// <summary>
    /// Shared instance with no stored hash and no template overrides; records are immutable, so
    /// sharing it is fine.
    /// </summary>
    public static ExtractionOptions Default { get; } = new();
}

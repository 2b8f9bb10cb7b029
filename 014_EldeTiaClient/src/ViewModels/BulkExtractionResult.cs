/*
 * Carries what extracting one component produced in a bulk run, as init-only values set once by
 * whoever builds it. Errors and warnings each come as a flag paired with a text, alongside the
 * component, its messages, file-change details and whether the repository should be updated.
 */
using EldeTia.Client.Contracts.Models;
using EldeTia.Repository.Model;

namespace EldeTia.Client.ViewModels;

internal sealed class BulkExtractionResult
{
    public required DynamicProxy<SqlComponent> Component { get; init; }
    public required List<string> Messages { get; init; }
    public bool HasError { get; init; }
    public string? ErrorMessage { get; init; }
    public bool HasWarning { get; init; }
    public string? WarningMessage { get; init; }
    public bool ComponentNotFound { get; init; }
    public SqlComponent? SqlComponent { get; init; }
    public bool FileChanged { get; init; }
    public DateTime? ActualFileTime { get; init; }
    public bool UpdateRepository { get; init; }
}

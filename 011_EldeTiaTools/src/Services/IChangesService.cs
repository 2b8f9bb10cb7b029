namespace EldeTia.Tools.Services;

/// <summary>
/// Defines a contract for services that handle the execution of changes logic.
/// </summary>
public interface IChangesService
{
    /// <summary>
    /// Executes the asynchronous changes logic for the specified cancellation token.
    /// </summary>
    Task<int> Execute(CancellationToken cancellationToken);
}

/*
 * Contract for producing a ComparisonResult for an SqlComponent against another source: a database
 * session, a draft folder, or a second database session. A fourth member compares two files. Every
 * member is asynchronous and takes a CancellationToken.
 */
using EldeTia.Client.Contracts.Models.MCP;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.Repository.Model;

namespace EldeTia.Client.Services.Interfaces;

public interface IComponentComparisonService
{
    Task<ComparisonResult> CompareWithDatabaseAsync(
        SqlComponent component,
        IDatabaseSession session,
        string componentsDirectory,
        CancellationToken cancellationToken);

    Task<ComparisonResult> CompareWithDraftAsync(
        SqlComponent component,
        string componentsDirectory,
        string draftDirectory,
        CancellationToken cancellationToken);

    Task<ComparisonResult> CompareDatabasesAsync(
        SqlComponent component,
        IDatabaseSession sessionA,
        IDatabaseSession sessionB,
        CancellationToken cancellationToken);

    /// <summary>
    /// Works on two raw paths with caller-chosen labels and takes no SqlComponent.
    /// </summary>
    Task<ComparisonResult> CompareFilesAsync(
        string pathA,
        string pathB,
        string labelA,
        string labelB,
        CancellationToken cancellationToken);
}

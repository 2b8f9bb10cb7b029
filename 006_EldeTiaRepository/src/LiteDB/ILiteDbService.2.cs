/*
 * Declares a disposable service that covers the component repository members above and adds
 * cancellable async streams, a personal flag on single lookups, naming reconciliation, former-name
 * tracking and bulk database status updates. It also stores side records: draft metadata by
 * component id, a last connection summary, branch associations, per-workspace folder pattern
 * settings and workflow preferences, and session records that can be purged by a cutoff time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EldeTia.Repository.Model.LiteDB;
using SqlComponent = EldeTia.Repository.Model.SqlComponent;
using ComponentRekey = EldeTia.Repository.Model.ComponentRekey;

namespace EldeTia.Repository.LiteDB;

/// <summary>
/// LiteDB-backed component repository service.
/// </summary>
public interface ILiteDbService : IDisposable
{
    void                                  Initialize(string filePath);
    SqlComponent                          GetComponent(string category, string fileName);
    /// <summary>
    /// This overload adds an isPersonal flag. The two-argument form has none, and the former-name
    /// members below take the same category, file name and flag key.
    /// </summary>
    SqlComponent                          GetComponent(string category, string fileName, bool isPersonal);
    /// <summary>
    /// Each async stream accepts an optional cancellation token that defaults to none, so callers
    /// may omit it.
    /// </summary>
    IAsyncEnumerable<SqlComponent>        GetComponents(CancellationToken cancellationToken = default);
    IAsyncEnumerable<SqlComponent>        GetComponents(string category, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SqlComponent>        GetComponents(List<SqlComponent> componentFilter, CancellationToken cancellationToken = default);
    IList<SqlComponent>                   GetComponentsByFileNames(List<string> paths);
    void                                  InsertComponents(List<SqlComponent> components);
    void                                  UpdateComponents(List<SqlComponent> components);
    void                                  DeleteComponents(List<SqlComponent> components);
    /// <summary>
    /// The file-name mapping delegate is optional and defaults to null. Results come back as a
    /// read-only list of ComponentRekey values.
    /// </summary>
    IReadOnlyList<ComponentRekey>         ReconcileNaming(Func<string, string> fileNameOf = null);
    string                                GetFormerName(string category, string fileName, bool isPersonal);
    void                                  ForgetFormerName(string category, string fileName, bool isPersonal);
    int                                   GetVersion();
    string                                GetCommitTask(string commit);
    void                                  UpsertCommitTask(CommitTask commitTask);
    void                                  DeleteCommitTask(string commit);
    /// <summary>
    /// Takes id and status pairs as a read-only list of named tuples, so many components' database
    /// statuses can be set in one call.
    /// </summary>
    void                                  UpdateDatabaseStatuses(IReadOnlyList<(string Id, string DatabaseStatus)> statuses);
    void                                  SaveDraftMetadata(DraftMetadata metadata);
    DraftMetadata                         GetDraftMetadata(string componentId);
    void                                  DeleteDraftMetadata(string componentId);
    string                                GetLastConnectionSummary();
    void                                  SetLastConnectionSummary(string connectionSummary);
    BranchAssociation                     GetBranchAssociation(string branchKey);
    IReadOnlyList<BranchAssociation>      GetAllBranchAssociations();
    void                                  UpsertBranchAssociation(BranchAssociation association);
    void                                  DeleteBranchAssociation(string branchKey);
    FolderPatternSettings                 GetFolderPatternSettings(string workspaceKey);
    void                                  UpsertFolderPatternSettings(FolderPatternSettings settings);
    string                                GetPreferredWorkflow(string workspaceKey);
    void                                  SetPreferredWorkflow(string workspaceKey, string preference);
    void                                  UpsertMcpSession(PersistedMcpSession session);
    PersistedMcpSession                   GetMcpSession(string sessionId);
    void                                  DeleteMcpSession(string sessionId);
    /// <summary>
    /// Takes a UTC cutoff and returns an int, unlike the void delete members around it.
    /// </summary>
    int                                   PurgeMcpSessionsOlderThan(DateTime cutoffUtc);
}

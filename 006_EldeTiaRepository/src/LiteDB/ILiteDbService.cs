using EldeTia.Repository.Model;
using EldeTia.Repository.Model.LiteDB;

namespace EldeTia.Repository.LiteDB;
public interface ILiteDbService : IDisposable
{
    void Initialize(string filePath);
    SqlComponent GetComponent(string category,string fileName);
    /// <summary>
    /// Category, file name and isPersonal together pick one component; the same name can exist in
    /// both scopes.
    /// </summary>
    SqlComponent GetComponent(string category,string fileName,bool isPersonal);
    /// <summary>
    /// Lower-cased name → document lookup for one category and scope. Built by
    /// listing the category keys only — no documents are read or deserialised — so
    /// callers that check existence for many names pay an index scan, not loads.
    /// </summary>
    Func<string,SqlComponent?> GetComponentLookup(string category,bool isPersonal);
    /// <summary>
    /// Cancellation defaults to none, so calls made without a token compile unchanged.
    /// </summary>
    IAsyncEnumerable<SqlComponent> GetComponents(CancellationToken cancellationToken=default);
    IAsyncEnumerable<SqlComponent> GetComponents(string category,CancellationToken cancellationToken=default);
    IAsyncEnumerable<SqlComponent> GetComponents(List<SqlComponent> componentFilter,CancellationToken cancellationToken=default);
    /// <summary>
    /// Matches on paths alone, with no category or scope, and returns a list rather than one result
    /// per path.
    /// </summary>
    IList<SqlComponent> GetComponentsByFileNames(List<string> paths);
    void InsertComponents(List<SqlComponent> components);
    void UpdateComponents(List<SqlComponent> components);
    void DeleteComponents(List<SqlComponent> components);

    /// <summary>
    /// Brings every stored component's filename in line with its name. Filenames only
    /// matter on disk, where the name cannot carry illegal characters — so the store is
    /// the entity that bears the reconciliation. Returns the renames made so the caller
    /// can point the workspace at the files that moved.
    /// </summary>
    /// <remarks>
    /// <paramref name="fileNameOf"/> is the canonical filename for a stored component.
    /// Callers that know the folder pattern supply it, so the derived filename matches
    /// the folder materialiser's rule; the safe-first default is right for callers with
    /// no yaml settings in hand.
    /// </remarks>
    IReadOnlyList<ComponentRekey> ReconcileNaming(Func<string,string>? fileNameOf=null);

    /// <summary>
    /// Records that this store's filenames were reconciled — called by the one code path
    /// that fixes naming — so later loads can skip the check.
    /// </summary>
    void RecordNamingCheck();

    /// <summary>
    /// The name a component went by before it was last renamed; null when its current
    /// name is its only name. Lets a non-committed commit record the file's old name.
    /// </summary>
    string? GetFormerName(string category,string fileName,bool isPersonal);
    /// <summary>
    /// Clears the recorded former name for a component — a commit is what finally takes
    /// the old file's removal out of version control, so the recording stops.
    /// </summary>
    void ForgetFormerName(string category,string fileName,bool isPersonal);
    int GetVersion();
    string GetCommitTask(string commit);
    void UpsertCommitTask(EldeTia.Repository.Model.LiteDB.CommitTask commitTask);
    void DeleteCommitTask(string commit);
    /// <summary>
    /// Batch form: every id and status pair goes in one call instead of one call per component.
    /// </summary>
    void UpdateDatabaseStatuses(IReadOnlyList<(string Id, string DatabaseStatus)> statuses);
    void UpdateVersionStatuses(IReadOnlyList<(string Id, string VersionStatus)> statuses);
    
    // OP and PR Draft Metadata methods
    void SaveDraftMetadata(DraftMetadata metadata);
    /// <summary>
    /// Null when nothing is stored for componentId.
    /// </summary>
    DraftMetadata? GetDraftMetadata(string componentId);
    void DeleteDraftMetadata(string componentId);
    
    // Connection Summary methods
    string? GetLastConnectionSummary();
    /// <summary>
    /// Takes no key, so each store holds one summary and each call replaces the previous one.
    /// </summary>
    void SetLastConnectionSummary(string connectionSummary);

    // Branch Association methods
    BranchAssociation? GetBranchAssociation(string branchKey);
    IReadOnlyList<BranchAssociation> GetAllBranchAssociations();
    /// <summary>
    /// Upsert, so saving an existing association replaces it instead of adding a second.
    /// </summary>
    void UpsertBranchAssociation(BranchAssociation association);
    void DeleteBranchAssociation(string branchKey);

    // Folder Pattern methods
    FolderPatternSettings? GetFolderPatternSettings(string workspaceKey);
    /// <summary>
    /// Unlike the getter, takes no separate key; the workspace the settings belong to must travel
    /// inside them.
    /// </summary>
    void UpsertFolderPatternSettings(FolderPatternSettings settings);

    /// <summary>
    /// The workflow the developer last asked for in this workspace — null when
    /// every save has come from the foreground workflow. Workspace-scoped, like
    /// folder patterns: one repository store can hold several codebases.
    /// </summary>
    string? GetPreferredWorkflow(string workspaceKey);

    /// <summary>
    /// Records the developer's own choice of workflow(<c>foreground</c> or
    /// <c>background</c>). Written only by the surface the developer is using; a
    /// background actor's saves must never land here.
    /// </summary>
    void SetPreferredWorkflow(string workspaceKey,string preference);

    /// <summary>
    /// MCP sessions as work state — persisted so a restart, or a switch of
    /// hosting mode, doesn't lose the subscriptions and interrupted edits the
    /// conversation was holding. See <see cref="PersistedMcpSession"/>.
    /// </summary>
    void UpsertMcpSession(PersistedMcpSession session);
    /// <summary>
    /// Null when the session was never saved, was deleted, or was purged as too old.
    /// </summary>
    PersistedMcpSession? GetMcpSession(string sessionId);
    void DeleteMcpSession(string sessionId);

    /// <summary>
    /// Deletes sessions whose <see cref="PersistedMcpSession.LastSeenUtc"/> is before
    /// the cutoff — abandoned sessions must not accumulate forever. Returns the count
    /// removed.
    /// </summary>
    int PurgeMcpSessionsOlderThan(DateTime cutoffUtc);
}

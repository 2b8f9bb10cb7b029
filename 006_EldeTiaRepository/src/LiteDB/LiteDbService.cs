using EldeTia.Repository.Model;
using EldeTia.Repository.Model.LiteDB;
using LiteDB;
using Microsoft.Extensions.Logging;
using EldeTia.Common.Logging;
using System.Globalization;

namespace EldeTia.Repository.LiteDB;

public partial class LiteDbService(ComponentNamingRules naming) : ILiteDbService, IDisposable
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Holds one row per component moved by ReconcileNaming, keyed by the id it had before the
    /// move, with its name and former file name.
    /// </summary>
    private const string FormerNames = "former_names";

    public LiteDbService() : this(ComponentNamingRules.InForce) { }

    private readonly ComponentNamingRules _naming = naming;

    /// <summary>
    /// True only after a ReconcileNaming call that found the rows on record as keyed under the
    /// rules in force and read nothing.
    /// </summary>
    public bool NamingScanSkipped { get; private set; }
    // Which naming the stored component rows are keyed under, as this session established it; `null` when it could not be established.
    private volatile string? _keyedUnder;
    // True once this session has keyed a row other than under the fingerprint on record, until the rules in force are reconciled again, so the naming record is not left naming a naming the rows no longer follow.
    private volatile bool _keyingUnknown;

    private LiteDatabase? _liteDatabase;

    // The workspace database file; `Dispose` records what this session established about its naming next to it.
    private string? _databasePath;

    private LiteDatabase Database => _liteDatabase
        ?? throw new InvalidOperationException(
            "LiteDbService has not been initialized. Call Initialize with a database path before use.");

    /// <summary>
    /// Opens the LiteDB database file and resolves the file-backed collections.
    /// </summary>
    public void Initialize(string liteDatabasePath)
    {
        // The naming record is taken before anything can write this session's keyings.
        _keyedUnder = TakeNamingRecord(liteDatabasePath);
        _keyingUnknown = false;
        NamingScanSkipped = false;
        _databasePath = liteDatabasePath;
        // The record was checked against the files before this open, since opening can create or
        // write the database file and so move its stamp.
        _liteDatabase = new LiteDatabase(liteDatabasePath);

        var collection = _liteDatabase.GetCollection<SqlComponent>("components");
        collection.EnsureIndex(component => component.Category);
        collection.EnsureIndex(component => component.FileName);
        collection.EnsureIndex(component => component.Id, unique: true);

        _liteDatabase.GetCollection<CommitTask>("tasks").EnsureIndex(t => t.Id);
    }

    public SqlComponent? GetComponent(string category, string fileName)
        => GetComponent(category, fileName, false);

    /// <summary>
    /// The variant tells with the component; `isPersonal` picks which one the name means.
    /// </summary>
    public SqlComponent? GetComponent(string category, string fileName, bool isPersonal)
    {
        var col = Database.GetCollection<SqlComponent>("components");
        // The id folds category, file name and variant together, so the same name under the other
        // variant is a different row.
        var compId = SqlComponent.BuildId(category, fileName, isPersonal);
        return col.FindById(compId);
    }

    // The category's rows are read once, keyed by id, instead of each lookup reading its row again.
    public Func<string, SqlComponent?> GetComponentLookup(string category, bool isPersonal)
    {
        var collation = Database.Collation;
        // The dictionary compares ids the way the database collation does, so an id the database
        // would match is matched here too.
        var comparer = collation.Culture.CompareInfo.GetStringComparer(collation.SortOptions);
        var byId = new Dictionary<string, BsonDocument>(comparer);
        // Ids that collide under the collation land here, and their lookups go back to the
        // database.
        var ambiguous = new HashSet<string>(comparer);
        // Raw documents are kept and mapped only when asked for, so a large category costs no
        // mapping up front.
        foreach (var row in Database.GetCollection("components").Find(Query.EQ(nameof(SqlComponent.Category), category)))
        {
            // A row without a string id is not cached; asking for it goes to the database.
            if (row.TryGetValue("_id", out var rowId) && rowId.IsString && !byId.TryAdd(rowId.AsString, row))
            {
                ambiguous.Add(rowId.AsString);     // The id did not keep the name unique, so this lookup answers nothing for it.
            }
        }

        SqlComponent? Find(string fileName)
        {
            var id = SqlComponent.BuildId(category, fileName, isPersonal);
            // Rows are read when the lookup is built. A row changed or deleted later is still
            // answered from that read, while an id absent then is looked up afresh. Each answer is
            // a newly mapped object.
            return byId.TryGetValue(id, out var row) && !ambiguous.Contains(id)
                ? Database.Mapper.ToObject<SqlComponent>(row)
                : GetComponent(category, fileName, isPersonal);     // Same answer the uncached lookup gives.
        }

        // Every miss uses the open database, so the lookup must not outlive this service.
        return Find;
    }

    public IList<SqlComponent> GetComponentsByFileNames(List<string> fileNames)
    {
        var collection = Database.GetCollection<SqlComponent>("components");
        // Matches on FileName alone, across every category and variant; an empty list yields
        // nothing.
        return collection.Query()
            .Where(c => fileNames.Contains(c.FileName))
            .ToList();
    }

    public void InsertComponents(List<SqlComponent> components)
    {
        var col = Database.GetCollection<SqlComponent>("components");
        // A duplicate id makes the insert throw before NoteWritten and ForgetClaimed run.
        col.InsertBulk(components, batchSize: 5000);
        NoteWritten(components);
        // A row now holding an id clears any former name recorded under it for the component that
        // left that id.
        ForgetClaimed(components.Select(c => c.Id));
    }

    public void UpdateComponents(List<SqlComponent> components)
    {
        var col = Database.GetCollection<SqlComponent>("components");
        // Upsert inserts rows that are missing, so new and changed components both pass through
        // here.
        col.Upsert(components);
        NoteWritten(components);
        ForgetClaimed(components.Select(c => c.Id));
    }

    public string GetCommitTask(string commit)
    {
        var col = Database.GetCollection<CommitTask>("tasks");
        var commitTask = col.FindById(commit);
        // A missing task and a stored empty task both come back as an empty string.
        return commitTask is not null ? commitTask.Task : string.Empty;
    }

    public void UpsertCommitTask(CommitTask commitTask)
    {
        var col = Database.GetCollection<CommitTask>("tasks");
        col.Upsert(commitTask);
    }

    public void DeleteCommitTask(string commit)
    {
        var col = Database.GetCollection<CommitTask>("tasks");
        col.Delete(commit);
    }

    public void DeleteComponents(List<SqlComponent> components)
    {
        var col = Database.GetCollection<SqlComponent>("components");
        var idSet = new HashSet<string>(components.Select(c => c.Id), StringComparer.Ordinal);
        // Ids are compared ordinally, and an empty list deletes nothing. Deleting leaves the
        // keying and the former names as they are.
        col.DeleteMany(component => idSet.Contains(component.Id));
    }

    /// <summary>
    /// Brings the component rows into line with the file naming rules in force, skipping the pass when the rows are on record as keyed under them already.
    /// </summary>
    /// <remarks>
    /// `fileNameOf` replaces the rules' file names; no fingerprint is then known, so the keying is left unknown.
    /// </remarks>
    public IReadOnlyList<ComponentRekey> ReconcileNaming(Func<string, string>? fileNameOf = null)
    {
        // Reset first, so a skip by an earlier call is not reported for this one.
        NamingScanSkipped = false;
        var fingerprint = fileNameOf is null ? _naming.Fingerprint() : null;
        // The pass is skipped only when the rules in force have a fingerprint, nothing this
        // session wrote broke the keying, and the record taken at open names that same
        // fingerprint.
        if (fingerprint is not null && !_keyingUnknown && string.Equals(_keyedUnder, fingerprint, StringComparison.Ordinal))
        {
            NamingScanSkipped = true;
            Log.LogInformation("The component rows are keyed under the file naming rules in force, as the last session left them; they were not read again");
            return [];
        }

        fileNameOf ??= _naming.FileNameOf;
        // Set before the pass. On success the rows are keyed under this fingerprint, while a
        // custom fileNameOf leaves the keying unknown so Dispose drops the record.
        _keyedUnder = fingerprint;
        _keyingUnknown = fingerprint is null;
        var col = Database.GetCollection("components");
        var former = Database.GetCollection(FormerNames);
        var done = new List<ComponentRekey>();
        // Every move and every former-name record commits together or not at all.
        Database.BeginTrans();
        bool rowLeft;
        try
        {
            rowLeft = Reconcile(col, former, fileNameOf, done);
            Database.Commit();
        }
        catch
        {
            // After a failed pass the rows' keying cannot be named, so no record is written for
            // it.
            _keyingUnknown = true;
            Database.Rollback();
            throw;
        }

        // A row left under its old key does not follow the rules, so the next session must scan
        // again.
        if (rowLeft)
        {
            _keyingUnknown = true;
        }

        // Dropped rows were folded into a row already holding their key, so only rows moved to a
        // new id clear former names there.
        ForgetClaimed(done.Where(delta => !delta.Dropped).Select(delta => SqlComponent.BuildId(delta.Category, delta.FileName, delta.IsPersonal)));
        return done;
    }

    /// <summary>
    /// Moves every component row under the naming in force, and reports whether a row was left because another component already holds its new key.
    /// </summary>
    private static bool Reconcile(ILiteCollection<BsonDocument> col, ILiteCollection<BsonDocument> former, Func<string, string> fileNameOf, List<ComponentRekey> done)
    {
        var rowLeft = false;
        var rows = col.FindAll().ToList();          // Buffered first: rewriting beneath the scan would step the enumeration on itself.
        // Maps each stored id to the name of its row; ids are unique in the collection, so each
        // group holds one row. The moves below keep it current, so later rows see earlier moves.
        var holders = rows.GroupBy(row => Text(row, "_id"), StringComparer.Ordinal).ToDictionary(group => group.Key, group => Text(group.First(), nameof(SqlComponent.Name)), StringComparer.Ordinal);

        foreach (var row in rows)
        {
            var storedId = Text(row, "_id");
            var name = Text(row, nameof(SqlComponent.Name));
            // A row without an id or a name cannot be rebuilt, so it is left.
            if (storedId.Length == 0 || name.Length == 0)
            {
                continue;
            }

            var category = Text(row, nameof(SqlComponent.Category));
            // A missing or non-boolean IsPersonal counts as false.
            var isPersonal = row.TryGetValue(nameof(SqlComponent.IsPersonal), out var personalValue) && personalValue.IsBoolean && personalValue.AsBoolean;
            var fileName = fileNameOf(name);
            var targetId = SqlComponent.BuildId(category, fileName, isPersonal);
            if (string.Equals(storedId, targetId, StringComparison.Ordinal))
            {
                continue;
            }

            var fileNameBefore = Text(row, nameof(SqlComponent.FileName));
            // A holder whose name differs only in case is the same component; that case falls
            // through and drops this row instead.
            if (holders.TryGetValue(targetId, out var existingName) && !string.Equals(existingName, name, StringComparison.OrdinalIgnoreCase))
            {
                // Another component already holds the key; this row is left as it is.
                Log.LogWarning("'{Name}' and '{Holder}' in '{Category}' both name the file {FileName} under the file naming rules in force; the row keyed {StoredId} was left as it is", name, existingName, category, fileName, storedId);
                rowLeft = true;
                continue;
            }

            // With no holder the row is re-inserted under the new key, and the map records it so a
            // later row aiming at the same key is seen as a duplicate or a conflict.
            if (existingName is null)
            {
                row["_id"] = targetId;
                row[nameof(SqlComponent.FileName)] = fileName;
                col.Insert(row);
                holders[targetId] = name;
            }

            // The old id is freed in the map too, so a later row whose new key is this old id can
            // move into it.
            col.Delete(storedId);
            holders.Remove(storedId);
            // Keyed by the old id, so GetFormerName with the old file name returns the component's
            // name.
            former.Upsert(new BsonDocument
            {
                ["_id"] = storedId,
                [nameof(SqlComponent.Category)] = category,
                [nameof(SqlComponent.IsPersonal)] = isPersonal,
                [nameof(SqlComponent.Name)] = name,
                [nameof(SqlComponent.FileName)] = fileNameBefore,
            });
            // The last value is true when the row was dropped in favour of an existing holder of
            // the same name.
            done.Add(new ComponentRekey(category, isPersonal, name, fileNameBefore, fileName, existingName is not null));
        }

        return rowLeft;
    }

    /// <summary>
    /// Marks the keying as unknown when this session wrote a row not keyed under the naming on record, or when the naming in force no longer matches that record.
    /// </summary>
    private void NoteWritten(IReadOnlyCollection<SqlComponent> components)
    {
        // Once unknown, the keying stays unknown until ReconcileNaming runs again; an empty write
        // tells nothing.
        if (_keyingUnknown || components.Count == 0)
        {
            return;
        }

        var keyedUnder = _keyedUnder;
        // Any one of these breaks the record: no naming was established, the rules' fingerprint
        // has changed since, or a written row's id is not the one the rules give its name.
        if (keyedUnder is null
            || !string.Equals(_naming.Fingerprint(), keyedUnder, StringComparison.Ordinal)
            || components.Any(c => !string.Equals(c.Id, SqlComponent.BuildId(c.Category, _naming.FileNameOf(c.Name), c.IsPersonal), StringComparison.Ordinal)))
        {
            _keyingUnknown = true;
        }
    }

    /// <summary>
    /// Records the naming the component rows are keyed under beside the database file, together with a stamp of the database files; removes the record when the keying is unknown or the stamp cannot be trusted.
    /// </summary>
    public void RecordNamingCheck()
    {
        var path = _databasePath;
        var keyedUnder = _keyedUnder;
        // The service is not initialized, or it is already disposed.
        if (path is null)
        {
            return;
        }

        var recordPath = NamingRecordPath(path);
        try
        {
            if (_keyingUnknown || keyedUnder is null)
            {
                // Deleted rather than left standing, so a stale record cannot make the next
                // session skip the scan.
                File.Delete(recordPath);
                return;
            }

            var (content, now) = Stamp(path);
            // A last write too far ahead of the clock drops the record; a recent one is waited out and re-stamped, and a difference drops the record.
            var wait = now.Add(ClockTick) - DateTime.UtcNow;
            // For example, files last written 40 ms ago give a 60 ms wait. A write time 150 ms in
            // the future gives a 250 ms wait, which drops the record.
            if (wait > ClockTick || (wait > TimeSpan.Zero && WaitAndRestamp(path, wait) != content))
            {
                File.Delete(recordPath);
                return;
            }

            // The stamp comes first, then the fingerprint; reading splits at the first newline,
            // and the stamp never holds one.
            File.WriteAllText(recordPath, $"{content}\n{keyedUnder}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any record was already taken at open, so a failed write only costs the next session
            // a scan.
            Log.LogWarning(ex, "The file naming record could not be written to {RecordPath}; the next session reads the component rows again", recordPath);
        }
    }

    /// <summary>
    /// Takes the naming record of this database file and removes it, returning the naming it names only when its stamp still matches the database files and it was written more than the coarsest file time slot after their last write.
    /// </summary>
    private static string? TakeNamingRecord(string path)
    {
        var recordPath = NamingRecordPath(path);
        try
        {
            if (!File.Exists(recordPath))
            {
                return null;
            }

            // Read before the delete, since the record's write time is gone once the file is
            // removed.
            var recordWrite = File.GetLastWriteTimeUtc(recordPath);
            var content = File.ReadAllText(recordPath);
            File.Delete(recordPath);   // Taken per open, so a record left standing cannot outlive a naming move.
            var separator = content.IndexOf('\n');
            var (stamp, logWrite) = Stamp(path);
            // A record needs a stamp line, and it must have been written more than two seconds
            // after the files' last write, so a later write hidden inside a coarse time slot
            // cannot match the stamp. Files last written at 10.0 s and a record written at 11.5 s
            // give 1.5 s, so the record is refused.
            return separator > 0
                && string.Equals(content[..separator], stamp, StringComparison.Ordinal)
                && recordWrite - logWrite > CoarsestFileTimeSlot
                ? content[(separator + 1)..]
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.LogWarning(ex, "The file naming record {RecordPath} could not be read; the component rows are read again", recordPath);
            return null;
        }
    }

    /// <summary>
    /// For example, "work.db" gives "work.db.naming".
    /// </summary>
    private static string NamingRecordPath(string path)
        => path + ".naming";

    /// <summary>
    /// Waits the given time, then takes the stamp over.
    /// </summary>
    private static string WaitAndRestamp(string path, TimeSpan wait)
    {
        Thread.Sleep(wait);
        return Stamp(path).Content;
    }

    /// <summary>
    /// The facts a record can be checked against: the lengths and write times of the data file and its log, and the later of the two write times.
    /// </summary>
    private static (string Content, DateTime LogWrite) Stamp(string path)
    {
        // The log file sits beside the data file: "work.db" gives "work-log.db". A missing file
        // stamps -1 for its length and time, so its later appearance changes the stamp.
        var logPath = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, Path.GetFileNameWithoutExtension(path) + "-log" + Path.GetExtension(path));
        var dataFile = new FileInfo(path);
        var logFile = new FileInfo(logPath);
        var separator = ' ';
        // The second value is the later of the two write times, or DateTime.MinValue when neither
        // file exists.
        return (string.Join(separator,
                (dataFile.Exists ? dataFile.Length : -1L).ToString(CultureInfo.InvariantCulture),
                (dataFile.Exists ? dataFile.LastWriteTimeUtc.Ticks : -1L).ToString(CultureInfo.InvariantCulture),
                (logFile.Exists ? logFile.Length : -1L).ToString(CultureInfo.InvariantCulture),
                (logFile.Exists ? logFile.LastWriteTimeUtc.Ticks : -1L).ToString(CultureInfo.InvariantCulture)),
            logFile.Exists && logFile.LastWriteTimeUtc > (dataFile.Exists ? dataFile.LastWriteTimeUtc : DateTime.MinValue) ? logFile.LastWriteTimeUtc : dataFile.Exists ? dataFile.LastWriteTimeUtc : DateTime.MinValue);
    }

    /// <summary>How long after the files' last write a record may be stamped without waiting.</summary>
    private static readonly TimeSpan ClockTick = TimeSpan.FromMilliseconds(100);

    /// <summary>The coarsest file time resolution across the volumes a filesystem time can answer from.</summary>
    private static readonly TimeSpan CoarsestFileTimeSlot = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Retrieves the former name of a component by category and file name.
    /// </summary>
    /// <param name="category">Component category (exact match).</param>
    /// <param name="fileName">Current component file name.</param>
    /// <returns>The former name, or null if no record exists.</returns>
    public string? GetFormerName(string category, string fileName, bool isPersonal)
    {
        var col = Database.GetCollection(FormerNames);
        var doc = col.FindById(SqlComponent.BuildId(category, fileName, isPersonal));
        var name = doc is null ? null : Text(doc, nameof(SqlComponent.Name));
        // A record with an empty or non-string name counts as none.
        return name is { Length: > 0 } ? name : null;
    }

    /// <summary>
    /// Forgets the former name of a component, by category and current file name.
    /// </summary>
    public void ForgetFormerName(string category, string fileName, bool isPersonal)
    {
        var col = Database.GetCollection(FormerNames);
        col.Delete(SqlComponent.BuildId(category, fileName, isPersonal));
    }

    // Clears the former names recorded under the given ids.
    private void ForgetClaimed(IEnumerable<string> ids)
    {
        var formerNames = Database.GetCollection(FormerNames);
        // Skips a delete per id when no former names are stored at all.
        if (formerNames.Count() == 0)
        {
            return;
        }

        foreach (var id in ids)
        {
            formerNames.Delete(id);
        }
    }

    // The column's string value, or empty when it is missing or not a string.
    private static string Text(BsonDocument row, string key)
        => row.TryGetValue(key, out var value) && value.IsString ? value.AsString : string.Empty;

    public void UpdateDatabaseStatuses(IReadOnlyList<(string Id, string DatabaseStatus)> statuses)
    {
        // An empty list writes nothing and leaves the keying untouched.
        if (statuses.Count == 0)
        {
            return;
        }

        var col = Database.GetCollection<SqlComponent>("components");
        var updated = new List<SqlComponent>();
        foreach (var (id, databaseStatus) in statuses)
        {
            // An id with no row is passed over without error.
            var component = col.FindById(id);
            if (component is not null)
            {
                component.DatabaseStatus = databaseStatus;
                col.Update(component);
                updated.Add(component);
            }
        }

        // Only rows actually found count toward the keying check.
        NoteWritten(updated);
    }

    public void UpdateVersionStatuses(IReadOnlyList<(string Id, string VersionStatus)> statuses)
    {
        if (statuses.Count == 0)
        {
            return;
        }

        var col = Database.GetCollection("components");
        // BeginTrans returns false when this thread already has a transaction open; the commit or
        // rollback then belongs to whoever opened it.
        var openedHere = Database.BeginTrans();
        try
        {
            foreach (var (id, versionStatus) in statuses)
            {
                // Sets VersionStatus alone and matches by id, so an unknown id changes nothing.
                // Ids do not move, so the keying is not checked.
                col.UpdateMany(BsonExpression.Create("{ VersionStatus: @0 }", new BsonValue(versionStatus)), BsonExpression.Create("_id = @0", new BsonValue(id)));
            }

            if (openedHere)
            {
                Database.Commit();
            }
        }
        catch
        {
            if (openedHere)
            {
                Database.Rollback();
            }

            throw;
        }
    }

    public int GetVersion()
    {
        var col = Database.GetCollection<DataVersion>("version");
        var data = col.Query().FirstOrDefault();
        // No version record means the first version.
        return data is null ? 1 : data.Value;
    }

    public void SaveDraftMetadata(DraftMetadata metadata)
    {
        var col = Database.GetCollection<DraftMetadata>("draft_metadata");
        col.Upsert(metadata);
    }

    public DraftMetadata? GetDraftMetadata(string componentId)
    {
        var col = Database.GetCollection<DraftMetadata>("draft_metadata");
        return col.FindById(componentId);
    }

    public void DeleteDraftMetadata(string componentId)
    {
        var col = Database.GetCollection<DraftMetadata>("draft_metadata");
        col.Delete(componentId);
    }

    /// <summary>
    /// Gets the last successful database connection summary from the LiteDB settings.
    /// </summary>
    /// <returns>The connection summary string, or null if not found</returns>
    public string? GetLastConnectionSummary()
    {
        var col = Database.GetCollection("settings");
        var settingsDoc = col.FindById(new BsonValue("LastConnectionSummary"));
        return settingsDoc is not null ? settingsDoc["Value"].AsString : null;
    }

    /// <summary>
    /// Sets the last successful database connection summary in the LiteDB settings.
    /// </summary>
    /// <param name="connectionSummary">The connection summary to store</param>
    public void SetLastConnectionSummary(string connectionSummary)
    {
        var col = Database.GetCollection("settings");
        var settingsDoc = new BsonDocument
        {
            ["_id"] = new BsonValue("LastConnectionSummary"),
            ["Value"] = new BsonValue(connectionSummary)
        };
        col.Upsert(new BsonValue("LastConnectionSummary"), settingsDoc);
    }

    /// <summary>
    /// Gets the branch database association for a repository branch.
    /// </summary>
    /// <param name="branchKey">Unique key combining repository path and branch name (e.g., "path::branch")</param>
    /// <returns>Branch association if found, otherwise null</returns>
    public BranchAssociation? GetBranchAssociation(string branchKey)
    {
        var col = Database.GetCollection<BranchAssociation>("branch_associations");
        return col.FindById(branchKey);
    }

    /// <summary>
    /// Gets all branch database associations across the whole workspace database file.
    /// </summary>
    /// <returns>List of branch associations</returns>
    public IReadOnlyList<BranchAssociation> GetAllBranchAssociations()
    {
        var col = Database.GetCollection<BranchAssociation>("branch_associations");
        return col.FindAll().ToList();
    }

    /// <summary>
    /// Saves or updates a branch database association.
    /// </summary>
    /// <param name="association">Branch association to save</param>
    public void UpsertBranchAssociation(BranchAssociation association)
    {
        var col = Database.GetCollection<BranchAssociation>("branch_associations");
        col.Upsert(association);
    }

    /// <summary>
    /// Deletes a branch database association.
    /// </summary>
    /// <param name="branchKey">Unique key combining repository path and branch name</param>
    public void DeleteBranchAssociation(string branchKey)
    {
        var col = Database.GetCollection<BranchAssociation>("branch_associations");
        col.Delete(branchKey);
    }

    /// <summary>
    /// Gets the folder pattern settings for a workspace.
    /// </summary>
    /// <param name="workspaceKey">Unique key for the workspace (e.g., project name)</param>
    /// <returns>Folder pattern settings, or null if not found</returns>
    public FolderPatternSettings? GetFolderPatternSettings(string workspaceKey)
    {
        var col = Database.GetCollection<FolderPatternSettings>("folder_pattern_settings");
        return col.FindById(workspaceKey);
    }

    /// <summary>
    /// Saves the folder pattern settings for a workspace.
    /// </summary>
    /// <param name="settings">Folder pattern settings to save</param>
    public void UpsertFolderPatternSettings(FolderPatternSettings settings)
    {
        var col = Database.GetCollection<FolderPatternSettings>("folder_pattern_settings");
        col.Upsert(settings);
    }

    /// <summary>
    /// SQL (classic) or visual design preference per workspace; "classic" when none is stored.
    /// </summary>
    public string GetPreferredWorkflow(string workspaceKey)
    {
        var col = Database.GetCollection("settings");
        var doc = col.FindById(new BsonValue("PreferredWorkflow_" + workspaceKey));
        return doc?["Value"].AsString ?? "classic";
    }

    /// <summary>
    /// SQL (classic) or visual design preference per workspace.
    /// </summary>
    public void SetPreferredWorkflow(string workspaceKey, string preference)
    {
        var col = Database.GetCollection("settings");
        var id = "PreferredWorkflow_" + workspaceKey;
        var doc = new BsonDocument
        {
            ["_id"] = new BsonValue(id),
            ["Value"] = new BsonValue(preference)
        };
        col.Upsert(new BsonValue(id), doc);
    }

    /// <summary>
    /// Upsert a persisted MCP session snapshot.
    /// </summary>
    public void UpsertMcpSession(PersistedMcpSession session)
    {
        var col = Database.GetCollection<PersistedMcpSession>("mcp_sessions");
        col.Upsert(session);
    }

    /// <summary>
    /// Get a persisted MCP session by ID.
    /// </summary>
    public PersistedMcpSession? GetMcpSession(string sessionId)
    {
        var col = Database.GetCollection<PersistedMcpSession>("mcp_sessions");
        return col.FindById(sessionId);
    }

    /// <summary>
    /// Delete a persisted MCP session by ID.
    /// </summary>
    public void DeleteMcpSession(string sessionId)
    {
        var col = Database.GetCollection<PersistedMcpSession>("mcp_sessions");
        col.Delete(sessionId);
    }

    /// <summary>
    /// Purge stale MCP session snapshot records.
    /// </summary>
    public int PurgeMcpSessionsOlderThan(DateTime cutoffUtc)
    {
        var col = Database.GetCollection<PersistedMcpSession>("mcp_sessions");
        // Only rows strictly older than the cutoff are deleted; the count deleted is returned.
        return col.DeleteMany(s => s.LastSeenUtc < cutoffUtc);
    }

    /// <summary>
    /// Releases the LiteDB database handle so the file on disk can be opened again, then records the naming check.
    /// </summary>
    public void Dispose()
    {
        _liteDatabase?.Dispose();
        // Only once the detach above has flushed, so the length the record reads carries this session's naming writes.
        RecordNamingCheck();
        // Cleared so that a second Dispose writes no record.
        _databasePath = null;
    }
}

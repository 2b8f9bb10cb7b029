/*
 * Runs LiteDbService against a real LiteDB file in a fresh temporary folder. The folder is created
 * for each test and deleted with the database in Dispose. The tests cover components stored per
 * category with a shared and a personal variant, status updates by id, and draft metadata per
 * component. They also cover commit tasks, branch associations, and moving rows whose stored file
 * name no longer matches the component name.
 */
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model;
using EldeTia.Repository.Model.LiteDB;

namespace EldeTia.Repository.Tests;

public sealed class LiteDbServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("eldetia-repo-").FullName;
    private readonly LiteDbService _service = new();

    /// <summary>
    /// xUnit builds a new instance per test, so every test starts with its own empty database file.
    /// </summary>
    public LiteDbServiceTests() => _service.Initialize(Path.Combine(_dir, "workspace.db"));

    public void Dispose()
    {
        // The service is disposed before the folder is deleted, so the database file is released
        // first.
        _service.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Components_are_stored_and_read_back_per_category_and_variant()
    {
        var shared = new SqlComponent("Tables", "Customer") { VersionStatus = "Clean", DefinitionId = "def-1", Variables = { ["schema"] = "dbo" } };
        var personal = new SqlComponent("Tables", "Customer", true) { VersionStatus = "Modified" };
        _service.InsertComponents([shared, personal, new SqlComponent("Views", "Orders")]);

        // The file name argument is the component name plus ".sql"; without a third argument the
        // shared variant is returned, with true the personal one.
        var read = _service.GetComponent("Tables", "Customer.sql");
        Assert.Equal(("Customer", "Clean", "def-1", "dbo"), (read.Name, read.VersionStatus, read.DefinitionId, read.Variables["schema"]));
        Assert.Equal(Path.Combine("Tables", "Customer.sql"), read.RelativeFileName);
        Assert.Equal((personal.Id, "Modified"), (_service.GetComponent("Tables", "Customer.sql", true).Id, _service.GetComponent("Tables", "Customer.sql", true).VersionStatus));
        Assert.NotEqual(shared.Id, personal.Id);

        // Database status and version status are changed by separate calls keyed by component id,
        // each touching only the row it names.
        _service.UpdateDatabaseStatuses([(shared.Id, "Clean")]);
        _service.UpdateVersionStatuses([(personal.Id, "Clean")]);
        Assert.Equal("Clean", _service.GetComponent("Tables", "Customer.sql").DatabaseStatus);
        Assert.Equal("Clean", _service.GetComponent("Tables", "Customer.sql", true).VersionStatus);

        var tables = new List<SqlComponent>();
        await foreach (var c in _service.GetComponents("Tables")) tables.Add(c);
        // Both variants of Customer come back for Tables, while Orders under Views does not.
        Assert.Equal(2, tables.Count);
        Assert.Single(_service.GetComponentsByFileNames(["Orders.sql"]));

        _service.DeleteComponents([shared]);
        Assert.Null(_service.GetComponent("Tables", "Customer.sql"));
        // Deleting the shared row leaves the personal one, which the lookup function for personal
        // rows still finds by file name.
        Assert.NotNull(_service.GetComponentLookup("Tables", true)("Customer.sql"));
    }

    [Fact]
    public void Draft_metadata_is_kept_per_component_until_deleted()
    {
        var component = new SqlComponent("Tables", "Customer");
        var extracted = new DateTime(2026, 1, 2, 3, 4, 5);
        _service.SaveDraftMetadata(new DraftMetadata(component.Id, extracted, "DEV", "ABC123", 42));
        // A second save for the same component id replaces the first, so the read below sees TEST,
        // DEF456 and 7 rather than DEV, ABC123 and 42.
        _service.SaveDraftMetadata(new DraftMetadata(componentId: component.Id, timestamp: extracted, connectionName: "TEST", fileHash: "DEF456", fileSize: 7));

        var read = _service.GetDraftMetadata(component.Id);
        Assert.Equal((extracted, "TEST", "DEF456", 7L), (read!.ExtractedDate, read.ExtractedFrom, read.OriginalContentHash, read.OriginalFileSize));

        _service.DeleteDraftMetadata(component.Id);
        Assert.Null(_service.GetDraftMetadata(component.Id));
    }

    [Fact]
    public void Commit_tasks_and_branch_associations_are_kept_by_key()
    {
        // Key and task are trimmed on save: " abc123 " is found as abc123 and the task reads back
        // as PROJ-7.
        _service.UpsertCommitTask(new CommitTask(" abc123 ", " PROJ-7 "));
        Assert.Equal("PROJ-7", _service.GetCommitTask("abc123"));
        _service.DeleteCommitTask("abc123");
        // A missing task reads back as an empty string, not null.
        Assert.Equal(string.Empty, _service.GetCommitTask("abc123"));

        _service.UpsertBranchAssociation(new BranchAssociation { BranchKey = "repo::main", WorkItemId = "PROJ-1", AssignedAt = DateTime.UtcNow });
        _service.UpsertBranchAssociation(new BranchAssociation { BranchKey = "repo::main", WorkItemId = string.Empty, AssignedAt = DateTime.UtcNow });
        // The cleared row stays as an explicit "no task" marker (LiteDB reads the empty id back as null).
        Assert.True(string.IsNullOrEmpty(Assert.Single(_service.GetAllBranchAssociations()).WorkItemId));
    }

    [Fact]
    public void Reconcile_naming_moves_a_row_keyed_under_an_old_file_name_and_remembers_it()
    {
        // The stored FileName differs from the Customer.sql the name would give, and
        // ReconcileNaming detects exactly that mismatch.
        _service.InsertComponents([new SqlComponent("Tables", "Customer") { FileName = "customer_old.sql" }]);

        var moved = Assert.Single(_service.ReconcileNaming());

        Assert.Equal(("customer_old.sql", "Customer.sql", false), (moved.OldFileName, moved.FileName, moved.Dropped));
        Assert.NotNull(_service.GetComponent("Tables", "Customer.sql"));
        // After the move, the old file name still maps back to the component name.
        Assert.Equal("Customer", _service.GetFormerName("Tables", "customer_old.sql", false));
    }
}

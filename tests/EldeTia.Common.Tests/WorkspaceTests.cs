/*
 * Checks that a workspace created in a temporary folder and then saved writes its JSON settings
 * under .ds with no legacy XML beside them. Loading from that JSON restores the name, the label
 * format and a single templates directory under the root, and the shared file-name formatter
 * applies its normalising rules.
 */
using EldeTia.Common.Utils;
using EldeTia.Common.Workspace;

namespace EldeTia.Common.Tests;

public sealed class WorkspaceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes recursively.
    /// </summary>
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("workspace");

    public void Dispose() => _dir.Delete(true);

    [Fact]
    public void CreatedWorkspace_ReloadsFromJson_AndFormatsFileNamesByItsRules()
    {
        var created = Workspace.Workspace.Create(_dir, "Demo");
        created.JsonModel.Workflow.LabelFormat = "REL-{TaskId}";
        created.SaveJson();

        var dsFolder = Path.Combine(_dir.FullName, ".ds");
        Assert.True(WorkspaceJsonService.Exists(dsFolder));
        Assert.False(WorkspaceJsonService.LegacyXmlExists(dsFolder));

        var loaded = Workspace.Workspace.LoadFromJson(WorkspaceJsonService.GetJsonPath(dsFolder));
        Assert.Equal("Demo", loaded.Name);
        Assert.Equal("REL-{TaskId}", loaded.JsonModel.Workflow.LabelFormat);
        Assert.Equal([Path.Combine(_dir.FullName, "templates")], loaded.GetTemplateDirectories().Select(d => d.FullName));

        // Upper case, single spaces, then " " -> "_" and ":" -> "".
        Assert.Equal("CUSTOMER_ORDERS_Q1", FileNameFormatter.Instance.Format("Customer   orders: q1"));
    }
}

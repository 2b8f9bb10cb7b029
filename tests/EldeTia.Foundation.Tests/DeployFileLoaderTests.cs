/*
 * Checks that deploy files round-trip through DeployFileLoader in both XML and JSON form. A
 * client-shaped deployment with two items is saved, its format is detected from the content, and
 * it is loaded back; each item's path, version, trigger flag, template, variables and check-in
 * time are compared in order. Further cases cover branch mode dropping versions, a pinned item
 * without a version being refused, and an unknown mode failing only when DeploymentMode is read.
 */
using EldeTia.Foundation.Deployment.Model;

namespace EldeTia.Foundation.Tests;

public class DeployFileLoaderTests
{
    // Built as the client's DeploymentViewModel.CreateDeployFileAsync builds it before saving.
    private static DeployFile ClientDeployment() => new()
    {
        VcsType = "git",
        WorkingBranch = "feature/orders",
        DeploymentItems =
        [
            new DeploymentItem { Path = "Reference/Country.json", Version = "0123456789abcdef0123456789abcdef01234567", CheckinDateTime = new DateTime(2024, 3, 5, 14, 7, 9), Category = "Reference", FileName = "Country.json", Weight = 10 },
            new DeploymentItem { Path = "post/refresh.sql", Version = "fedcba9876543210fedcba9876543210fedcba98", Triggered = true, Template = "Country.xml", Variables = "Env=Test" }
        ]
    };

    /// <summary>
    /// Compares items position by position, so the loaders must keep item order; Category, FileName
    /// and Weight are not compared.
    /// </summary>
    private static void AssertSameItems(DeployFile expected, DeployFile actual)
    {
        Assert.Equal(expected.DeploymentItems.Count, actual.DeploymentItems.Count);
        for (int i = 0; i < expected.DeploymentItems.Count; i++)
        {
            var e = expected.DeploymentItems[i];
            var a = actual.DeploymentItems[i];
            Assert.Equal((e.Path, e.Version, e.Triggered, e.Template, e.Variables, e.CheckinDateTime), (a.Path, a.Version, a.Triggered, a.Template, a.Variables, a.CheckinDateTime));
        }
    }

    [Fact]
    public void XmlFileSavedByTheClientLoadsBackWithItsItems()
    {
        var deployment = ClientDeployment();
        // Uses a unique name in the shared temp folder; the finally block removes the file even
        // when an assertion fails.
        string path = Path.Combine(Path.GetTempPath(), $"deployment-{Guid.NewGuid():N}.xml");
        try
        {
            DeployFileLoader.SerializeToXml(deployment, path);
            string content = File.ReadAllText(path);

            Assert.Contains("<Deployment", content);
            Assert.Equal(DeployFileFormat.Xml, DeployFileLoader.FormatOfContent(content));
            var loaded = DeployFileLoader.DeserializeFromXml(path)!;
            // With no mode set, the file reads back as single-version.
            Assert.Equal(("git", "feature/orders", DeploymentMode.SingleVersion), (loaded.VcsType, loaded.WorkingBranch, loaded.DeploymentMode));
            AssertSameItems(deployment, loaded);
            // Deserialize on the raw text detects XML by itself and must yield the same items as
            // the path-based XML loader.
            AssertSameItems(deployment, DeployFileLoader.Deserialize(content));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void JsonFileLoadsBackWithItsItems()
    {
        var deployment = ClientDeployment();
        string json = DeployFileJson.Serialize(deployment);

        Assert.Equal(DeployFileFormat.Json, DeployFileLoader.FormatOfContent(json));
        Assert.Equal("Publish-Deploy.json", DeployFileLoader.AttachmentName(DeployFileFormat.Json));
        var loaded = DeployFileLoader.Deserialize(json);
        Assert.Equal(DeploymentMode.SingleVersion, loaded.DeploymentMode);
        AssertSameItems(deployment, loaded);
    }

    [Fact]
    public void BranchModeJsonFileDropsVersionsAndReadsAsBranch()
    {
        var deployment = ClientDeployment();
        // In branch mode every loaded item's Version is null, even though the client items carried
        // commit hashes.
        deployment.Mode = "Branch";

        var loaded = DeployFileLoader.Deserialize(DeployFileJson.Serialize(deployment));

        Assert.Equal(DeploymentMode.Branch, loaded.DeploymentMode);
        Assert.All(loaded.DeploymentItems, item => Assert.Null(item.Version));
    }

    [Fact]
    public void PinnedJsonItemWithoutVersionIsRefused()
    {
        // The error message must name the offending item's path in quotes.
        const string json = """{ "version": 1, "mode": "Pinned", "items": [ { "path": "a.sql" } ] }""";

        var ex = Assert.Throws<InvalidOperationException>(() => DeployFileLoader.Deserialize(json));
        Assert.Contains("'a.sql'", ex.Message);
    }

    [Fact]
    public void UnknownModeIsReportedWhenTheModeIsRead()
    {
        // The XML loader accepts the unknown Nightly mode along with its item; the error comes
        // only from the DeploymentMode getter.
        var loaded = DeployFileLoader.DeserializeFromXmlString("""<Deployment Mode="Nightly"><Item Path="a.sql" Version="1" /></Deployment>""");

        Assert.Single(loaded.DeploymentItems);
        Assert.Throws<InvalidOperationException>(() => loaded.DeploymentMode);
    }
}

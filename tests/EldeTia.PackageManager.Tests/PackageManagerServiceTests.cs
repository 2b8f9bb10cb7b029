/*
 * Builds a real NuGet package from a temporary release folder into a local folder feed. The tests
 * then search that feed, install into a workspace, reuse an earlier install and report a missing
 * id. Each test instance gets its own temporary root, built in the constructor and deleted with
 * everything under it on Dispose.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NuGet.Configuration;
using NuGet.Versioning;

namespace EldeTia.PackageManager.Tests;

public sealed class PackageManagerServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("eldetia-pm-").FullName;
    private string Feed => Path.Combine(_root, "feed");
    private string Workspace => Path.Combine(_root, "workspace");

    public PackageManagerServiceTests()
    {
        var content = Directory.CreateDirectory(Path.Combine(_root, "release", "Tables"));
        File.WriteAllText(Path.Combine(content.FullName, "Customer.sql"), "CREATE TABLE Customer (Id int);");
        Directory.CreateDirectory(Feed);
        Directory.CreateDirectory(Workspace);
        // Version 1.2 is listed as 1.2.0, and that full form is in the package file name the reuse
        // test deletes.
        new PackageBuilder().CreateNuGetPackage(Path.Combine(_root, "release"), "Acme.Release", "1.2", Feed, NullLogger.Instance);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private async Task<List<PackageEntry>> SearchAsync(List<string>? tags)
    {
        var found = new List<PackageEntry>();
        // Searches for Acme through one feed definition that carries the tag filter.
        await foreach (var entry in new PackageManagerService([new PackageSourceDefinition(Feed, tags)]).ListPackages("Acme", false))
        {
            found.Add(entry);
        }
        return found;
    }

    [Fact]
    public async Task BuiltPackageIsFoundBySearchAndInstalledIntoTheWorkspace()
    {
        var entry = Assert.Single(await SearchAsync(null));
        Assert.Equal("Acme.Release", entry.Identity.Id);
        Assert.Equal("1.2.0", entry.Version);

        var service = new PackageManagerService(entry.PackageSource, Workspace);
        var installed = await service.TryInstallPackagesAsync(entry);

        Assert.NotNull(installed);
        Assert.Equal("content", installed.Name);
        Assert.True(File.Exists(Path.Combine(installed.FullName, "Tables", "Customer.sql")));
        // The package's content folder is extracted under the workspace's packages folder, and its
        // files are listed from there.
        Assert.StartsWith(Path.Combine(Workspace, "packages"), installed.FullName);
        Assert.True(service.GetFilesFromPackages(entry, out var files));
        Assert.Contains(files, f => f.EndsWith("Customer.sql") && File.Exists(f));
    }

    [Fact]
    public async Task TagFilterDropsResultsWithoutTheTag()
    {
        // CreateNuGetPackage is given no tags, so filtering on one drops the package.
        Assert.Empty(await SearchAsync(["hotfix"]));
    }

    [Fact]
    public async Task InstalledPackageIsReusedWhenTheFeedNoLongerHasIt()
    {
        var source = new PackageSource(Feed);
        var entry = new PackageEntry("Acme.Release", "", "", [NuGetVersion.Parse("1.2.0")], source, false);
        var first = await new PackageManagerService(source, Workspace).TryInstallPackagesAsync(entry);
        // With the package file gone from the feed, the second install can only come from the
        // workspace copy.
        File.Delete(Path.Combine(Feed, "Acme.Release.1.2.0.nupkg"));

        var second = await new PackageManagerService(source, Workspace).TryInstallPackagesAsync(entry);

        Assert.NotNull(second);
        Assert.Equal(first?.FullName, second.FullName);
    }

    [Fact]
    public async Task MissingPackageIdIsReportedAsNoDirectoryAndNoFiles()
    {
        var source = new PackageSource(Feed);
        var entry = new PackageEntry("Acme.Missing", "", "", [NuGetVersion.Parse("1.0.0")], source, false);
        var service = new PackageManagerService(source, Workspace);

        Assert.Null(await service.TryInstallPackagesAsync(entry));
        Assert.False(service.GetFilesFromPackages(entry, out var files));
        Assert.Empty(files);
        // A failed install leaves nothing in the packages folder.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Workspace, "packages")));
    }
}

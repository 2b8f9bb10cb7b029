/*
 * Writes scripts and manifests into a temporary folder that Dispose deletes, then reads them
 * through the two manifest services. The directory service must list manifests in name order and
 * keep each script's path as written as its Context. It must also accept backslash separators and
 * blank lines. The file service must stop with FileNotFoundException at a missing script, keeping
 * the items read before it.
 */
using EldeTia.Common.Services;

namespace EldeTia.Common.Tests;

public sealed class ManifestServiceTests : IDisposable
{
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("manifests");

    public void Dispose() => _dir.Delete(true);

    private void Write(string relativePath, string content)
    {
        var path = Path.Combine(_dir.FullName, relativePath);
        // Creates the parent folders first, so nested paths such as tables/create.sql can be
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    [Fact]
    public void DirectoryManifestService_ReadsEveryManifestInNameOrder()
    {
        Write("tables/create.sql", "create table t (id int);");
        Write("data/fill.sql", "insert into t values (1);");
        // A manifest written on Windows: backslash separators and a blank line.
        Write("b.mf", "data\\fill.sql\r\n\r\n");
        Write("a.mf", "tables/create.sql\ndata/fill.sql\n");

        var service = new DirectoryManifestService(_dir, "*");
        service.InitializeScriptItems();

        var manifests = service.GetManifestFiles();
        Assert.Equal(["a.mf", "b.mf"], manifests.Select(f => f.Name));
        // Context keeps the path as the manifest wrote it, while FilePath, checked next, is
        // resolved against the folder with platform separators.
        Assert.Equal(["tables/create.sql", "data/fill.sql"], service.GetScriptItems(manifests[0]).Select(s => s.Context));
        Assert.Equal(Path.Combine(_dir.FullName, "data", "fill.sql"), service.GetScriptItems(manifests[1]).Single().FilePath);
    }

    [Fact]
    public void FileManifestService_StopsAtMissingScript()
    {
        Write("tables/create.sql", "create table t (id int);");
        Write("release.mf", "tables/create.sql\ntables/missing.sql\n");

        var service = new FileManifestService(new FileInfo(Path.Combine(_dir.FullName, "release.mf")));

        var error = Assert.Throws<FileNotFoundException>(service.InitializeScriptItems);
        Assert.Contains("missing.sql", error.Message);
        // The script listed before the missing one remains as the only item.
        Assert.Single(service.GetScriptItems());
    }
}

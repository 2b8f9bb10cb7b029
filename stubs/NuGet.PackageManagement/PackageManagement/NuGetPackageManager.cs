// Stands in for NuGet.PackageManagement.NuGetPackageManager (NuGet.PackageManagement package): installs a package and
// its dependencies into a packages folder. Packages are found with FindPackageByIdResource, downloaded and extracted
// with NuGet.Packaging's PackageExtractor.
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.ProjectManagement;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Resolver;
using NuGet.Versioning;

namespace NuGet.PackageManagement;

public class NuGetPackageManager
{
    /// <summary>
    /// The sources and settings are not read: every install names its own sources.
    /// </summary>
    public NuGetPackageManager(ISourceRepositoryProvider sourceRepositoryProvider, ISettings settings, string packagesFolderPath)
    {
        PackagesFolderNuGetProject = new FolderNuGetProject(packagesFolderPath);
    }

    public FolderNuGetProject PackagesFolderNuGetProject { get; }

    public bool PackageExistsInPackagesFolder(PackageIdentity packageIdentity)
    {
        return PackagesFolderNuGetProject.PackageExists(packageIdentity);
    }

    /// <summary>
    /// Installs the package from the first source that has it, then each dependency at the version the resolution
    /// context picks. A package already in the folder is left as it is. Throws when a package or a dependency
    /// version is found in none of the sources.
    /// </summary>
    public async Task InstallPackageAsync(FolderNuGetProject nuGetProject, PackageIdentity packageIdentity, ResolutionContext resolutionContext,
        INuGetProjectContext nuGetProjectContext, SourceRepository primarySourceRepository, IEnumerable<SourceRepository> secondarySources, CancellationToken token)
    {
        nuGetProjectContext.ActionType = NuGetActionType.Install;
        var logger = new ProjectContextLogger(nuGetProjectContext);
        var sources = new[] { primarySourceRepository }.Concat(secondarySources).ToList();
        var sourceNames = string.Join(", ", sources.Select(s => s.PackageSource.Source));
        using var cache = new SourceCacheContext();

        var pending = new Queue<PackageIdentity>([packageIdentity]);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (pending.TryDequeue(out var identity))
        {
            if (!visited.Add(identity.Id))
            {
                continue;
            }

            if (nuGetProject.PackageExists(identity))
            {
                nuGetProjectContext.Log(MessageLevel.Info, "Package '{0}' already exists in folder '{1}'", identity, nuGetProject.Root);
                continue;
            }

            // Here the requested package may come from any source, secondary ones included;
            // NuGet's own manager looks for the requested package only in the primary source and
            // uses the secondary sources for its dependencies.
            SourceRepository? source = null;
            FindPackageByIdResource? resource = null;
            foreach (var candidate in sources)
            {
                var found = await candidate.GetResourceAsync<FindPackageByIdResource>(token);
                if (found != null && await found.DoesPackageExistAsync(identity.Id, identity.Version, cache, logger, token))
                {
                    (source, resource) = (candidate, found);
                    break;
                }
            }

            if (source is null || resource is null)
            {
                throw new InvalidOperationException($"Unable to find package '{identity.Id}' version '{identity.Version}' in source(s): {sourceNames}");
            }

            using var stream = new MemoryStream();
            if (!await resource.CopyNupkgToStreamAsync(identity.Id, identity.Version, stream, cache, logger, token))
            {
                throw new InvalidOperationException($"Unable to download package '{identity}' from '{source.PackageSource.Source}'");
            }

            List<PackageDependency> dependencies;
            stream.Position = 0;
            using (var reader = new PackageArchiveReader(stream, leaveStreamOpen: true))
            {
                var groups = reader.GetPackageDependencies().ToList();
                var group = NuGetFrameworkUtility.GetNearest(groups, NuGetFramework.AnyFramework, g => g.TargetFramework) ?? groups.FirstOrDefault();
                dependencies = group?.Packages.ToList() ?? [];
            }

            nuGetProjectContext.Log(MessageLevel.Info, "Adding package '{0}' to folder '{1}'", identity, nuGetProject.Root);
            stream.Position = 0;
            await PackageExtractor.ExtractPackageAsync(source.PackageSource.Source, stream, nuGetProject.PackagePathResolver,
                nuGetProjectContext.PackageExtractionContext, token);

            if (resolutionContext.DependencyBehavior == DependencyBehavior.Ignore)
            {
                continue;
            }

            // A dependency whose id was already seen is skipped, so each id keeps the version
            // picked for the first range met and later ranges for it are never checked; NuGet's
            // own manager instead resolves, through NuGet.Resolver, one set of versions meeting
            // every range before it installs anything.
            foreach (var dependency in dependencies.Where(d => !visited.Contains(d.Id)))
            {
                var version = await ResolveDependencyAsync(nuGetProject, dependency, resolutionContext, sources, cache, logger, token)
                    ?? throw new InvalidOperationException($"Unable to resolve dependency '{dependency.Id} {dependency.VersionRange}' of '{identity}' in source(s): {sourceNames}");
                pending.Enqueue(new PackageIdentity(dependency.Id, version));
            }
        }
    }

    private static async Task<NuGetVersion?> ResolveDependencyAsync(FolderNuGetProject nuGetProject, PackageDependency dependency, ResolutionContext context,
        List<SourceRepository> sources, SourceCacheContext cache, ILogger logger, CancellationToken token)
    {
        var versions = new SortedSet<NuGetVersion>();
        foreach (var source in sources)
        {
            var resource = await source.GetResourceAsync<FindPackageByIdResource>(token);
            if (resource != null)
            {
                versions.UnionWith(await resource.GetAllVersionsAsync(dependency.Id, cache, logger, token));
            }
        }

        var installed = LocalFolderUtility.GetPackagesV2(nuGetProject.Root, dependency.Id, logger).Select(p => p.Identity.Version).Max();
        var constraints = context.VersionConstraints;
        var candidates = versions.Where(v => dependency.VersionRange.Satisfies(v) && (context.IncludePrerelease || !v.IsPrerelease)
            && (installed is null
                || ((!constraints.HasFlag(VersionConstraints.ExactMajor) || v.Major == installed.Major)
                    && (!constraints.HasFlag(VersionConstraints.ExactMinor) || v.Minor == installed.Minor)))).ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        var lowest = candidates[0];
        return context.DependencyBehavior switch
        {
            DependencyBehavior.Lowest => lowest,
            DependencyBehavior.HighestPatch => candidates.Last(v => v.Major == lowest.Major && v.Minor == lowest.Minor),
            DependencyBehavior.HighestMinor => candidates.Last(v => v.Major == lowest.Major),
            _ => candidates[^1]
        };
    }

    /// <summary>
    /// Hands the NuGet.Protocol messages of an install to the project context.
    /// </summary>
    private sealed class ProjectContextLogger(INuGetProjectContext context) : LoggerBase
    {
        public override void Log(ILogMessage message) => context.Log(message);

        public override Task LogAsync(ILogMessage message)
        {
            context.Log(message);
            return Task.CompletedTask;
        }
    }
}

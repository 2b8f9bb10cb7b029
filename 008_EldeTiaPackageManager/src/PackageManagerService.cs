/*
 * Wraps the NuGet client libraries to search one or more package feeds, install a chosen package
 * into a local packages folder, and list the content files of an installed package. The
 * constructors build SourceRepository objects over one shared set of V3 resource providers. Only
 * the working-directory constructor creates the local NuGetPackageManager, so installing and
 * reading files need that form. Without it they hit an InvalidOperationException, which these
 * methods catch and log. Searching streams PackageEntry results source by source, and every
 * construction replaces the process-wide NuGet credential service.
 */
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;

using NuGet.Common;
using NuGet.Configuration;
using NuGet.Credentials;
using NuGet.PackageManagement;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.ProjectManagement;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Protocol.Plugins;
using NuGet.Resolver;
using NuGet.Versioning;


namespace EldeTia.PackageManager;

public class PackageManagerService
{
    private static readonly Microsoft.Extensions.Logging.ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Core V3 resource providers, shared by every SourceRepository this instance creates and by
    /// the local package manager's source provider.
    /// </summary>
    private readonly List<Lazy<INuGetResourceProvider>> _providers = [.. Repository.Provider.GetCoreV3()];
    /// <summary>
    /// Each feed paired with its optional tag filters; a null or empty filter list means results
    /// from that feed are not filtered.
    /// </summary>
    private readonly List<Tuple<SourceRepository, List<string>?>> _sourceRepositories;
    public string? PackageFolder { get; private set; }
    private NugetSettings Settings { get; set; }
    public NuGetPackageManager? LocalNuGetPackageManager { get; private set; }

    /// <summary>
    /// The local package store. Only present when the service was created with a working directory.
    /// </summary>
    private NuGetPackageManager RequirePackageManager =>
        LocalNuGetPackageManager ?? throw new InvalidOperationException("This package manager service was created without a working directory, so it cannot install or read packages.");

    /// <summary>
    /// Search-only form: PackageFolder and LocalNuGetPackageManager stay null, so install and file
    /// lookups fail through RequirePackageManager.
    /// </summary>
    public PackageManagerService(List<PackageSourceDefinition> sources)
    {
        Settings = new NugetSettings();

        _sourceRepositories = [];

        foreach (var source in sources)
        {
            var packageSource = new PackageSource(source.Source);
            _sourceRepositories.Add(new Tuple<SourceRepository, List<string>?>(new SourceRepository(packageSource, _providers), source.TagFilters));
        }

        InitializeCredentialService();
    }

    /// <summary>
    /// Install-capable form with a single feed and no tag filters; the package manager must exist
    /// before any install or file lookup.
    /// </summary>
    public PackageManagerService(PackageSource packageSource, string workingDirectory)
    {
        Settings = new NugetSettings();

        _sourceRepositories = [new Tuple<SourceRepository, List<string>?>(new SourceRepository(packageSource, _providers), null)];

        InitializePackageManager(workingDirectory);
        InitializeCredentialService();
    }

    private void InitializePackageManager(string workingDirectory)
    {
        // Packages are stored under "packages" inside the working directory, which is created if
        // it is missing.
        var packageFolder = new DirectoryInfo(Path.Combine(workingDirectory, "packages"));
        if (packageFolder.Exists == false)
        {
            packageFolder.Create();
        }

        var packageSourceProvider = new PackageSourceProvider(Settings.UserSettings);
        var sourceRepositoryProvider = new SourceRepositoryProvider(packageSourceProvider, _providers);

        // The manager's own source provider comes from user settings, not from the feed given to
        // the constructor; that feed is passed per install instead.
        LocalNuGetPackageManager = new NuGetPackageManager(sourceRepositoryProvider, Settings.UserSettings, packageFolder.FullName);
        PackageFolder = packageFolder.FullName;
    }

    private void InitializeCredentialService()
    {
        PreviewFeatureSettings.DefaultCredentialsAfterCredentialProviders = true;

        // HttpHandlerResourceV3.CredentialService is static, so the last constructed instance
        // decides the credential providers for all NuGet HTTP traffic in the process. The
        // providers are only built when the lazy value is first used.
        HttpHandlerResourceV3.CredentialService = new Lazy<ICredentialService>(() =>
            new CredentialService(
                new AsyncLazy<IEnumerable<ICredentialProvider>>(
                    () => GetCredentialProvidersAsync(Settings.UserSettings)),
                nonInteractive: false,
                handlesDefaultCredentials: PreviewFeatureSettings.DefaultCredentialsAfterCredentialProviders));
    }

    /// <summary>
    /// Yields entries lazily, feed by feed in configured order, so a consumer that stops early
    /// never queries the later feeds.
    /// </summary>
    public async IAsyncEnumerable<PackageEntry> ListPackages(string searchTerm, bool includePrerelease)
    {
        Log.LogInformation($"PackageManagerService Listing packages for '{searchTerm}'");

        foreach (var sourceRepository in _sourceRepositories)
        {
            PackageEntry? package = null;
            // Feeds that expose a search resource take this branch; any other feed falls back to
            // the list resource below.
            var query = await sourceRepository.Item1.GetResourceAsync<PackageSearchResource>();
            if (query is not null)
            {
                Task<IEnumerable<IPackageSearchMetadata>>? list = null;
                try
                {
                    var filter = new SearchFilter(includePrerelease)
                    {
                        OrderBy = SearchOrderBy.Id,
                        IncludeDelisted = false
                    };
                    // Only the first page is requested, skipping 0 and taking 30 results ordered
                    // by id, so a term with more matches returns at most 30 entries per feed.
                    list = query.SearchAsync(searchTerm, filter, 0, 30,
                        NullLogger.Instance, CancellationToken.None);
                }
                catch (Exception e)
                {
                    Log.LogError(e, e.Message);
                }

                if (list != null)
                {
                    foreach (var result in await list)
                    {
                        // Tag filtering keeps a result when any configured filter passes the
                        // ContainsIgnoreCase check against its tags; for example, filters
                        // ["tools"] drop a result whose tags lack "tools".
                        if (sourceRepository.Item2 != null && sourceRepository.Item2.Count > 0)
                        {
                            if (sourceRepository.Item2.Any(x => result.Tags.ContainsIgnoreCase(x)) == false)
                            {
                                continue;
                            }
                        }

                        string? identity = result.Identity.Id;
                        string? title = result.Title;
                        string? description = result.Description;

                        var versions = await result.GetVersionsAsync();

                        package = new PackageEntry(identity, title, description, [.. versions.Select(vi => vi.Version).OrderByDescending(v => v)], sourceRepository.Item1.PackageSource, includePrerelease);

                        yield return package;
                    }
                }
            }
            else
            {
                // The list resource returns one item per id and version, so this dictionary groups
                // versions by id to yield each id only once.
                var dictionary = new Dictionary<string, List<NuGetVersion>>();
                package = null;

                var remoteResource = await sourceRepository.Item1.GetResourceAsync<ListResource>();
                IEnumerableAsync<IPackageSearchMetadata> packages = await remoteResource.ListAsync(searchTerm, includePrerelease, true, false, NullLogger.Instance, CancellationToken.None);
                IEnumeratorAsync<IPackageSearchMetadata> enumerator = packages.GetEnumeratorAsync();

                // Enumeration also ends at the first null item, not just when the enumerator is
                // exhausted.
                while (await enumerator.MoveNextAsync() && enumerator.Current != null)
                {
                    if (sourceRepository.Item2 != null && sourceRepository.Item2.Count > 0)
                    {
                        if (sourceRepository.Item2.Any(x => enumerator.Current.Tags.ContainsIgnoreCase(x)) == false)
                        {
                            continue;
                        }
                    }

                    // The entry is yielded on the first sighting of an id, and the list object
                    // handed to it is the one this dictionary keeps.
                    if (dictionary.ContainsKey(enumerator.Current.Identity.Id) == false)
                    {
                        dictionary.Add(enumerator.Current.Identity.Id, []);
                        package = new PackageEntry(enumerator.Current.Identity.Id, enumerator.Current.Title, enumerator.Current.Description, dictionary[enumerator.Current.Identity.Id], sourceRepository.Item1.PackageSource, includePrerelease);
                        yield return package;
                    }

                    // Versions seen later for the same id, including the first one, are appended
                    // to that shared list after the entry has been yielded.
                    dictionary[enumerator.Current.Identity.Id].Add(enumerator.Current.Identity.Version);
                }
            }
        }
    }

    /// <summary>
    /// Returns a directory for the installed package, or null when parsing, installing or locating
    /// it fails; every failure is logged rather than thrown.
    /// </summary>
    public async Task<DirectoryInfo?> TryInstallPackagesAsync(PackageEntry package)
    {
        DirectoryInfo? sourcePackageDirectory = null;
        var installedPackages = new HashSet<PackageIdentity>();

        try
        {
            var packageVersion = NuGetVersion.Parse(package.Version);
            var identity = new PackageIdentity(package.Identity.Id, packageVersion);

            // Installs always come from the first configured feed, whatever source the entry was
            // found on.
            var repository = _sourceRepositories.FirstOrDefault()?.Item1 ?? throw new InvalidOperationException("No package source is configured.");
            installedPackages = await InstallPackageAndDependenciesAsync(identity, repository, package.IncludePrerelease);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "PackageManagerService::TryInstallPackagesAsync");
        }

        // The set holds at most the requested identity, because only that identity is ever added;
        // dependencies are not included.
        foreach (var item in installedPackages)
        {
            try
            {
                var localPackage = LocalFolderUtility.GetPackage(
                    new Uri(RequirePackageManager.PackagesFolderNuGetProject
                        .GetInstalledPackageFilePath(item)),
                    NullLogger.Instance);

                if (localPackage is null)
                {
                    continue;
                }

                // GetInstalledPackageFilePath yields the path of the package file, so a
                // DirectoryInfo built on it normally reports Exists as false, and the branch below
                // runs.
                var source = new DirectoryInfo(RequirePackageManager.PackagesFolderNuGetProject
                    .GetInstalledPackageFilePath(item));

                if (!source.Exists)
                {
                    var subPackageDirectory = source.Parent;

                    if (source.Parent is not null)
                    {
                        subPackageDirectory = source.Parent
                            .EnumerateDirectories("content")
                            .FirstOrDefault();
                    }

                    // A "content" subfolder of the package folder is preferred; without one, the
                    // package folder itself is returned.
                    sourcePackageDirectory = subPackageDirectory ?? source.Parent;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "PackageManagerService::TryInstallPackagesAsync");
            }
        }

        return sourcePackageDirectory;
    }

    /// <summary>
    /// Returns a set containing the identity when it is already present or installs successfully,
    /// and an empty set when installation fails.
    /// </summary>
    private async Task<HashSet<PackageIdentity>> InstallPackageAndDependenciesAsync(PackageIdentity identity,
        SourceRepository sourceRepository, bool includePrerelease)
    {
        var installed = new HashSet<PackageIdentity>();

        try
        {
            // If this check throws, the error is logged and installation is still attempted.
            if (RequirePackageManager.PackageExistsInPackagesFolder(identity))
            {
                Log.LogInformation("Package {Id} v{Version} already installed", identity.Id, identity.Version);
                installed.Add(identity);
                return installed;
            }
        }
        catch (Exception exception)
        {
            Log.LogError(exception, "Error checking existing package {Id}", identity.Id);
        }

        try
        {
            // HighestPatch resolves dependencies to the highest patch, and the ExactMajor and
            // ExactMinor constraints keep the major and minor version numbers fixed.
            var resolutionOptions = new ResolutionContext(
                dependencyBehavior: DependencyBehavior.HighestPatch,
                includePrelease: includePrerelease,
                includeUnlisted: false,
                versionConstraints: VersionConstraints.ExactMajor | VersionConstraints.ExactMinor);

            var projectContext = new SimpleProjectContext();

            // Installs straight into the packages folder project, using only the given feed and no
            // secondary sources.
            await RequirePackageManager.InstallPackageAsync(
                RequirePackageManager.PackagesFolderNuGetProject,
                identity,
                resolutionOptions,
                projectContext,
                sourceRepository,
                [],
                CancellationToken.None);

            installed.Add(identity);

            Log.LogInformation("Installed package {Id} v{Version}", identity.Id, identity.Version);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Error installing package {Id} v{Version}", identity.Id, identity.Version);
        }

        return installed;
    }

    /// <summary>
    /// Fills files with absolute paths of the package's content items and returns false only when
    /// the package is not found locally or reading fails.
    /// </summary>
    public bool GetFilesFromPackages(PackageEntry package, out HashSet<string> files)
    {
        files = [];

        // Parsing runs before the try, so an unparsable version string reaches the caller as an
        // exception rather than as a false result.
        var packageVersion = NuGetVersion.Parse(package.Version);
        var identity = new PackageIdentity(package.Identity.Id, packageVersion);

        try
        {
            var localPackage = LocalFolderUtility.GetPackage(new Uri(RequirePackageManager.PackagesFolderNuGetProject.GetInstalledPackageFilePath(identity)), NullLogger.Instance);

            if (localPackage is null)
            {
                return false;
            }

            // Content item paths are relative to the folder holding the package file; joining
            // "content/a.txt" to that folder gives the extracted file's full path.
            var sourcePackageDirectory = new FileInfo(localPackage.Path).Directory;
            if (sourcePackageDirectory is not null)
            {
                var filePath = sourcePackageDirectory.FullName;
                // When the package file has no parent directory, files stays empty and the method
                // still returns true.
                foreach (var group in localPackage.GetReader().GetContentItems())
                {
                    foreach (var item in group.Items)
                    {
                        files.Add(Path.Combine(filePath, item));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "PackageManagerService::GetFilesFromPackages");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds the provider list used by the credential service, with secure plugin providers ahead
    /// of the other plugin providers.
    /// </summary>
    private static async Task<IEnumerable<ICredentialProvider>> GetCredentialProvidersAsync(
        ISettings settings)
    {
        var extensionLocator = new ExtensionLocator();
        var providers = new List<ICredentialProvider>();

        var pluginProviders = new PluginCredentialProviderBuilder(
            extensionLocator,
            settings,
            NullLogger.Instance).
            BuildAll("normal")
            .ToList();

        var securePluginProviders = (await new SecurePluginCredentialProviderBuilder(
            WorkaroundCreatePluginFactory(),
            canShowDialog: true,
            NullLogger.Instance).BuildAllAsync()).ToList();

        // Add both secure and insecure credential providers
        providers.AddRange(securePluginProviders);
        providers.AddRange(pluginProviders);

        // Include the DefaultNetworkCredentialsCredentialProvider if the SecurePluginCredentialProviders haven't been enabled.
        // If the SecurePluginCredentialProviders are enabled, then DefaultNetworkCredentialsCredentialProvider is in the
        // SecurePluginCredentialProviders list.
        if (!securePluginProviders.Any())
        {
            providers.Add(new DefaultNetworkCredentialsCredentialProvider());
        }

        return providers;
    }

    private static PluginManager WorkaroundCreatePluginFactory()
    {
        return null!;
    }

    /// <summary>
    /// Supplies NuGet settings in two layers, machine-wide and user, and loads each from disk only
    /// on first access.
    /// </summary>
    public class NugetSettings : IMachineWideSettings
    {
        private readonly Lazy<ISettings> _settings;
        private readonly Lazy<ISettings> _userSettings;
        public ISettings UserSettings => _userSettings.Value;
        ISettings IMachineWideSettings.Settings => _settings.Value;

        public NugetSettings()
        {
            var baseDirectory = NuGetEnvironment.GetFolderPath(NuGetFolderPath.MachineWideConfigDirectory);
            // Machine-wide settings come from NuGet's machine-wide config directory.
            _settings = new Lazy<ISettings>(() => NuGet.Configuration.Settings.LoadMachineWideSettings(baseDirectory));

            var userDirectory = NuGetEnvironment.GetFolderPath(NuGetFolderPath.UserSettingsDirectory);
            // Passing this object as the machine-wide settings makes the loaded user settings
            // include the machine-wide layer.
            _userSettings = new Lazy<ISettings>(() => NuGet.Configuration.Settings.LoadDefaultSettings(null, null, this));
        }
    }
}

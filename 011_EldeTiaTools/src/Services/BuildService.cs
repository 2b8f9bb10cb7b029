using System.Text.Json;
using System.Text.Json.Nodes;

using EldeTia.Common;
using EldeTia.Common.Model;
using EldeTia.Common.Utils;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation.Deployment.Model;
using EldeTia.Git;
using EldeTia.Tools.Exceptions;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using NuGet.Versioning;

namespace EldeTia.Tools.Services;

public sealed class BuildService : IBuildService
{
    /// <summary>
    /// Both names sit in the output root. IncludeFile refuses to overwrite either of them.
    /// </summary>
    private const string ManifestName = "manifest.mf";

    private const string MetadataName = "metadata.json";

    /// <summary>
    /// Checks run in a fixed order before anything is read: the repository directory, the vendor,
    /// the work item, then the deployment file, its mode and the revision. Bad configuration throws
    /// ConfigurationException. A build with item errors returns 1, and a complete one returns 0.
    /// </summary>
    public async Task<int> Execute(CancellationToken cancellationToken)
    {
        // A blank GitDirectory falls back to the process's current directory.
        string repository = Path.GetFullPath(string.IsNullOrWhiteSpace(_options.GitDirectory)
            ? Directory.GetCurrentDirectory() : _options.GitDirectory);
        if (!Directory.Exists(repository))
            throw new ConfigurationException($"Repository directory '{repository}' does not exist.");

        var vendor = Vendor();
        // Stored back into the options so that WriteMetadata and Package both see the resolved
        // value, including one taken from a branch name.
        _options.WorkItem = WorkItem();
        if (string.IsNullOrWhiteSpace(_options.WorkItem))
            _logger.LogWarning("No work item: give --work-item, or --work-branch with a branch that carries one. The package and metadata.json will name none.");

        var git = new GitClient(repository);

        // The workspace above the deployment file is tried first, then the
        // one above the repository.
        string? workspace = string.IsNullOrWhiteSpace(_options.BuildFile) ? null
            : Path.GetDirectoryName(Path.GetFullPath(_options.BuildFile));
        // The repository is tried only when there is no deployment file, or when no workspace was
        // found above it.
        if (workspace is null || !ToolsWorkspace.ApplyLineEndings(workspace, _logger))
        {
            if (!ToolsWorkspace.ApplyLineEndings(repository, _logger))
                _logger.LogInformation("No workspace found above the deployment file or the repository; scripts take this machine's line endings");
        }

        var deployment = ReadDeploymentFile();
        var mode = ModeOf(deployment);
        // Null only when no BuildRevision was given in SingleVersion mode. Read then takes each
        // item at its own pinned Version.
        string? revision = await ResolveRevision(git, mode, cancellationToken);
        // Items with a blank Path are dropped here. Every index used afterwards, for blobs,
        // combined and consumed, refers to this filtered list.
        var items = deployment.DeploymentItems.Where(item => !string.IsNullOrWhiteSpace(item.Path)).ToList();
        if (items.Count == 0) throw new ConfigurationException("The deployment file names no items.");
        string output = Path.GetFullPath(string.IsNullOrWhiteSpace(_options.OutputDirectory)
            ? Path.Combine(repository, "build") : _options.OutputDirectory);

        // Runs before anything is written, so the output holds only what this build produces.
        PrepareOutput(output, repository);

        _logger.LogInformation(
            "Building {Count} item(s) for {Vendor} from {Repository} in {Mode} mode at {Revision} into {Output}",
            items.Count, vendor, repository, mode, revision ?? "each item's own version", output);

        // Requests are built in item order, and the loop below pairs blobs[index] with
        // items[index].
        IReadOnlyList<GitBlobResult> blobs = await Read(git, items, revision, cancellationToken);

        // One dictionary is handed to every definition source built in this run, both for
        // changeset documents and for inflation.
        var definitions = new Dictionary<string, string>(StringComparer.Ordinal);
        // The comparison ignores case, so "Procs/A.sql" and "procs/a.sql" count as the same target
        // and the second is refused.
        var built = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var manifest = new Manifest { FilePath = Path.Combine(output, ManifestName) };
        var errors = new List<string>();
        int inflated = 0;
        int copied = 0;

        // Has to run before the loop, which skips consumed items and takes combined documents in
        // place of their blob text.
        var (combined, consumed, problems) = SettleChangesets(git, items, blobs, definitions);
        errors.AddRange(problems);

        for (int index = 0; index < items.Count; index++)
        {
            // Its changesets went in with another item's script.
            if (consumed.Contains(index)) continue;
            var item = items[index];
            var blob = blobs[index];
            string path = item.Path ?? string.Empty;
            // An unread item is recorded with git's reason, and the loop moves on so that every
            // failure gets reported together.
            if (!blob.Found || blob.Content is null)
            {
                errors.Add($"'{path}': {blob.Problem}");
                continue;
            }

            // Holds the merged changeset document for this index when Settle produced one, and
            // otherwise the decoded blob.
            var content = Content(path, blob.Content, combined, index);
            var result = _inflation.Inflate(content, new ArtifactInflationOptions
            {
                TargetVendor = vendor,
                Definitions = new GitRevisionDefinitionSource(git, blob.Request.Revision, path, definitions),
            }, cancellationToken);

            if (!result.Success)
            {
                errors.AddRange(result.Errors);
                continue;
            }

            foreach (string warning in result.Warnings)
                _logger.LogWarning("{Path}: {Warning}", path, warning);

            // Written into `<category>/<file>`. A second item building to a
            // path one already took would overwrite it, so it is refused instead.
            string category = CategoryOf(path);
            // For example, "db/procs/GetUser.sql" with result file "GetUser.sql" gives category
            // "procs" and relative "procs/GetUser.sql". A path with no directory gives an empty
            // category, and the file lands in the output root.
            string relative = category + "/" + result.FileName;
            if (built.TryGetValue(relative, out string? earlier))
            {
                errors.Add($"'{path}' and '{earlier}' both build to '{relative}'; one would overwrite the other");
                continue;
            }

            string target = Path.Combine(output, category, result.FileName);
            // Creates the category directory. It falls back to the output root when no parent can
            // be taken from the target path.
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? output);
            built[relative] = path;
            File.WriteAllText(target, result.Content);

            manifest.ManifestItems.Add(new ManifestItem { Category = category, FileName = result.FileName, Path = relative });

            if (result.WasInflated) inflated++; else copied++;
            _logger.LogInformation("{Path} at {Revision} -> {Relative} ({What})",
                path, Short(blob.Request.Revision), relative, result.WasInflated ? "inflated" : "copied");
        }

        // Every collected problem is logged before returning. The deployment file copy, metadata,
        // manifest, includes and package are only produced on a clean run.
        if (errors.Count > 0)
        {
            foreach (string problem in errors)
                _logger.LogError("{Problem}", problem);
            _logger.LogError("Built nothing: {Failed} of {Count} item(s) could not be built", errors.Count, items.Count);
            return 1;
        }

        // Includes come last because IncludeFile refuses to overwrite, so an included file can
        // never replace a built script, the deployment file, metadata.json or the manifest. The
        // manifest lists only built items and not the included files.
        CopyDeploymentFile(output);
        WriteMetadata(output, _options.WorkItem ?? string.Empty);
        _manifestService.Generate(manifest);
        IncludeFiles(output);

        _logger.LogInformation("Built {Count} item(s): {Inflated} inflated, {Copied} copied", inflated + copied, inflated, copied);

        if (!string.IsNullOrWhiteSpace(_options.PackageFile))
        {
            // Best-effort: a build is not refused for a repository with no
            // remote, or for one git cannot answer about.
            _options.RepositoryUri = await RemoteUri(git, cancellationToken);
            await Package(output, cancellationToken);
        }

        return 0;
    }

    /// <summary>
    /// With no combined document for this index, the blob bytes are decoded as text. Otherwise the
    /// merged document is serialized in their place.
    /// </summary>
    private static ArtifactContent Content(string path, byte[] blob, IReadOnlyDictionary<int, DataDocument> combined, int index)
    {
        if (!combined.TryGetValue(index, out DataDocument? document))
            return new ArtifactContent(path, BlobText.Decode(blob));

        return new ArtifactContent(path, DataDocumentSerializer.Serialize(document));
    }

    /// <summary>
    /// Gives Settle one name per item: "category/file-without-extension" for readable blobs, and
    /// for unreadable ones a placeholder holding the index, so the names stay distinct. Settle
    /// loads documents lazily through the callback, and the second callback always answers null. It
    /// returns the merged documents by index, the indexes whose changesets were folded into another
    /// item, and any problems found.
    /// </summary>
    private (Dictionary<int, DataDocument> Combined, HashSet<int> Consumed, List<string> Problems) SettleChangesets(
        GitClient git, List<DeploymentItem> items, IReadOnlyList<GitBlobResult> blobs, Dictionary<string, string> definitions)
    {
        var names = new List<string>();
        names.AddRange(items.Select((item, index) => Readable(blobs[index])
            ? BuiltName(item.Path ?? string.Empty) : $"(not read: item {index})"));

        var (combined, consumed, problems) = ChangesetScriptItems.Settle(
            names,
            index => Document(git, items[index].Path ?? string.Empty, blobs[index], definitions),
            _ => null);

        foreach (var (index, document) in combined)
            _logger.LogInformation("{Path} builds the changesets of {WorkItem}, combined",
                items[index].Path, document.Changeset?.WorkItem);

        return (combined, consumed, problems);
    }

    private static DataDocument? Document(GitClient git, string path, GitBlobResult blob, Dictionary<string, string> definitions)
    {
        // Null for unreadable blobs and for paths that DataDocumentArtifact does not treat as data
        // documents, so plain scripts take no part in combining.
        if (!Readable(blob) || blob.Content is null || !DataDocumentArtifact.IsDataDocument(path)) return null;

        // Definitions resolve at the revision the blob itself was read at.
        return DataDocumentSerializer.Deserialize(BlobText.Decode(blob.Content),
            new GitRevisionDefinitionSource(git, blob.Request.Revision, path, definitions), path);
    }

    private static bool Readable(GitBlobResult blob) => blob.Found && blob.Content is not null;

    // The category directory and the file name without its extension.
    private static string BuiltName(string path) => CategoryOf(path) + "/" + Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// A blank URL gives null. Any failure other than cancellation is logged at debug level and
    /// gives null, while cancellation still propagates.
    /// </summary>
    private async Task<string?> RemoteUri(GitClient git, CancellationToken cancellationToken)
    {
        try
        {
            string? url = await git.GetRemoteUrl(cancellationToken);

            // Trimmed, and passed through WithoutCredentials before being stored in the options.
            return string.IsNullOrWhiteSpace(url) ? null : BlobText.WithoutCredentials(url.Trim());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "The repository's remote could not be read, so the package will not record one");

            return null;
        }
    }

    /// <summary>
    /// A missing or empty directory is simply created. A non-empty one is emptied only with
    /// --clean, and never when it is a drive root, holds the repository, or holds the deployment
    /// file.
    /// </summary>
    private void PrepareOutput(string output, string repository)
    {
        if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
        {
            if (!_options.CleanOutput)
                throw new ConfigurationException(
                    $"The output directory '{output}' is not empty, and everything in it would be packaged. "
                    + "Give an empty directory with --output-directory, or add --clean to empty it first.");

            string trimmed = Path.TrimEndingDirectorySeparator(output);
            // TrimEndingDirectorySeparator leaves a root such as "C:\" as it is, so a root equals
            // its own GetPathRoot.
            if (Path.GetPathRoot(trimmed) == trimmed || IsWithin(repository, trimmed))
                throw new ConfigurationException($"--clean will not empty '{output}': it is a drive's root, or holds the repository the build reads from.");
            if (!string.IsNullOrWhiteSpace(_options.BuildFile) && IsWithin(_options.BuildFile, trimmed))
                throw new ConfigurationException($"--clean will not empty '{output}': it holds the deployment file '{_options.BuildFile}', which the package carries.");

            _logger.LogInformation("Emptying the output directory {Output} (--clean)", output);
            // Subdirectories are deleted first, then the files left at the top level.
            foreach (var directory in Directory.EnumerateDirectories(output)) Directory.Delete(directory, recursive: true);
            foreach (var file in Directory.EnumerateFiles(output)) File.Delete(file);
        }

        Directory.CreateDirectory(output);
    }

    // Whether a path is the directory itself or lies inside it
    private static bool IsWithin(string path, string directory)
    {
        // Both paths are made full and lose any trailing separator. The separator added before
        // StartsWith keeps "C:\outer" from counting as inside "C:\out". The comparison ignores
        // case.
        string child = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        string parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        return string.Equals(child, parent, StringComparison.OrdinalIgnoreCase)
            || child.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The attachment name follows the format detected from the content. With overwrite false,
    /// File.Copy throws IOException if that name already exists.
    /// </summary>
    private void CopyDeploymentFile(string output)
    {
        if (string.IsNullOrWhiteSpace(_options.BuildFile)) return;

        string source = Path.GetFullPath(_options.BuildFile);
        string content = File.ReadAllText(source);
        var format = DeployFileLoader.FormatOfContent(content);
        string target = Path.Combine(output, DeployFileLoader.AttachmentName(format));
        File.Copy(source, target, overwrite: false);
        _logger.LogInformation("Deployment file copied to {Target}", target);
    }

    /// <summary>
    /// WorkItem is always written, even when empty. Version is written only when PackageVersion can
    /// work one out. The JSON is indented.
    /// </summary>
    private void WriteMetadata(string output, string workItem)
    {
        var node = new JsonObject { ["WorkItem"] = workItem };

        string? version = PackageVersion(workItem);
        if (version is not null) node["Version"] = version;

        File.WriteAllText(Path.Combine(output, MetadataName), node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// An explicit PackageVersion wins. Without a package file there is no version. Otherwise
    /// ${TaskId} and ${WorkItem} are replaced, ignoring case, and only the file name is kept.
    /// </summary>
    private string? PackageVersion(string workItem)
    {
        if (!string.IsNullOrWhiteSpace(_options.PackageVersion)) return _options.PackageVersion;
        if (string.IsNullOrWhiteSpace(_options.PackageFile)) return null;

        string template = Path.GetFileName(_options.PackageFile
            .Replace("${TaskId}", workItem, StringComparison.OrdinalIgnoreCase)
            .Replace("${WorkItem}", workItem, StringComparison.OrdinalIgnoreCase));
        // A version placeholder still left in the name means the version cannot be read from it.
        if (template.Contains("${Version}", StringComparison.OrdinalIgnoreCase)) return null;

        // The NuGet version is normalized, so for instance "1.2" comes out as "1.2.0". A name the
        // packaging service cannot parse gives null rather than failing the build.
        try { return _packagingService.GetPackageNameAndVersion(template).Item2?.ToNormalizedString(); }
        catch (InvalidOperationException) { return null; }
    }

    private void IncludeFiles(string output)
    {
        // Blank entries are skipped. A file is copied to the output root under its own name, and a
        // folder copies every file beneath it, keeping their relative paths. Anything else throws.
        foreach (string input in _options.Include.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            string path = Path.GetFullPath(input);

            if (File.Exists(path))
            {
                IncludeFile(path, output, Path.GetFileName(path), input);
                continue;
            }

            if (Directory.Exists(path))
            {
                foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    IncludeFile(file, output, Path.GetRelativePath(path, file), input);
                continue;
            }

            throw new ConfigurationException($"--include '{input}' is neither a file nor a folder.");
        }
    }

    /// <summary>
    /// Refuses to replace a file already in the output. The message shows the path with forward
    /// slashes.
    /// </summary>
    private void IncludeFile(string source, string output, string relative, string included)
    {
        string target = Path.Combine(output, relative);
        if (File.Exists(target))
            throw new ConfigurationException($"--include '{included}' would replace '{relative.Replace('\\', '/')}', which is already in the package.");

        Directory.CreateDirectory(Path.GetDirectoryName(target) ?? ".");
        File.Copy(source, target);

        _logger.LogInformation("Included {Source}", source);
    }

    // A build that asks to package and has nowhere to put the package fails.
    private async Task Package(string output, CancellationToken cancellationToken)
    {
        // The directory is checked only after the build has succeeded, since Package runs after
        // everything else is written.
        if (string.IsNullOrWhiteSpace(_options.PackageDirectory))
            throw new ConfigurationException("No package directory: give one with --package-directory to say where the package is written.");

        Directory.CreateDirectory(_options.PackageDirectory);

        // CreatePackage takes no token, so cancellation is checked only before the upload, and the
        // upload happens only when PackageRepositoryUri is set.
        string package = _packagingService.CreatePackage(output, _options.WorkItem ?? string.Empty);
        if (_options.PackageRepositoryUri is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _packagingService.UploadPackage(package);
        }
    }

    /// <summary>
    /// In SingleVersion mode with no BuildRevision, null is returned and git is not asked. Any
    /// other mode defaults to HEAD. The chosen name must resolve to a commit or the build stops,
    /// and when it differs from what was asked, as when HEAD resolves to a commit id, the mapping
    /// is logged.
    /// </summary>
    private async Task<string?> ResolveRevision(GitClient git, DeploymentMode mode, CancellationToken cancellationToken)
    {
        string? asked = string.IsNullOrWhiteSpace(_options.BuildRevision) ? null : _options.BuildRevision;
        if (asked is null)
        {
            if (mode == DeploymentMode.SingleVersion) return null;
            asked = "HEAD";
        }

        string resolved = await git.ResolveRevision(asked, cancellationToken)
            ?? throw new ConfigurationException($"'{asked}' names no commit in this repository.");

        if (!string.Equals(asked, resolved, StringComparison.OrdinalIgnoreCase))
            _logger.LogInformation("{Asked} is {Resolved}", asked, resolved);

        return resolved;
    }

    private static DeploymentMode ModeOf(DeployFile deployment)
    {
        // Reading DeploymentMode can throw InvalidOperationException. Its message is carried into
        // a ConfigurationException.
        try { return deployment.DeploymentMode; }
        catch (InvalidOperationException ex) { throw new ConfigurationException(ex.Message); }
    }

    private DeployFile ReadDeploymentFile()
    {
        DeployFile deployment;

        if (!string.IsNullOrWhiteSpace(_options.BuildFile))
        {
            string path = Path.GetFullPath(_options.BuildFile);
            if (!File.Exists(path)) throw new ConfigurationException($"Deployment file '{path}' does not exist.");

            string content = File.ReadAllText(path);
            // The format is detected from the content and not from the file extension, and it is
            // logged before parsing.
            var format = DeployFileLoader.FormatOfContent(content);

            _logger.LogInformation("Deployment file {Path} ({Format})", path, format);
            _logger.LogDebug("Deployment file is {Length} characters", content.Length);

            try
            {
                // Only the XML, JSON, InvalidOperation and Application exceptions listed below are
                // wrapped with the file path. Anything else propagates unchanged.
                deployment = DeployFileLoader.Deserialize(content);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ApplicationException or System.Xml.XmlException or System.Text.Json.JsonException)
            {
                throw new ConfigurationException($"Deployment file '{path}': {ex.Message}");
            }
        }
        else
        {
            throw new ConfigurationException(
                "No deployment file: give one with --build-file. "
                + "Reading it from a commit, a tag or a work item is not built yet.");
        }

        return deployment;
    }

    // Without a build revision, each item is read at the version it pins.
    private async Task<IReadOnlyList<GitBlobResult>> Read(GitClient git, List<DeploymentItem> items, string? revision, CancellationToken cancellationToken)
    {
        var requests = new List<GitBlobRequest>(items.Count);

        foreach (var item in items)
        {
            // A build revision overrides every item's Version. A blank Version with no build
            // revision stops the build, naming the item.
            string? at = revision ?? (string.IsNullOrWhiteSpace(item.Version) ? null : item.Version)
                ?? throw new ConfigurationException($"'{item.Path}' pins no version, and the build was given no revision to read at.");

            // Backslashes become forward slashes for git's path syntax, and a null Path becomes
            // empty.
            requests.Add(new GitBlobRequest(at, (item.Path ?? string.Empty).Replace('\\', '/')));
        }

        return await git.ReadBlobs(requests, cancellationToken);
    }

    /// <summary>
    /// An explicit WorkItem wins. A blank branch gives empty, which Execute only warns about. A
    /// branch given without a matching work item throws, and TaskIdPattern is tried along with the
    /// parser's own patterns.
    /// </summary>
    private string WorkItem()
    {
        if (!string.IsNullOrWhiteSpace(_options.WorkItem)) return _options.WorkItem;
        if (string.IsNullOrWhiteSpace(_options.WorkBranch)) return string.Empty;

        string branch = _options.WorkBranch;
        string? found = BranchNameParser.ExtractWorkItemReference(branch, _options.TaskIdPattern);
        if (found is null)
            throw new ConfigurationException(
                $"Branch '{branch}' carries no work item"
                + (string.IsNullOrWhiteSpace(_options.TaskIdPattern) ? ", by any pattern the build knows." : $" matching '{_options.TaskIdPattern}', nor any pattern the build knows."));

        _logger.LogInformation("Work item {WorkItem}, from branch {Branch}", found, branch);
        return found;
    }

    private DatabaseVendor Vendor()
    {
        if (string.IsNullOrWhiteSpace(_options.Database))
            throw new ConfigurationException("No vendor: give one with --database, since a document only inflates for the vendor it was captured from.");

        // The name is matched without regard to case.
        if (Enum.TryParse(_options.Database, ignoreCase: true, out DatabaseVendor vendor)) return vendor;

        throw new ConfigurationException($"'{_options.Database}' is not a database vendor; use Microsoft or Oracle.");
    }

    // The name of the directory the file sits in, or empty when it has none.
    private static string CategoryOf(string path)
    {
        // Backslashes count as separators, and empty segments are dropped. For example
        // "db\procs\GetUser.sql" gives "procs", while "GetUser.sql" gives empty.
        string[] parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[^2] : string.Empty;
    }

    /// <summary>
    /// Used only in log lines, keeping the first eight characters of a longer revision.
    /// </summary>
    private static string Short(string revision) => revision.Length > 8 ? revision[..8] : revision;

    /// <summary>
    /// options.Value is read once here. Execute then writes WorkItem and RepositoryUri into that
    /// same object.
    /// </summary>
    public BuildService(IArtifactInflationService inflation, IManifestService manifestService,
        IPackagingService packagingService, IOptions<ToolsOptions> options)
    {
        ArgumentNullException.ThrowIfNull(inflation);
        ArgumentNullException.ThrowIfNull(manifestService);
        ArgumentNullException.ThrowIfNull(packagingService);
        ArgumentNullException.ThrowIfNull(options);

        _inflation = inflation;
        _manifestService = manifestService;
        _packagingService = packagingService;
        _options = options.Value;
    }

    private readonly IArtifactInflationService _inflation;
    private readonly IManifestService _manifestService;
    private readonly IPackagingService _packagingService;
    private readonly ToolsOptions _options;
    /// <summary>
    /// Taken from LogManager, not passed to the constructor.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
}

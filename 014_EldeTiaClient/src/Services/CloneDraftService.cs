/*
 * Maps each source component to a draft file named from its category and name. The workspace's
 * data directory is resolved again on every call, so drafts follow whichever workspace is current.
 * Save stamps the creation and update times before writing, TryLoad returns only drafts whose
 * Version equals 1, and RunHousekeeping deletes draft files by their file-system write time rather
 * than the stored timestamps. Apart from the null-argument checks, every operation logs its
 * failures and returns instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;
using EldeTia.Client.Contracts.Models;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Utils;
using EldeTia.Repository.Model;
using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

/// <summary>
/// Persists the in-progress state of the New &lt;Object&gt; modal to one JSON file
/// per (category, name) tuple under the workspace's application data directory
/// in <c>clone-drafts/</c>.
/// Resumes silently across app restarts when the user has switched away from a
/// half-finished draft. Crash-safe via <see cref="FileUtils.WriteAllTextAtomic"/>;
/// load failures are non-fatal (return <c>null</c>) so a corrupt draft can never
/// block the modal.
/// </summary>
internal sealed class CloneDraftService : ICloneDraftService
{
    /// <summary>
    /// Subfolder of the application data directory that holds one JSON file per draft.
    /// </summary>
    private const string DirectoryName = "clone-drafts";
    /// <summary>
    /// Drafts with any other Version are ignored on load.
    /// </summary>
    private const int SupportedVersion = 1;
    /// <summary>
    /// Called on every operation. A null or empty result means there is no active workspace, and no
    /// draft can then be saved, loaded or deleted.
    /// </summary>
    private readonly Func<string?> _appDataDirectoryProvider;

    /// <summary>
    /// The null check sits inside the lambda, so a null workspace service throws only when a
    /// directory is first resolved. That exception is then caught and logged by the calling method.
    /// </summary>
    public CloneDraftService(IWorkspaceService workspaceService)
        : this(() => (workspaceService ?? throw new ArgumentNullException(nameof(workspaceService)))
                       .Current?.ApplicationDataDirectory)
    {
    }

    private readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Test seam: let a unit test substitute an app-data directory (e.g. a
    /// per-test temp folder) without constructing a real workspace.
    /// </summary>
    private CloneDraftService(Func<string?> appDataDirectoryProvider)
    {
        ArgumentNullException.ThrowIfNull(appDataDirectoryProvider);
        _appDataDirectoryProvider = appDataDirectoryProvider;
    }

    internal static CloneDraftService CreateForTesting(Func<string?> appDataDirectoryProvider)
        => new(appDataDirectoryProvider);

    public CloneDraft? TryLoad(SqlComponent? source)
    {
        // A null source throws before the try block, so it is not logged as a load failure.
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            // Reading never creates the draft folder.
            var path = ResolveDraftPath(source, createDir: false);
            if (path is null || !File.Exists(path))
            {
                return null;
            }

            var json = File.ReadAllText(path);
            var draft = JsonSerializer.Deserialize<CloneDraft>(json, JsonOptions);
            if (draft is null)
            {
                return null;
            }

            // For example, a draft saved with Version 2 returns null here, so the modal starts
            // empty while the file stays on disk.
            if (draft.Version != SupportedVersion)
            {
                _logger.LogInformation(
                    "Ignoring clone draft at {Path}: version {Found} not supported (expected {Expected})",
                    path, draft.Version, SupportedVersion);
                return null;
            }

            return draft;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load clone draft for {Cat}/{Name}", source.Category, source.Name);
            return null;
        }
    }

    public void Save(CloneDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        try
        {
            // Builds a component from the draft's source fields only to reuse the same path rules
            // as TryLoad and Delete.
            var source = new SqlComponent(draft.SourceCategory, draft.SourceName);
            var path = ResolveDraftPath(source, createDir: true);
            if (path is null)
            {
                _logger.LogWarning(
                    "Cannot save clone draft - no active workspace or invalid source ({Cat}/{Name})",
                    draft.SourceCategory, draft.SourceName);
                return;
            }

            // UpdatedUtc is refreshed on each save. CreatedUtc is set only while it still holds
            // its default value, so it keeps the time of the first save.
            draft.UpdatedUtc = System.DateTime.UtcNow;
            if (draft.CreatedUtc == default)
            {
                draft.CreatedUtc = draft.UpdatedUtc;
            }

            var content = JsonSerializer.Serialize(draft, JsonOptions);
            FileUtils.WriteAllTextAtomic(path, content);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save clone draft for {Cat}/{Name}",
                draft.SourceCategory, draft.SourceName);
        }
    }

    public void Delete(SqlComponent? source)
    {
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            var path = ResolveDraftPath(source, createDir: false);
            if (path is null || !File.Exists(path))
            {
                return;
            }

            File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete clone draft for {Cat}/{Name}", source.Category, source.Name);
        }
    }

    public void RunHousekeeping(int retentionDays)
    {
        // Zero or a negative number of days turns housekeeping off.
        if (retentionDays < 1)
        {
            // Disabled - leave drafts alone indefinitely
            return;
        }

        try
        {
            var dir = ResolveDraftDirectory(createDir: false);
            if (dir is null || !Directory.Exists(dir))
            {
                return;
            }

            // For example, retentionDays 7 deletes drafts last written more than seven days ago. A
            // draft that was saved again within the last week is kept, because every Save rewrites
            // its file.
            var cutoff = System.DateTime.UtcNow.AddDays(-retentionDays);
            // Only .json files directly in the draft folder are considered.
            foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
            {
                try
                {
                    var lastWrite = File.GetLastWriteTimeUtc(file);
                    if (lastWrite >= cutoff)
                    {
                        continue;
                    }
                    File.Delete(file);
                    _logger.LogDebug("Housekeeping removed stale clone draft {Path} (mtime={Mtime:o})",
                        file, lastWrite);
                }
                catch (Exception ex)
                {
                    // Per-file failures shouldn't abort the sweep - keep going.
                    _logger.LogWarning(ex, "Failed to inspect/delete clone draft {Path}", file);
                }
            }
        }
        catch (Exception ex)
        {
            // Top-level failure (workspace disposed, IO error) - log and move on
            _logger.LogWarning(ex, "Clone draft housekeeping failed");
        }
    }

    private string? ResolveDraftDirectory(bool createDir)
    {
        var appData = _appDataDirectoryProvider();
        if (string.IsNullOrEmpty(appData))
        {
            return null;
        }

        var dir = Path.Combine(appData, DirectoryName);
        // Only Save asks for the folder to be created. Other callers get the path even if the
        // folder is absent and then check for it themselves.
        if (createDir && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        return dir;
    }

    private string? ResolveDraftPath(SqlComponent source, bool createDir)
    {
        // A blank category or name has no draft path. Save then logs a warning, while TryLoad and
        // Delete return as if no file existed.
        if (string.IsNullOrWhiteSpace(source.Category) || string.IsNullOrWhiteSpace(source.Name))
        {
            return null;
        }

        var dir = ResolveDraftDirectory(createDir);
        if (dir is null)
        {
            return null;
        }

        return Path.Combine(dir, BuildKey(source) + ".json");
    }

    // Double underscores inside each part are collapsed so that the '__'
    // separator between category and name stays distinct.
    private static string BuildKey(SqlComponent source)
    {
        // For example, if the formatter returns "Tables" and "Orders__Old", the key is
        // "Tables__Orders_Old" and the file is "Tables__Orders_Old.json".
        var category = EldeTia.Common.Utils.FileNameFormatter.Instance.Format(source.Category ?? string.Empty).Replace("__", "_");
        var name = EldeTia.Common.Utils.FileNameFormatter.Instance.Format(source.Name ?? string.Empty).Replace("__", "_");
        return $"{category}__{name}";
    }

    /// <summary>
    /// Property names are matched ignoring case when a draft is read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}

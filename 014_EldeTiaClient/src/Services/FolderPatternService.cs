/*
 * Detects whether the repository folders under a root all follow one layout, where each subfolder
 * holds an XML file named after itself, and turns a stored pattern plus token values into a
 * concrete path. DetectPatternAsync reads items from the current version control session and
 * groups file names by first-level subfolder. If enough subfolders match, it saves the
 * "{id}/{id}.xml" pattern through the LiteDB service and returns it. ResolvePattern substitutes
 * each token into the pattern, rejects results with leftover braced tokens, and prefixes the root
 * folder. Detection failures are logged and yield null rather than an exception.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

using EldeTia.Client.Services.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Repository.LiteDB;
using EldeTia.Repository.Model.LiteDB;
using EldeTia.VersionControl.Interfaces;
using EldeTia.VersionControl.VersionControl;

using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Services;

public partial class FolderPatternService : IFolderPatternService
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    private readonly ILiteDbService _liteDbService;
    private readonly IVersionControlSessionService _versionControlSessionService;

    public FolderPatternService(ILiteDbService liteDbService, IVersionControlSessionService versionControlSessionService)
    {
        ArgumentNullException.ThrowIfNull(liteDbService);
        ArgumentNullException.ThrowIfNull(versionControlSessionService);

        _liteDbService = liteDbService;
        _versionControlSessionService = versionControlSessionService;
    }

    public async Task<FolderPatternSettings?> DetectPatternAsync(string rootFolder)
    {
        if (string.IsNullOrWhiteSpace(rootFolder))
        {
            return null;
        }

        try
        {
            // The session is read on each call, so detection uses whichever session is current at
            // that moment.
            var vcsSession = _versionControlSessionService.CurrentVersionControlSession;
            if (vcsSession == null)
            {
                Log.LogWarning("No active VCS session, cannot detect folder pattern");
                return null;
            }

            var items = new List<VcsItem>();
            // Every item is collected before parsing starts, and the root is passed as a
            // one-element collection.
            await foreach (var item in vcsSession.GetVcsItems([rootFolder]))
            {
                items.Add(item);
            }

            if (items.Count == 0)
            {
                Log.LogDebug("Root folder '{RootFolder}' is empty or does not exist", rootFolder);
                return null;
            }

            // Parse subfolder names and filenames from repository items.
            // Expected repository path: rootFolder/subfolderName/filename.xml
            var rootPrefix = rootFolder.TrimEnd('/');
            var subfolderMap = new Dictionary<string, List<string>>();

            foreach (var item in items)
            {
                var path = item.Path;

                // The trailing slash keeps a sibling such as "/RootOther" from being taken as
                // lying under "/Root", and the check ignores case.
                if (!path.StartsWith(rootPrefix + "/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Strip root prefix: "/Root/subfolder/file.xml" -> "subfolder/file.xml"
                var relativePath = path[(rootPrefix.Length + 1)..];
                var parts = relativePath.Split('/');

                // Only the first two segments are used, so for "a/b/c.xml" the recorded file name
                // is "b".
                if (parts.Length < 2)
                {
                    continue; // File at root level, no subfolder
                }

                var subfolderName = parts[0];
                var fileName = parts[1];

                if (!subfolderMap.ContainsKey(subfolderName))
                {
                    subfolderMap[subfolderName] = [];
                }
                subfolderMap[subfolderName].Add(fileName);
            }

            if (subfolderMap.Count == 0)
            {
                Log.LogDebug("No subfolders found under '{RootFolder}'", rootFolder);
                return null;
            }

            // Check if subfolder names follow "subfolderName/subfolderName.xml" convention
            var matchCount = subfolderMap.Count(kvp =>
                kvp.Value.Any(f => f.Equals(kvp.Key + ".xml", StringComparison.OrdinalIgnoreCase)));

            // Integer division sets the bar. With 5 subfolders, 5/2 is 2, so 2 matches suffice.
            // With 1 subfolder the bar is 0, so matchCount > 0 still demands one match.
            if (matchCount > 0 && matchCount >= subfolderMap.Count / 2)
            {
                // At least half of the subfolders follow the convention
                const string pattern = "{id}/{id}.xml";

                // WorkspaceKey falls back to the root folder when the session has no connection
                // id.
                var settings = new FolderPatternSettings
                {
                    WorkspaceKey = vcsSession.ConnectionId ?? rootFolder,
                    RootFolder = rootFolder,
                    Pattern = pattern,
                    IsAutoDetected = true,
                    DetectedAt = DateTime.UtcNow
                };

                _liteDbService.UpsertFolderPatternSettings(settings);
                Log.LogInformation("Detected folder pattern '{Pattern}' for root '{RootFolder}'", pattern, rootFolder);
                return settings;
            }

            Log.LogDebug("No consistent naming convention detected under '{RootFolder}'", rootFolder);
            return null;
        }
        catch (UnauthorizedAccessException ex)
        {
            // Permission errors get their own log message; like every other failure here, they end
            // in null.
            Log.LogWarning(ex, "Permission error scanning folder '{RootFolder}'", rootFolder);
            return null;
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Error detecting folder pattern for '{RootFolder}'", rootFolder);
            return null;
        }
    }

    public string ResolvePattern(FolderPatternSettings settings, Dictionary<string, string> tokens)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(tokens);

        var resolved = settings.Pattern;

        foreach (var (token, value) in tokens)
        {
            // Token names match regardless of case, so a token "ID" also fills "{id}".
            resolved = resolved.Replace($"{{{token}}}", value, StringComparison.OrdinalIgnoreCase);
        }

        // Check for un-replaced tokens
        if (UnreplacedTokenRegex().IsMatch(resolved))
        {
            // Each leftover token is listed, for example "{id}" when the dictionary has no "id"
            // entry.
            var unreplaced = UnreplacedTokenRegex().Matches(resolved).Select(m => m.Value);
            throw new ArgumentException($"Unreplaced tokens remain in pattern: {string.Join(", ", unreplaced)}");
        }

        // Trimming the root avoids a double slash: root "/Root/" with pattern "a/a.xml" gives
        // "/Root/a/a.xml".
        return $"{settings.RootFolder.TrimEnd('/')}/{resolved}";
    }

    /// <summary>
    /// The regex matches a brace, one or more characters that are not a closing brace, then a
    /// closing brace, so an empty "{}" is not reported.
    /// </summary>
    [GeneratedRegex(@"\{[^}]+\}")]
    private static partial Regex UnreplacedTokenRegex();
}

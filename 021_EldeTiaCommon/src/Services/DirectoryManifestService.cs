/*
 * Picks a list of .mf manifest files in one directory, then turns each manifest's lines into
 * script items. The constructors only choose files: by whole-directory enumeration for a blank or
 * "*" pattern (or a first artifact of "*"), by regex over the found paths, or from an explicit
 * name list. InitializeScriptItems then reads every chosen manifest into the dictionary keyed by
 * manifest. GetScriptItems returns null for a manifest until that call has stored it. Only the "*"
 * selections are sorted by name.
 */
using System.Text.RegularExpressions;
using EldeTia.Common.Logging;
using EldeTia.Common.Models;
using EldeTia.Common.Models.Interfaces;
using Microsoft.Extensions.Logging;

namespace EldeTia.Common.Services;

public class DirectoryManifestService
{
    private readonly List<FileInfo> _manifestFiles;
    /// <summary>
    /// Keyed by the same FileInfo instances held in _manifestFiles; GetScriptItems looks entries up
    /// by full path rather than by key.
    /// </summary>
    private readonly Dictionary<FileInfo, List<IScriptItem>> _scriptItemDictionary = new();
    private static ILogger Logger = LogManager.GetCurrentClassLogger();
    private readonly DirectoryInfo _manifestDirectory;

    public DirectoryManifestService(DirectoryInfo manifestDirectory, string pattern)
    {
        _manifestDirectory = manifestDirectory;
        bool allFilesFlag = false;
        List<FileInfo> manifestFiles = [];

        // A null, empty, whitespace-only or exactly "*" pattern selects every top-level .mf file.
        if (string.IsNullOrWhiteSpace(pattern) || "*".Equals(pattern))
        {
            allFilesFlag = true;
            // all files
            foreach (string path in Directory.GetFiles(manifestDirectory.FullName, "*.mf", SearchOption.TopDirectoryOnly))
            {
                FileInfo fileInfo = new FileInfo(path);
                manifestFiles.Add(fileInfo);
            }
        }
        else
        {
            // The regex is tested against each full path from Directory.GetFiles, not just the
            // file name, so a pattern can also match directory parts; the list keeps the
            // enumeration order.
            var reg = new Regex(pattern);
            var foundFilesInDirectory = Directory.GetFiles(_manifestDirectory.FullName, "*.mf")
                .Where(path => reg.IsMatch(path))
                .ToList();
            foreach (string path in foundFilesInDirectory)
            {
                if (path.EndsWith(".mf", StringComparison.OrdinalIgnoreCase))
                {
                    // Path.Combine returns the second argument when it is rooted, so the full
                    // paths from GetFiles pass through unchanged.
                    FileInfo fileInfo = new FileInfo(Path.Combine(manifestDirectory.FullName, path));
                    manifestFiles.Add(fileInfo);
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(Path.Combine(manifestDirectory.FullName, path + ".mf"));
                    manifestFiles.Add(fileInfo);
                }
            }
        }

        _manifestFiles = allFilesFlag ? SortedByName(manifestFiles) : manifestFiles.ToList();
    }

    public DirectoryManifestService(DirectoryInfo manifestDirectory, IList<string> artifacts)
    {
        _manifestDirectory = manifestDirectory;
        bool allFilesFlag = false;
        List<FileInfo> manifestFiles = [];
        // Only the first entry is checked for "*"; if it matches, the remaining entries are
        // ignored, and an empty list makes First throw InvalidOperationException.
        if ("*".Equals(artifacts.First()))
        {
            allFilesFlag = true;
            // all files
            foreach (string path in Directory.GetFiles(manifestDirectory.FullName, "*.mf", SearchOption.TopDirectoryOnly))
            {
                FileInfo fileInfo = new FileInfo(path);
                manifestFiles.Add(fileInfo);
            }
        }
        else
        {
            foreach (string artifact in artifacts)
            {
                // Names are relative to the manifest directory and get ".mf" appended when
                // missing: "schema" becomes "<dir>/schema.mf", while "data.MF" is kept as is
                // because the check ignores case. Existence is not checked here.
                if (artifact.EndsWith(".mf", StringComparison.OrdinalIgnoreCase))
                {
                    FileInfo fileInfo = new FileInfo(Path.Combine(manifestDirectory.FullName, artifact));
                    manifestFiles.Add(fileInfo);
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(Path.Combine(manifestDirectory.FullName, artifact + ".mf"));
                    manifestFiles.Add(fileInfo);
                }
            }
        }

        _manifestFiles = allFilesFlag ? SortedByName(manifestFiles) : manifestFiles.ToList();
    }

    // Deterministic, culture-invariant sort used when a manifest directory is
    // discovered by whole-directory enumeration (the "*" case), so the order does not
    // depend on the OS enumeration order, which is not guaranteed and varies across
    // filesystems. Explicitly listed entries keep the order in which they were given.
    internal static List<FileInfo> SortedByName(IEnumerable<FileInfo> manifestFiles)
    {
        return manifestFiles
            .OrderBy(f => f.Name, StringComparer.InvariantCulture)
            .ToList();
    }

    public void InitializeScriptItems()
    {
        // A missing manifest or script file logs and throws, leaving the manifests read so far in
        // the dictionary; a second call throws ArgumentException from Add because the same
        // FileInfo keys are added again.
        foreach (var manifestFileInfo in _manifestFiles)
        {
            if (!manifestFileInfo.Exists)
            {
                Logger.LogError($"Manifest file not found: '{manifestFileInfo.FullName}'");
                throw new FileNotFoundException($"Manifest file not found: '{manifestFileInfo.FullName}'");
            }

            List<IScriptItem> scriptItems = new();

            using (var streamReader = new StreamReader(manifestFileInfo.FullName, System.Text.Encoding.UTF8))
            {
                string? manifestLine;
                while ((manifestLine = streamReader.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(manifestLine))
                    {
                        // Each non-blank line, after ManifestEntry.Normalize, is resolved against
                        // the manifest directory.
                        string filePath = Path.Combine(_manifestDirectory.FullName, ManifestEntry.Normalize(manifestLine));
                        if (File.Exists(filePath))
                        {
                            FileInfo fileInfo = new FileInfo(filePath);
                            // Context is the parent directory name plus the file name, so
                            // "<dir>/sql/a.sql" gives "sql/a.sql".
                            var scriptItem = new ScriptItem
                            {
                                FilePath = fileInfo.FullName,
                                Context = fileInfo.Directory?.Name + "/" + fileInfo.Name
                            };
                            scriptItems.Add(scriptItem);
                        }
                        else
                        {
                            Logger.LogError($"Script file not found: '{filePath}'");
                            throw new FileNotFoundException($"Script file not found: '{filePath}'");
                        }
                    }
                }
            }

            _scriptItemDictionary.Add(manifestFileInfo, scriptItems);
        }
    }

    public FileInfo[] GetManifestFiles()
    {
        return _manifestFiles.ToArray();
    }

    public List<IScriptItem> GetScriptItems(FileInfo fileInfo)
    {
        // Matches by full path ignoring case, so a new FileInfo for the same path finds the entry;
        // with no match, FirstOrDefault yields a default pair and the result is null.
        return _scriptItemDictionary.FirstOrDefault(kvp => kvp.Key.FullName.Equals(fileInfo.FullName, StringComparison.OrdinalIgnoreCase)).Value;
    }

}

/*
 * Reads a manifest text file line by line and turns each non-blank line, resolved against the
 * manifest's own directory, into a ScriptItem, keeping the manifest's order. GetScriptItems
 * returns nothing until InitializeScriptItems has run, and every run appends to the same list. A
 * missing manifest, a missing manifest directory or a missing listed script is logged and then
 * thrown as an exception.
 */
using EldeTia.Common.Logging;
using EldeTia.Common.Models;
using EldeTia.Common.Models.Interfaces;
using Microsoft.Extensions.Logging;

namespace EldeTia.Common.Services
{
    /// <summary>
    /// Service for file manifests for sorted script execution.
    /// </summary>
    public class FileManifestService
    {
        private readonly FileInfo _manifestFile;
        /// <summary>
        /// Filled in manifest order by InitializeScriptItems.
        /// </summary>
        private readonly List<IScriptItem> _scriptItemList = [];

        /// <summary>
        /// Constructor
        /// </summary>
        public FileManifestService(FileInfo manifestFile)
        {
            _manifestFile = manifestFile;
        }

        /// <summary>
        /// Initialize script items from the manifest
        /// </summary>
        public void InitializeScriptItems()
        {
            if (!_manifestFile.Exists)
            {
                Logger.LogError("Manifest file not found: '" + _manifestFile.FullName + "'");
                throw new FileNotFoundException("Manifest file not found: '" + _manifestFile.FullName + "'");
            }

            // Get the directory of the manifest file
            var directory = _manifestFile.DirectoryName;
            // DirectoryName is nullable, and Path.Combine below needs a base directory.
            if (directory == null)
            {
                Logger.LogError("Manifest file directory is null: '" + _manifestFile.FullName + "'");
                throw new DirectoryNotFoundException("Manifest directory not found for manifest: '" + _manifestFile.FullName + "'");
            }
            
            using var reader = new StreamReader(_manifestFile.FullName, System.Text.Encoding.UTF8);
            string? filePath;
            while ((filePath = reader.ReadLine()) != null)
            {
                // Blank and whitespace-only lines are skipped, so the manifest can contain
                // spacing.
                if (string.IsNullOrWhiteSpace(filePath)) continue;

                // If the normalized entry is a rooted path, Path.Combine returns it unchanged
                // instead of placing it under the manifest directory.
                var fullFilePath = Path.Combine(directory, ManifestEntry.Normalize(filePath));
                if (File.Exists(fullFilePath))
                {
                    var scriptFile = new FileInfo(fullFilePath);
                    // Context is the parent folder name plus the file name; for example,
                    // "/data/migrations/001_init.sql" gives "migrations/001_init.sql".
                    var item = new ScriptItem { FilePath = scriptFile.FullName, Context = $"{scriptFile.Directory?.Name}/{scriptFile.Name}" };
                    _scriptItemList.Add(item);
                }
                else
                {
                    Logger.LogError("Script file not found: '" + fullFilePath + "'");
                    // Reading stops at the first missing script, and any items already added stay
                    // in the list.
                    throw new FileNotFoundException("Script file not found: '" + fullFilePath + "'");
                }
            }
        }

        /// <summary>
        /// retrieve Script Items list
        /// </summary>
        public List<IScriptItem> GetScriptItems()
        {
            // Returns the live list rather than a copy, so callers see and share any changes to
            // it.
            return _scriptItemList;
        }

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    }
}

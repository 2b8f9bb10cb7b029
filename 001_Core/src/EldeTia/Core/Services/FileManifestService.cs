/*
 * Reads a UTF-8 manifest file in which each non-blank line is a script path relative to the
 * manifest's folder. It builds one ScriptItem per line, in file order. InitializeScriptItems must
 * run before GetScriptItems returns anything. Each call appends to the same list, so a second call
 * duplicates the entries.
 */
using Catel.Logging;
using EldeTia.Core.Models;
using EldeTia.Core.Models.Interfaces;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EldeTia.Core.Services
{
    public class FileManifestService
    {
        private static ILog Logger = LogManager.GetCurrentClassLogger();
        private readonly List<IScriptItem> _scriptItemList = new List<IScriptItem>();
        private readonly FileInfo _manifestFile;

        public FileManifestService(FileInfo manifestFile)
        {
            _manifestFile = manifestFile;
        }

        public void InitializeScriptItems()
        {            
            if(!_manifestFile.Exists)
            {
                Logger.Error($"Manifest file not found: '{_manifestFile.FullName}'");
                throw new FileNotFoundException($"Manifest file not found: '{_manifestFile.FullName}'");                
            }

            if(_manifestFile.DirectoryName == null)
            {
                Logger.Error($"Manifest file directory is null: '{_manifestFile.FullName}'");
                throw new DirectoryNotFoundException($"Manifest directory not found for manifest: '{_manifestFile.FullName}'");
            }
            
            using (var reader = new StreamReader(_manifestFile.FullName, Encoding.UTF8))
            {
                string? line;
                // Lines are not trimmed, so surrounding spaces stay part of the path.
                while((line = reader.ReadLine()) != null)
                {
                    if(string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // Path.Combine returns the line unchanged when the line is an absolute path.
                    var scriptPath = Path.Combine(_manifestFile.DirectoryName, line);
                    if(File.Exists(scriptPath))
                    {
                        var scriptFile = new FileInfo(scriptPath);
                        // For "/m/sql/a.sql", Context becomes "sql/a.sql".
                        var scriptItem = new ScriptItem() { FilePath = scriptFile.FullName, Context = scriptFile.Directory?.Name + "/" + scriptFile.Name };
                        _scriptItemList.Add(scriptItem);
                    }
                    else
                    {
                        Logger.Error($"Script file not found: '{scriptPath}'");
                        // Processing stops at the first missing script, but items added before it
                        // stay in the list.
                        throw new FileNotFoundException($"Script file not found: '{scriptPath}'");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the internal list itself, so changes made by the caller affect this service.
        /// </summary>
        public List<IScriptItem> GetScriptItems()
        {
            return _scriptItemList;
        }
    }
}

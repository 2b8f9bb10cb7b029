/*
 * Turns a list of script files into reversal scripts under a compensation directory, and records
 * each one in a manifest and optionally in an audit table. CreateReversalScripts reads each file's
 * metadata and takes one of three paths: static files are copied, custom files have their --SWITCH
 * markers flipped, and template-based files are generated from the live database through the
 * script service. A running sequence number orders the audit records across all three paths.
 * Template components that the first generation pass reports as not found are returned as deferred
 * items. CreatePostReversalScripts must be called afterwards to regenerate those items with a
 * different generation flag and audit them under the sequence number they were given earlier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.Core.Models.Interfaces;
using EldeTia.Data;
using EldeTia.Data.Model;
using EldeTia.Database;
using EldeTia.Database.DataScripter;
using EldeTia.Database.Model;
using EldeTia.Database.Provider;
using EldeTia.Database.Services;
using EldeTia.Database.Template;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Helper;
using EldeTia.Tools.Model;
using EldeTia.Tools.Providers;
using Microsoft.Extensions.Logging;

namespace EldeTia.Tools.Helpers
{
    public static class ScriptHelper
    {
        /// <summary>
        /// Shared by both methods to log missing metadata and components that are still not found.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Processes the items in list order and throws on the first file without metadata, so
        /// files written for earlier items stay on disk. Template items are skipped, and use no
        /// sequence number, when their template or script cannot be resolved. The returned list
        /// holds only template items whose component was not found.
        /// </summary>
        public static async Task<(Manifest manifest, List<DatabaseScriptItem> postReversalItems)> CreateReversalScripts(
            IScriptService scriptService, ITemplateProvider templateProvider, int auditId, Options options,
            List<IScriptItem> scriptItems, IConnectionProvider connectionProvider, string compensationDirectory,
            CancellationToken cancellationToken)
        {
            var manifest = new Manifest();
            var postReversalItems = new List<DatabaseScriptItem>();

            // Counts the scripts that were written, starting at 1 for the first. For example, if
            // the items are static, custom and then template, they get 1, 2 and 3.
            var sequence = 0;

            foreach (var scriptItem in scriptItems)
            {
                var scriptMetadata = ScriptMetadataHelper.GetScriptMetadata(scriptItem.FilePath);

                if (scriptMetadata == null)
                {
                    Logger.LogError($"Error: script '{scriptItem.FilePath}' does not contain metadata");

                    throw new ApplicationException($"Error: script '{scriptItem.FilePath}' does not contain metadata");
                }

                var fileInfo = new FileInfo(scriptItem.FilePath);

                // Static Scripts
                if (scriptMetadata.Static)
                {
                    if (string.IsNullOrWhiteSpace(scriptMetadata.Category))
                    {
                        // The default category also becomes the subfolder name under the
                        // compensation directory.
                        scriptMetadata.Category = "static";
                    }

                    var categoryPath = Path.Combine(compensationDirectory, scriptMetadata.Category);

                    if (!Directory.Exists(categoryPath))
                    {
                        Directory.CreateDirectory(categoryPath);
                    }

                    // Just copy file
                    File.Copy(fileInfo.FullName, Path.Combine(categoryPath, fileInfo.Name), true);

                    sequence++;

                    // A static script gets an audit record and a manifest entry only when auditing
                    // is on and the audit id is positive. Its sequence number is used up either
                    // way.
                    if (options.AuditEnabled && auditId > 0)
                    {
                        await AuditTableHelper.CreateAuditReversalRecord(auditId, Path.Combine(categoryPath, fileInfo.Name),
                            sequence, "static", connectionProvider, options);

                        manifest.ManifestItems.Add(new ManifestItem {Category = "static", FileName = fileInfo.Name});
                    }

                    continue;
                }

                // Custom Scripts
                if (scriptMetadata.Custom)
                {
                    if (string.IsNullOrWhiteSpace(scriptMetadata.Category))
                    {
                        scriptMetadata.Category = "custom";
                    }

                    var categoryPath = Path.Combine(compensationDirectory, scriptMetadata.Category);

                    if (!Directory.Exists(categoryPath))
                    {
                        Directory.CreateDirectory(categoryPath);
                    }

                    // Writes a reversal header, then copies the file line by line, switching lines
                    // that carry a --SWITCH marker at their start or end.
                    using (var writer = new SqlWriter())
                    {
                        writer.WriteLine("-- ================================ REVERSAL SCRIPT ================================");
                        writer.WriteLine(
                            $"-- Generated: {DateTime.UtcNow.ToString(CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern)}");
                        writer.WriteLine("-- =================================================================================");

                        foreach (var line in File.ReadAllLines(fileInfo.FullName))
                        {
                            // A line that both starts and ends with the marker takes this first
                            // branch only.
                            if (line.Trim().StartsWith("--SWITCH", StringComparison.OrdinalIgnoreCase))
                            {
                                // Removes the leading "--SWITCH" (8 characters) and moves it to
                                // the end of the line. For example, "  --SWITCH DROP TABLE T"
                                // becomes " DROP TABLE T--SWITCH", which turns a commented-out
                                // line into a live line. The search here ignores case, like the
                                // StartsWith check above, so a lower-case marker is found and
                                // removed as well.
                                var rawLine = line.Substring(line.IndexOf("--SWITCH", StringComparison.OrdinalIgnoreCase) + 8);

                                rawLine = rawLine + "--SWITCH";

                                writer.WriteRawLine(rawLine);
                            }
                            else if (line.Trim().EndsWith("--SWITCH", StringComparison.OrdinalIgnoreCase))
                            {
                                // Puts the marker into upper case wherever it occurs, then adds a
                                // new marker at the front, which turns a live line into a comment.
                                // For example, "DROP T --switch" becomes "--SWITCHDROP T
                                // --SWITCH".
                                Regex rg = new Regex("--SWITCH", RegexOptions.IgnoreCase);
                                var rawLine = "--SWITCH" + rg.Replace(line, "--SWITCH");
                                writer.WriteRawLine(rawLine);
                            }
                            else
                            {
                                writer.WriteRawLine(line);
                            }
                        }

                        await writer.WriteToFileAsync(Path.Combine(categoryPath, fileInfo.Name), cancellationToken);
                    }

                    sequence++;

                    // Unlike the static branch, this call has no check on the auditing option or
                    // the audit id.
                    await AuditTableHelper.CreateAuditReversalRecord(auditId, Path.Combine(categoryPath, fileInfo.Name),
                        sequence, scriptMetadata.Category, connectionProvider, options);

                    manifest.ManifestItems.Add(new ManifestItem
                        {Category = scriptMetadata.Category, FileName = fileInfo.Name});

                    continue;
                }

                // An unknown template skips the item silently: no file, no manifest entry and no
                // sequence number.
                var templateComponent = templateProvider.GetTemplateComponent(scriptMetadata.Template);

                if (templateComponent == null)
                {
                    continue;
                }

                var script = scriptService.CreateComponentScript(connectionProvider.GetDatabaseSession(),
                    templateComponent);

                if (script == null)
                {
                    continue;
                }

                var component = new Component(scriptMetadata.Category, scriptMetadata.Name)
                {
                    FileName = fileInfo.Name,
                    TemplateName = scriptMetadata.Template,
                    Variables = scriptMetadata.Variables
                };

                // The output path comes from the component's relative file name, while the
                // manifest entry further down records the source file's name.
                var path = Path.Combine(compensationDirectory, component.RelativeFileName);

                var relativeFileInfo = new FileInfo(path);

                // The pattern matches only a non-null directory that does not exist, so a path
                // with no directory part is left alone.
                if (relativeFileInfo.Directory is {Exists: false})
                {
                    Directory.CreateDirectory(relativeFileInfo.Directory.FullName);
                }

                bool notFound;

                using (var writer = new SqlWriter(scriptMetadata.Variables))
                {
                    using (var conn = await connectionProvider.GetConnectionAsync())
                    {
                        // Opens the connection only if the provider handed it over in some other
                        // state.
                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }

                        // Generates the script against the live database. The deferred pass
                        // repeats this call with its second flag set to true.
                        script.GenerateScript(writer, component, conn, true, false, true,
                            cancellationToken);
                    }

                    // Read before the file is written, so a not-found component still leaves a
                    // file at the path, which the deferred pass later replaces.
                    notFound = writer.ComponentNotFound;

                    await writer.WriteToFileAsync(path, cancellationToken);
                }

                // Incremented before the not-found check, so a deferred item keeps its place in
                // the order for its later audit record.
                sequence++;

                if (notFound)
                {
                    // Keeps everything the second pass needs to regenerate without reading the
                    // metadata again.
                    var item = new DatabaseScriptItem
                    {
                        Component = component,
                        ScriptMetadata = scriptMetadata,
                        FilePath = path,
                        Script = script,
                        Sequence = sequence
                    };

                    postReversalItems.Add(item);
                }
                else
                {
                    await AuditTableHelper.CreateAuditReversalRecord(auditId, path,
                        sequence, scriptMetadata.Category, connectionProvider, options);

                    manifest.ManifestItems.Add(new ManifestItem
                        {Category = scriptMetadata.Category, FileName = fileInfo.Name});
                }
            }

            return (manifest, postReversalItems);
        }

        /// <summary>
        /// Must run after CreateReversalScripts, using its returned list. Each item is regenerated.
        /// An item whose component is still not found is logged and gets no audit record. The
        /// others are audited when auditing is on; unlike the first pass, the audit id is not
        /// checked here.
        /// </summary>
        public static async Task CreatePostReversalScripts(IConnectionProvider connectionProvider,
            List<DatabaseScriptItem> postReversalItems, int auditId, Options options, CancellationToken cancellationToken)
        {
            foreach (var item in postReversalItems)
            {
                var fileInfo = new FileInfo(item.FilePath);

                if (fileInfo.Directory is {Exists: false})
                {
                    Directory.CreateDirectory(fileInfo.Directory.FullName);
                }

                if (fileInfo.Exists)
                {
                    // Removes the file from the first pass before the item is regenerated.
                    fileInfo.Delete();
                }

                bool notFound;

                await using (var writer = new SqlWriter(item.ScriptMetadata.Variables))
                {
                    using (var conn = await connectionProvider.GetConnectionAsync())
                    {
                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }

                        item.Script.GenerateScript(writer, item.Component, conn, true, true,
                            true, cancellationToken);
                    }

                    notFound = writer.ComponentNotFound;

                    // The file is written even when the component is still not found.
                    await writer.WriteToFileAsync(item.FilePath, cancellationToken);
                }

                if (notFound)
                {
                    Logger.LogError(
                        $"Post Reversal Script Component Not Found : {item.Component.Category} : {item.Component.Name}");
                    continue;
                }

                if (options.AuditEnabled)
                {
                    // Uses the sequence number stored in the first pass, so audit records can be
                    // out of insertion order relative to the records written in that pass.
                    await AuditTableHelper.CreateAuditReversalRecord(auditId, item.FilePath,
                        item.Sequence, item.ScriptMetadata.Category, connectionProvider, options);
                }
            }
        }
    }
}

/*
 * Turns a list of script items into either executed deployments or generated script files, with an
 * optional NuGet package built from them. DeployScripts first inflates data documents to SQL
 * against the target database and aborts the run if any fail. It then applies target-database
 * expressions and executes the items through the session. GenerateScripts and GeneratePackage both
 * go through CreateScripts, which writes one file per item into a working directory and returns
 * the items ordered by their rollback shift; CreateManifest then lists their relative paths.
 * Progress events are published on the given event namespace after each item.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EldeTia.Common;
using EldeTia.Common.Exceptions;
using EldeTia.Common.Extensions;
using EldeTia.Common.Logging;
using EldeTia.Common.Models;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Database.DataScripter;
using EldeTia.Database.DataScripter.Interfaces;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Foundation;
using EldeTia.Foundation.Database;
using EldeTia.Foundation.Database.Interfaces;
using EldeTia.PackageManager;
using EldeTia.Repository.Model;
using EldeTia.Templates;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;
using FluentResults;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Services
{
    public class DeploymentService : IDeploymentService
    {
        /// <summary>
        /// The service's own logger, used only when publishing a progress event fails; every other
        /// message goes to the logger passed into each call.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IScriptService _scriptService;
        private readonly IEventAggregatorService _eventAggregatorService;
        private readonly ITemplateProvider _templateProvider;
        private readonly IDataDocumentExpander _dataDocumentExpander;
        private readonly IDatabaseModelService _databaseModelService;


        /// <summary>
        /// The data document expander and database model service are optional and stay null when
        /// not supplied; they are handed on unchanged to DataDocumentScriptInflater in
        /// DeployScripts.
        /// </summary>
        public DeploymentService(IScriptService scriptService,
            IEventAggregatorService eventAggregatorService,
            ITemplateProvider templateProvider,
            ILogger<DeploymentService> logger,
            IDataDocumentExpander? dataDocumentExpander = null,
            IDatabaseModelService? databaseModelService = null)
        {
            _scriptService = scriptService;
            _eventAggregatorService = eventAggregatorService;
            _templateProvider = templateProvider;
            _logger = logger;
            _dataDocumentExpander = dataDocumentExpander;
            _databaseModelService = databaseModelService;
        }


        /// <summary>
        /// Runs in three stages: inflate data documents, rewrite target-database expressions on the
        /// items, then execute them through the session with a progress callback. The summary is
        /// written to the caller's logger before being returned.
        /// </summary>
        public DeploymentSummary DeployScripts(List<IScriptItem> scriptItems, IDatabaseSession databaseSession,
            CommitMode commitMode, ILogger logger, string eventNamespace, CancellationToken cancellationToken)
        {
            // Data documents are inflated to SQL against the target database before anything
            // is executed: a document that cannot be inflated holds the whole run back.
            var inflationErrors = DataDocumentScriptInflater.Inflate(scriptItems, _dataDocumentExpander, databaseSession, _databaseModelService, logger, cancellationToken);
            // Every inflation error is logged, not just the first, so one aborted run reports all
            // failing documents at once.
            if (inflationErrors.Count > 0)
            {
                foreach (var error in inflationErrors)
                {
                    logger.LogError("{Error}", error);
                }
                logger.LogError("Deployment aborted: {Count} data document(s) could not be inflated to SQL, so no scripts were executed", inflationErrors.Count);
                // The summary carries only the connection summary and the error flag, because
                // nothing was executed.
                return new DeploymentSummary(databaseSession.ConnectionSummary) { HasErrors = true };
            }

            // Must run before ExecuteScripts, because it changes the script items that the session
            // then executes.
            ScriptTargetDatabaseHelper.ApplyTargetDatabaseExpressions(scriptItems);

            // The callback runs for each progress step the session reports; a failure to publish
            // is caught and logged so it cannot interrupt execution.
            var summary = databaseSession.ExecuteScripts(scriptItems, commitMode, ExecutionType.Deploy, cancellationToken, () =>
            {
                // Notify any interested parties of progress made
                try
                {
                    _eventAggregatorService.PublishOnBackgroundThread(eventNamespace, new ProgressEvent());
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error publishing progress event");
                }
            }, logger);

            summary.Write(logger);
            return summary;
        }

        /// <summary>
        /// Returns false instead of throwing, so callers can return null when the output directory
        /// cannot be made. An existing directory counts as success.
        /// </summary>
        private static bool CreateDirectoryIfRequired(string path, ILogger logger)
        {
            try
            {
                var directoryInfo = new DirectoryInfo(path);
                if (!directoryInfo.Exists)
                {
                    Directory.CreateDirectory(directoryInfo.FullName);
                }
            }
            catch (Exception exception)
            {
                logger?.LogError("Failed to create directory for path: " + path + " : " + exception.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scripts are generated into a fresh temporary directory, not into outputDirectory; only
        /// the finished package is written to outputDirectory. Returns null when outputDirectory
        /// cannot be created, and returns the generated items without building a package if
        /// cancellation was requested.
        /// </summary>
        public List<DatabaseScriptItem> GeneratePackage(string outputDirectory, string packageId, string packageVersion, List<IScriptItem> scriptItems, IDatabaseSession databaseSession, string eventNamespace, ILogger logger, ScriptMode scriptMode, CancellationToken cancellationToken)
        {
            List<DatabaseScriptItem> items;
            // A new GUID-named folder under the system temp path, so concurrent runs never share a
            // working directory.
            var tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                // The output directory is checked before any scripts are generated, so no work is
                // done when the package has nowhere to go.
                if (!CreateDirectoryIfRequired(outputDirectory, logger))
                {
                    return null;
                }

                items = CreateScripts(scriptItems, databaseSession, tempDirectory, eventNamespace, logger, scriptMode, cancellationToken);
                // The manifest goes into the temporary directory before the cancellation check, so
                // it is in place for the package builder.
                CreateManifest(tempDirectory, items);

                if (cancellationToken.IsCancellationRequested)
                {
                    return items;
                }

                var packageBuilder = new PackageBuilder();
                // Packs the whole temporary directory, scripts and manifest together, into
                // outputDirectory.
                packageBuilder.CreateNuGetPackage(tempDirectory, packageId, packageVersion, outputDirectory, logger, databaseSession.ConnectionSummary);
            }
            finally
            {
                // The temporary directory is removed on every path, including early returns and
                // exceptions; a failed delete is swallowed so it cannot hide the method's own
                // result or exception.
                try
                {
                    Directory.Delete(tempDirectory, true);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            return items;
        }

        /// <summary>
        /// Writes one RelativePath per line, in list order, to manifest.mf; FileMode.Create
        /// replaces any existing manifest.
        /// </summary>
        private static void CreateManifest(string outputDirectory, List<DatabaseScriptItem> items)
        {
            var manifestBuilder = new StringBuilder();
            foreach (var item in items)
            {
                manifestBuilder.Append(item.RelativePath);
                manifestBuilder.Append(Environment.NewLine);
            }

            using var stream = new StreamWriter(new FileStream(Path.Combine(outputDirectory, "manifest.mf"), FileMode.Create, FileAccess.ReadWrite), Encoding.UTF8);
            stream.Write(manifestBuilder.ToString());
        }

        /// <summary>
        /// Writes scripts straight into outputDirectory. Unlike GeneratePackage, a cancelled run
        /// returns before the manifest is written, so no manifest lists a partial set.
        /// </summary>
        public List<DatabaseScriptItem> GenerateScripts(string outputDirectory, List<IScriptItem> scriptItems, IDatabaseSession databaseSession, string eventNamespace, ILogger logger, ScriptMode reversalMode, CancellationToken cancellationToken)
        {
            if (!CreateDirectoryIfRequired(outputDirectory, logger))
            {
                return null;
            }

            var items = CreateScripts(scriptItems, databaseSession, outputDirectory, eventNamespace, logger, reversalMode, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return items;
            }

            CreateManifest(outputDirectory, items);

            return items;
        }




        /// <summary>
        /// Regenerates a reversal script for a component that was not found in the database,
        /// overwriting the file CreateScripts wrote at the same path. Throws when the item has no
        /// script object.
        /// </summary>
        private static void CreateNotFoundReversalScripts(DatabaseScriptItem notFoundItem, IDatabaseSession databaseSession, ILogger logger, CancellationToken cancellationToken)
        {
            var outputFileInfo = new FileInfo(notFoundItem.FilePath);
            if (outputFileInfo.Directory is { Exists: false })
            {
                Directory.CreateDirectory(outputFileInfo.Directory.FullName);
            }

            // The earlier file is deleted first, so the output holds only the regenerated script.
            if (outputFileInfo.Exists)
            {
                outputFileInfo.Delete();
            }

            var script = notFoundItem.Script;
            if (script == null)
            {
                throw new InvalidOperationException("No script available to create a reversal for component : " + notFoundItem.Component.Category + " : " + notFoundItem.Component.Name);
            }
            bool componentNotFound;
            // The writer takes the variables from the item's metadata, as CreateScripts does for
            // the first attempt.
            using (var sqlWriter = new SqlWriter(notFoundItem.ScriptMetadata.Variables))
            {
                using (var connection = databaseSession.GetConnection())
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                    // Passes true for all three flags where CreateScripts passes deleteIfExists,
                    // false and addNotFound.
                    script.GenerateScript(sqlWriter, notFoundItem.Component, connection, true, true, true, cancellationToken);
                }
                // Read before WriteToFile and before the writer is disposed, so the flag reflects
                // this generation.
                componentNotFound = sqlWriter.ComponentNotFound;
                sqlWriter.WriteToFile(notFoundItem.FilePath);
            }

            // Reaching here with the flag still set means the second attempt found the component
            // no better, which is logged as an error.
            if (componentNotFound && logger != null)
            {
                logger.LogError("Unable to create reversal script for component : " + notFoundItem.Component.Category + " : " + notFoundItem.Component.Name);
            }
        }

        /// <summary>
        /// Handles each item by its metadata: static scripts are copied, custom scripts are copied
        /// with SWITCH markers flipped, and the rest are generated from their template against the
        /// open database. Items go to the start queue, the end queue or the main list by
        /// RollbackShift, and are joined at the end. Any exception is wrapped in a
        /// EldeTiaException.
        /// </summary>
        private List<DatabaseScriptItem> CreateScripts(List<IScriptItem> scriptItems, IDatabaseSession databaseSession, string workingDirectory, string eventNamespace, ILogger logger, ScriptMode scriptMode, CancellationToken cancellationToken)
        {
            logger?.LogInformation($"{scriptMode} scripts are being generated...");
            var startItems = new Queue<DatabaseScriptItem>();
            var endItems = new Queue<DatabaseScriptItem>();
            var items = new List<DatabaseScriptItem>();

            // Counter written into each item's Sequence; its value reflects the order in which the
            // items were processed.
            var sequence = 0;
            var item = "Snapshot";
            var addNotFound = false;
            var createDeleteScriptFirst = false;
            // Both reversal modes label output "Reversal", report components missing from the
            // database and ask for delete-first scripts; Snapshot mode does none of these.
            if(scriptMode == ScriptMode.Reversal || scriptMode == ScriptMode.InverseReversal)
            {
                item = "Reversal";
                addNotFound = true;
                createDeleteScriptFirst = true;
            }
            try
            {
                foreach (var scriptItem in scriptItems)
                {
                    // Cancellation stops the loop between items, and the items built so far are
                    // still ordered and returned.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var metadata = ScriptMetadataHelper.GetArtifactMetadata(scriptItem.FilePath);
                    if (metadata == null)
                    {
                        if (logger != null)
                        {
                            logger.LogError( "Error: script '" + scriptItem.FilePath + "' does not contain metadata");
                        }
                        // A script without metadata fails the whole run; the outer catch wraps
                        // this in a EldeTiaException.
                        throw new ApplicationException("Error: script '" + scriptItem.FilePath + "' does not contain metadata");
                    }

                    var fileInfo = new FileInfo(scriptItem.FilePath);
                    // Static scripts are copied as they are, with no database access.
                    if (metadata.Static)
                    {
                        // A file found on disk takes its category from its path, replacing the
                        // category in its metadata.
                        if (fileInfo.Exists)
                        {
                            metadata.Category = FileUtils.GetCategoryFromPath(scriptItem.FilePath);
                        }

                        // Falls back to "static" so the working subfolder and RelativePath never
                        // lack a category.
                        if (string.IsNullOrWhiteSpace(metadata.Category))
                        {
                            metadata.Category = "static";
                        }

                        var workingStaticDirectory = Path.Combine(workingDirectory, metadata.Category);
                        if (!Directory.Exists(workingStaticDirectory))
                        {
                            Directory.CreateDirectory(workingStaticDirectory);
                        }

                        if (logger != null)
                        {
                            logger.LogInformation( $"Adding {metadata.Category} {item.ToLowerInvariant()} script: {fileInfo.Name}");
                        }

                        var outputFilePath = Path.Combine(workingStaticDirectory, fileInfo.Name);
                        // Overwrites any file of the same name already copied into this category
                        // folder.
                        File.Copy(fileInfo.FullName, outputFilePath, true);

                        // Notify any interested parties of progress made
                        try
                        {
                            _eventAggregatorService.PublishOnBackgroundThread(eventNamespace, new ProgressEvent());
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error publishing progress event");
                        }

                        // Incremented before the item is built, so the first static item gets
                        // sequence 1.
                        sequence++;
                        var databaseScriptItem = new DatabaseScriptItem
                        {
                            Component = new SqlComponent(metadata.Category, metadata.Name, false) { FileName = fileInfo.Name, Variables = metadata.Variables },
                            FilePath = outputFilePath,
                            RelativePath = metadata.Category + "/" + fileInfo.Name,
                            ScriptMetadata = metadata,
                            Sequence = sequence
                        };
                        // The same three-way routing is repeated in every branch: "start" and
                        // "end" are compared without regard to case, and any other value, null
                        // included, puts the item in the main list.
                        if ("start".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        {
                            startItems.Enqueue(databaseScriptItem);
                        }
                        else if ("end".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        {
                            endItems.Enqueue(databaseScriptItem);
                        }
                        else
                        {
                            items.Add(databaseScriptItem);
                        }
                    }
                    else if (metadata.Custom)
                    {
                        // Custom scripts default to the "custom" folder when no category is given.
                        if (string.IsNullOrWhiteSpace(metadata.Category))
                        {
                            metadata.Category = "custom";
                        }

                        if (logger != null)
                        {
                            logger.LogInformation($"Adding {metadata.Category}  {item.ToLowerInvariant()} script: {fileInfo.Name}");
                        }

                        var workingCustomDirectory = Path.Combine(workingDirectory, metadata.Category);
                        if (!Directory.Exists(workingCustomDirectory))
                        {
                            Directory.CreateDirectory(workingCustomDirectory);
                        }

                        using (var sqlWriter = new SqlWriter())
                        {
                            sqlWriter.WriteLine("-- ================================ " + item.ToUpperInvariant() + " SCRIPT ================================");
                            // The timestamp uses the invariant universal sortable pattern, for
                            // example 2000-01-31 13:45:00Z, regardless of the machine's culture.
                            sqlWriter.WriteLine("-- Generated: " + DateTime.UtcNow.ToString(CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern));
                            sqlWriter.WriteLine("-- =================================================================================");

                            foreach (var line in File.ReadAllLines(fileInfo.FullName))
                            {
                                // A line beginning with the marker has the marker removed and
                                // appended at the end, making the line active SQL: "--SWITCH DROP
                                // TABLE t" becomes " DROP TABLE t--SWITCH".
                                if (line.Trim().StartsWith("--SWITCH", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The offset 8 is the length of "--SWITCH". The IndexOf is
                                    // case-insensitive like the StartsWith, so a lower-case
                                    // marker is found too.
                                    var modifiedLine = line.Substring(line.IndexOf("--SWITCH", StringComparison.OrdinalIgnoreCase) + 8);
                                    // The appended marker follows the SQL, so it is read as a
                                    // trailing comment.
                                    modifiedLine = modifiedLine + "--SWITCH";
                                    sqlWriter.WriteRawLine(modifiedLine);
                                }
                                else if (line.Trim().EndsWith("--SWITCH", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A line ending with the marker gets every marker rewritten in
                                    // upper case and one prepended, making the whole line a
                                    // comment: "DROP TABLE t --switch" becomes "--SWITCHDROP TABLE
                                    // t --SWITCH".
                                    var search = new Regex("--SWITCH", RegexOptions.IgnoreCase);
                                    var modifiedLine = "--SWITCH" + search.Replace(line, "--SWITCH");
                                    sqlWriter.WriteRawLine(modifiedLine);
                                }
                                else
                                {
                                    sqlWriter.WriteRawLine(line);
                                }
                            }

                            sqlWriter.WriteToFile(Path.Combine(workingCustomDirectory, fileInfo.Name));
                        }

                        // Here the item takes the current sequence value and the counter is
                        // advanced afterwards, after the progress event.
                        var databaseScriptItem = new DatabaseScriptItem
                        {
                            Component = new SqlComponent(metadata.Category, metadata.Name, false) { FileName = fileInfo.Name, Variables = metadata.Variables },
                            FilePath = Path.Combine(workingCustomDirectory, fileInfo.Name),
                            RelativePath = metadata.Category + "/" + fileInfo.Name,
                            ScriptMetadata = metadata,
                            Sequence = sequence
                        };

                        if ("start".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        {
                            startItems.Enqueue(databaseScriptItem);
                        }
                        else if ("end".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        {
                            endItems.Enqueue(databaseScriptItem);
                        }
                        else
                        {
                            items.Add(databaseScriptItem);
                        }

                        // Notify the scriptresult of progress made
                        try
                        {
                            _eventAggregatorService.PublishOnBackgroundThread(eventNamespace, new ProgressEvent());
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, ex.Message);
                        }
                        sequence++;
                    }
                    else
                    {
                        // Anything neither static nor custom is generated from its named template;
                        // a missing template is logged and the item is skipped without failing the
                        // run.
                        var template = GetTemplateComponent(metadata.Template);

                        if (template != null)
                        {
                            // For a reversal, a data document's rows are taken from its inverted
                            // changeset rather than read back from the database.
                            var changeset = addNotFound ? ChangesetInverter.ChangesetIn(scriptItem.FilePath) : null;
                            // In reversal modes a data document with a changeset is scripted from
                            // the inverted changeset through CreateUncachedScript; otherwise the
                            // script comes from GetScript. A null script skips the item without
                            // logging.
                            var script = changeset != null ? _scriptService.CreateUncachedScript(databaseSession, template) : _scriptService.GetScript(databaseSession, template);
                            if (script != null)
                            {
                                if (changeset != null)
                                {
                                    script.RowDataSource = new ChangesetRowDataSource(
                                        ChangesetInverter.Invert(changeset),
                                        isInverted: false,
                                        schemaHost: template as DataTemplate);
                                }

                                // Data documents are written out under a .sql name; other files
                                // keep their name.
                                var scriptFileName = DataDocumentArtifact.IsDataDocument(fileInfo.Name)
                                    ? Path.ChangeExtension(fileInfo.Name, ".sql")
                                    : fileInfo.Name;
                                var component = new SqlComponent(metadata.Category, metadata.Name, false) { FileName = scriptFileName, TemplateName = metadata.Template, Variables = metadata.Variables };
                                // The path comes from the component's RelativeFileName, so a
                                // template-generated file can land in a subfolder that has to be
                                // created first.
                                var outputFilePath = Path.Combine(workingDirectory, component.RelativeFileName);
                                var outputFileInfo = new FileInfo(outputFilePath);
                                if (outputFileInfo.Directory is { Exists: false })
                                {
                                    Directory.CreateDirectory(outputFileInfo.Directory.FullName);
                                }

                                if (logger != null)
                                {
                                    logger.LogInformation( $"Adding {metadata.Category} {item.ToLowerInvariant()} script: {fileInfo.Name}");
                                }

                                bool componentNotFound;

                                // Delete-first output is requested only in reversal modes and only
                                // when the rows do not come from a changeset.
                                var deleteIfExists = createDeleteScriptFirst && changeset == null;
                                using (var sqlWriter = new SqlWriter(metadata.Variables))
                                {
                                    using (var connection = databaseSession.GetConnection())
                                    {
                                        if (connection.State != ConnectionState.Open)
                                        {
                                            connection.Open();
                                        }
                                        script.GenerateScript(sqlWriter, component, connection, deleteIfExists, false, addNotFound, cancellationToken);
                                    }
                                    // Captured before the writer is disposed; it decides whether a
                                    // second, delete-oriented script is generated below.
                                    componentNotFound = sqlWriter.ComponentNotFound;
                                    sqlWriter.WriteToFile(outputFilePath);
                                }

                                sequence++;
                                var databaseScriptItem = new DatabaseScriptItem
                                {
                                    Component = component,
                                    ScriptMetadata = metadata,
                                    FilePath = outputFilePath,
                                    RelativePath = metadata.Category + "/" + scriptFileName,
                                    Sequence = sequence,
                                    NotFound = componentNotFound,
                                    Script = script
                                };
                                if ("start".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                                {
                                    startItems.Enqueue(databaseScriptItem);
                                }
                                else if ("end".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                                {
                                    endItems.Enqueue(databaseScriptItem);
                                }
                                else
                                {
                                    items.Add(databaseScriptItem);
                                }

                                // A missing component still has its item added;
                                // CreateNotFoundReversalScripts then rewrites its file in place.
                                if (componentNotFound)
                                {
                                    if (logger != null)
                                    {
                                        logger.LogInformation( $"Component {metadata.Category} : {fileInfo.Name} does not exist in the database - a delete script will be created for the {item.ToLowerInvariant()}.");

                                    }
                                    CreateNotFoundReversalScripts(databaseScriptItem, databaseSession, logger, cancellationToken);
                                }

                                // Notify the scriptresult of progress made
                                try
                                {
                                    _eventAggregatorService.PublishOnBackgroundThread(eventNamespace, new ProgressEvent());
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Error publishing progress event");
                                }
                            }
                        }
                        else if (logger != null)
                        {
                            // A template that cannot be found is only logged; the loop carries on
                            // with the next item.
                            logger.LogError( "Error: no template found for '" + metadata.Template + "'");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Every failure, including the missing-metadata exception and a failure from
                // CreateNotFoundReversalScripts, ends the run wrapped in one EldeTiaException
                // whose message names the mode.
                logger?.LogError( "Failure: " + exception.Message);
                throw new EldeTiaException("Failed to generate " + item.ToLowerInvariant() + " script", exception);
            }

            // Final order: start items in arrival order, then the main list, then end items. With
            // end items queued A then B, Snapshot and Reversal modes give B, A and InverseReversal
            // gives A, B.
            var results = new List<DatabaseScriptItem>();
            while (startItems.Count > 0)
            {
                results.Add(startItems.Dequeue());
            }

            foreach (var resultItem in items)
            {
                results.Add(resultItem);
            }

            if (scriptMode != ScriptMode.InverseReversal)
            {
                foreach (var resultItem in endItems.Reverse())
                {
                    results.Add(resultItem);
                }
            }
            else
            {
                foreach (var resultItem in endItems)
                {
                    results.Add(resultItem);
                }
            }

            if (logger != null)
            {
                logger.LogInformation("Finished generating " + item.ToLowerInvariant() + " scripts");
            }

            return results;
        }

        /// <summary>
        /// Looks the template up by name through the template provider; a null result makes
        /// CreateScripts log an error and skip the item.
        /// </summary>
        private IEldeTiaTemplate GetTemplateComponent(string template)
        {
            var templateComponent = _templateProvider.GetTemplateComponent(template);
            return templateComponent;
        }
    }
}

/*
 * Turns a list of script items into one of three things: executed statements against a database
 * session, a NuGet package, or a folder of snapshot or reversal scripts. DeployScripts first
 * inflates data documents through DataDocumentScriptInflater and aborts if any inflation fails. It
 * then applies target-database expressions and hands the list to the session. GeneratePackage and
 * GenerateScripts both rely on CreateScripts, which classifies each item by its metadata as
 * static, custom or template-based, writes one file per item under a working folder, and returns
 * the items in emit order. Progress events are published to the caller's event namespace, and
 * errors from publishing are logged and swallowed. Scripts that cannot be created are collected as
 * messages into a caller-supplied collection rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EldeTia.Common.Exceptions;
using EldeTia.Common.Extensions;
using EldeTia.Common.Models.Interfaces;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Utils;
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
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Services
{
    /// <summary>
    /// Holds only injected collaborators in fields; the queues, the sequence counter and the
    /// failure lists of a run are all locals of each call.
    /// </summary>
    public class DeploymentService : IDeploymentService
    {
        /// <summary>
        /// This is the service's own logger, used only to record errors from publishing progress
        /// events; each run's messages go to the logger passed into the public methods instead.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IScriptService _scriptService;
        private readonly IEventAggregatorService _eventAggregatorService;
        private readonly ITemplateProvider _templateProvider;
        /// <summary>
        /// Optional, and handed as-is to DataDocumentScriptInflater.Inflate, so it may reach the
        /// inflater as null when none was supplied.
        /// </summary>
        private readonly IDataDocumentExpander _dataDocumentExpander;
        private readonly IDatabaseModelService _databaseModelService;

        /// <summary>
        /// The last two dependencies default to null, so callers without data-document support can
        /// still construct the service.
        /// </summary>
        public DeploymentService(
            IScriptService scriptService,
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
        /// Inflates the data documents among the deploy entries to SQL and then executes the scripts.
        /// If any data document cannot be inflated, no scripts are executed.
        /// </summary>
        public DeploymentSummary DeployScripts(List<IScriptItem> scriptItems, IDatabaseSession databaseSession, CommitMode commitMode, ILogger logger, string eventNamespace, CancellationToken cancellationToken, int statementTimeout = -1)
        {
            // Inflation happens before anything is executed, so a document that cannot be turned
            // into SQL leaves the target database untouched; any entry in the returned collection
            // stops the deployment.
            var inflateErrors = DataDocumentScriptInflater.Inflate(
                scriptItems, _dataDocumentExpander, databaseSession, _databaseModelService,
                logger, cancellationToken);
            if (inflateErrors.Count > 0)
            {
                foreach (var inflateError in inflateErrors)
                {
                    logger.LogError("{Error}", inflateError);
                }
                logger.LogError("Deployment aborted: {Count} data document(s) could not be inflated to SQL, so no scripts were executed", inflateErrors.Count);
                // No script has run at this point, so the summary carries only the connection
                // summary and the error flag.
                return new DeploymentSummary(databaseSession.ConnectionSummary) { HasErrors = true };
            }

            // Applied to the same list that ExecuteScripts receives next, so the expressions are
            // in place before any statement runs.
            EldeTia.Database.Helper.ScriptTargetDatabaseHelper.ApplyTargetDatabaseExpressions(scriptItems);
            const ExecutionType executionType = ExecutionType.ExecuteScalar;
            // The lambda is the progress hook handed to the session; a failure to publish is
            // logged on the service logger and kept from propagating into the script execution.
            var result = databaseSession.ExecuteScripts(
                scriptItems, commitMode, executionType, cancellationToken,
                () =>
                {
                    try
                    {
                        _eventAggregatorService.PublishOnBackgroundThread(eventNamespace, new ProgressEvent());
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error publishing progress event");
                    }
                },
                logger, statementTimeout);

            // The session's result is written to the run's logger before it is returned, including
            // when it reports errors.
            result.Write(logger);
            return result;
        }

        /// <summary>
        /// Returns true when the folder exists afterwards, whether it was created now or was
        /// already present; any exception is logged (when a logger is given) and turned into false,
        /// so callers can record a failure instead of throwing.
        /// </summary>
        private static bool CreateDirectoryIfRequired(string path, ILogger? logger)
        {
            try
            {
                var directory = new DirectoryInfo(path);
                if (!directory.Exists)
                {
                    Directory.CreateDirectory(directory.FullName);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError("Failed to create directory for path: " + path + " : " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Stages scripts in a new temporary folder, writes a manifest there and packs that folder
        /// into outputDirectory. The return value tells the outcomes apart: null when the output
        /// folder cannot be created, an empty list when any script failed (nothing is packed), and
        /// the items without a package when cancellation was requested. An exception from
        /// CreateScripts propagates after the temporary folder is removed.
        /// </summary>
        public List<DatabaseScriptItem> GeneratePackage(string outputDirectory, string packageId, string packageVersion, List<IScriptItem> scriptItems, IDatabaseSession databaseSession, string eventNamespace, ILogger logger, ScriptMode scriptMode, CancellationToken cancellationToken, ICollection<string>? failures = null)
        {
            // Generate temp directory
            var tempDirPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Stays null if the try block exits through an exception, although in that case the
            // exception propagates and this value is never returned.
            List<DatabaseScriptItem>? resultItems = null;

            try
            {
                // Create the directories
                if (!CreateDirectoryIfRequired(outputDirectory, logger))
                {
                    failures?.Add($"The folder '{outputDirectory}' could not be created");
                    return null;
                }

                var failed = new List<string>();
                // Failures are gathered into a local list first, so the decision below can forward
                // them through Report before deciding not to pack.
                resultItems = CreateScripts(scriptItems, databaseSession, tempDirPath, eventNamespace, logger, scriptMode, cancellationToken, failed);

                // A script that could not be written must stop the pack
                if (failed.Count > 0)
                {
                    Report(failed, failures);
                    logger.LogError("No package was written: {Count} script(s) could not be created", failed.Count);
                    return new List<DatabaseScriptItem>();
                }

                // The manifest lands in the staging folder, so it is packed together with the
                // scripts.
                CreateManifest(tempDirPath, resultItems);

                // Cancelled: the part-written scripts must not be packaged
                if (cancellationToken.IsCancellationRequested)
                {
                    return resultItems;
                }

                var packageBuilder = new PackageBuilder();
                // Packs the whole staging folder; the connection summary is passed along with the
                // package identity and the output location.
                packageBuilder.CreateNuGetPackage(tempDirPath, packageId, packageVersion, outputDirectory, logger, databaseSession.ConnectionSummary);
            }
            finally
            {
                try
                {
                    // Recursive delete of the staging folder; any error is ignored so the cleanup
                    // can never replace the result or the exception of the try block.
                    Directory.Delete(tempDirPath, true);
                }
                catch (Exception)
                {
                    // do nothing
                }
            }

            return resultItems;
        }

        /// <summary>
        /// Writes manifest.mf with one RelativePath per item, each followed by Environment.NewLine,
        /// in the order the list is given. For example, items "static/a.sql" and "tables/b.sql"
        /// produce two lines in that order. FileMode.Create replaces an existing manifest, and
        /// StreamWriter with Encoding.UTF8 writes a byte order mark at the start.
        /// </summary>
        private static void CreateManifest(string outputDirectory, List<DatabaseScriptItem> items)
        {
            var builder = new StringBuilder();
            foreach (var scriptItem in items)
            {
                builder.Append(scriptItem.RelativePath);
                builder.Append(Environment.NewLine);
            }

            using var writer = new StreamWriter(new FileStream(Path.Combine(outputDirectory, "manifest.mf"), FileMode.Create, FileAccess.ReadWrite), Encoding.UTF8);
            writer.Write(builder.ToString());
        }

        /// <summary>
        /// Generate script files - used both for snapshots and for reversals.
        /// </summary>
        /// <param name="outputDirectory">Where the scripts are written</param>
        /// <param name="scriptItems">Items to create scripts for - static file or script name</param>
        /// <param name="databaseSession">The source database</param>
        /// <param name="eventNamespace">Progress event namespace</param>
        /// <param name="logger">the logger</param>
        /// <param name="reversalMode">Snapshot, Reversal or InverseReversal</param>
        /// <param name="cancellationToken">To abort in flight</param>
        /// <param name="failures">Component scripts that could not be created, so the caller can fail the subcommand</param>
        public List<DatabaseScriptItem> GenerateScripts(string outputDirectory, List<IScriptItem> scriptItems, IDatabaseSession databaseSession, string eventNamespace, ILogger logger, ScriptMode reversalMode, CancellationToken cancellationToken, ICollection<string>? failures = null)
        {
            // A folder we had to create is removed again when a reversal cannot be completed
            var ownsDirectory = !Directory.Exists(outputDirectory);
            // ownsDirectory is captured before this call, because after it the folder always
            // exists and the check could no longer tell a new folder from an existing one.
            if (!CreateDirectoryIfRequired(outputDirectory, logger))
            {
                failures?.Add($"The folder '{outputDirectory}' could not be created");
                return null;
            }

            // Both reversal modes are treated alike here; CreateScripts differs only in the order
            // in which it emits tail-out items for InverseReversal.
            var isReversal = reversalMode == ScriptMode.Reversal || reversalMode == ScriptMode.InverseReversal;
            var failed = new List<string>();
            List<DatabaseScriptItem> result;
            try
            {
                // Failures are gathered locally so they can be forwarded to the caller through
                // Report after the keep-or-discard decision below.
                result = CreateScripts(scriptItems, databaseSession, outputDirectory, eventNamespace, logger, reversalMode, cancellationToken, failed);
            }
            catch
            {
                // On an exception, only a reversal cleans up, and only a folder this call created;
                // a snapshot keeps its partial output. The bare throw rethrows the
                // EldeTiaException from CreateScripts unchanged.
                if (isReversal && ownsDirectory)
                {
                    DeleteQuietly(outputDirectory);
                }
                throw;
            }

            // Only a reversal is promised to be complete. A snapshot's failures go to the
            // caller to report but its output is kept.
            Report(failed, failures);
            // Any failed script, even one out of many, discards the entire reversal output.
            if (isReversal && failed.Count > 0)
            {
                if (ownsDirectory)
                {
                    DeleteQuietly(outputDirectory);
                }
                else
                {
                    // The folder existed before this call, so only the files listed in result are
                    // removed; unrelated content stays. Items that failed never reached result, so
                    // they have no files to delete here.
                    RemoveWritten(outputDirectory, result);
                }

                if (logger != null)
                {
                    logger.LogError("No reversal scripts were kept: {Count} script(s) could not be created", failed.Count);
                }
                // An empty list tells the caller that nothing was kept; the failure messages have
                // already been handed back through Report.
                return new List<DatabaseScriptItem>();
            }

            // Cancelled: no manifest is written over a part-written directory
            if (cancellationToken.IsCancellationRequested)
            {
                // Returns the items written before cancellation, without a manifest; for a
                // reversal these files are kept.
                return result;
            }

            CreateManifest(outputDirectory, result);
            return result;
        }

        /// <summary>
        /// Hands the failed component scripts back to the caller.
        /// </summary>
        private static void Report(List<string> failed, ICollection<string> failures)
        {
            // A null collection means the caller asked for no failure list, so the gathered
            // messages are dropped; they were already logged where they arose.
            if (failures == null)
            {
                return;
            }

            foreach (var id in failed)
            {
                failures.Add(id);
            }
        }

        /// <summary>
        /// Removes the written scripts from a folder that already existed, and the folders
        /// beneath it that are left empty - never the root itself.
        /// </summary>
        private static void RemoveWritten(string outputDirectory, List<DatabaseScriptItem> items)
        {
            // Normalising the root lets it be compared with each file's full parent path even when
            // outputDirectory is relative.
            var root = Path.GetFullPath(outputDirectory);

            foreach (var item in items)
            {
                try
                {
                    if (File.Exists(item.FilePath))
                    {
                        File.Delete(item.FilePath);
                    }

                    // Only a file's immediate parent is checked. For example, deleting
                    // root/tables/x.sql removes root/tables if nothing else remains in it, but an
                    // empty grandparent is left. The root is never removed; the comparison ignores
                    // case.
                    var directory = Path.GetDirectoryName(Path.GetFullPath(item.FilePath));
                    if (directory != null
                        && !string.Equals(directory, root, StringComparison.OrdinalIgnoreCase)
                        && Directory.Exists(directory)
                        && !Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        Directory.Delete(directory);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Deletes a directory we created, with everything in it.
        /// </summary>
        private static void DeleteQuietly(string directory)
        {
            try
            {
                // Checked first so a folder that is already gone is a no-op; other failures are
                // swallowed by the two catches below.
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Regenerates an item's script into its own FilePath, passing true for all three
        /// generation flags. CreateScripts calls this after a first pass that reported the
        /// component as missing from the database. A null Script throws InvalidOperationException;
        /// because the call is made inside CreateScripts' loop, that exception reaches callers
        /// wrapped as an EldeTiaException.
        /// </summary>
        private static void CreateNotFoundReversalScripts(DatabaseScriptItem notFoundItem, IDatabaseSession databaseSession, ILogger logger, CancellationToken cancellationToken)
        {
            var writeFile = new FileInfo(notFoundItem.FilePath);

            // The folder normally exists from the first pass, but it is created again when missing
            // so the write below has somewhere to go.
            if (writeFile.Directory != null && !writeFile.Directory.Exists)
            {
                Directory.CreateDirectory(writeFile.Directory.FullName);
            }

            // Remove the existing file
            if (writeFile.Exists)
            {
                // The file from the first pass is removed before it is regenerated at the same
                // path.
                writeFile.Delete();
            }

            var script = notFoundItem.Script;
            if (script == null)
            {
                throw new InvalidOperationException(
                    "No script available to create a reversal for component : "
                    + notFoundItem.Component.Category + " : " + notFoundItem.Component.Name);
            }

            bool notFound;
            // The writer is built with the item's metadata variables, the same ones the first pass
            // used.
            using (var sessionWriter = new SqlWriter(notFoundItem.ScriptMetadata.Variables))
            {
                using (var conn = databaseSession.GetConnection())
                {
                    // The session's connection may already be open, so it is opened only when
                    // needed; the using block disposes it before the file is written.
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();
                    }
                    script.GenerateScript(sessionWriter, notFoundItem.Component, conn, true, true, true, cancellationToken);
                }

                // ComponentNotFound is read while the writer is still alive, because it is
                // disposed at the end of this block.
                notFound = sessionWriter.ComponentNotFound;
                sessionWriter.WriteToFile(notFoundItem.FilePath);
            }

            // A component that is still missing is only logged; the file is written anyway and
            // nothing is added to the failure list.
            if (notFound && logger != null)
            {
                logger.LogError("Unable to create reversal script for component : " + notFoundItem.Component.Category + " : " + notFoundItem.Component.Name);
            }
        }

        /// <summary>
        /// Produces one output file per item under workingDirectory and returns the items in emit
        /// order: lead-ins, then the body, then tail-outs. Missing metadata and any other exception
        /// in the loop end the run with an EldeTiaException. A missing template or scripter is
        /// instead recorded in failures, and the loop moves on to the next item.
        /// </summary>
        private List<DatabaseScriptItem> CreateScripts(List<IScriptItem> scriptItems, IDatabaseSession databaseSession, string workingDirectory, string eventNamespace, ILogger logger, ScriptMode scriptMode, CancellationToken cancellationToken, ICollection<string> failures)
        {
            if (logger != null)
            {
                logger.LogInformation($"{scriptMode} scripts are being generated...");
            }

            // Items whose RollbackShift is "start" queue in pre, those with "end" queue in post,
            // and all others go to result; the three are joined after the loop.
            var pre = new Queue<DatabaseScriptItem>();
            var post = new Queue<DatabaseScriptItem>();
            var result = new List<DatabaseScriptItem>();
            var sequence = 0;
            // Used in log lines, in failure messages and in the header of custom scripts, in lower
            // case or upper case as each use needs.
            var scriptType = "Snapshot";
            var isReversal = false;
            // generatesReversal stays tied to the mode, while whether a staged changeset exists is
            // decided per item below.
            var generatesReversal = false;

            if (scriptMode == ScriptMode.Reversal || scriptMode == ScriptMode.InverseReversal)
            {
                scriptType = "Reversal";
                isReversal = true;
                generatesReversal = true;
            }

            try
            {
                foreach (var scriptItem in scriptItems)
                {
                    // Cancellation is checked only between items; breaking out still runs the
                    // ordering step below, so the caller gets the items finished so far.
                    if (cancellationToken.IsCancellationRequested) break;

                    var metadata = ScriptMetadataHelper.GetArtifactMetadata(scriptItem.FilePath);

                    if (metadata == null)
                    {
                        if (logger != null)
                        {
                            logger.LogError("Error: script '" + scriptItem.FilePath + "' does not contain metadata");
                        }

                        // This throw and any other exception in the loop are rewrapped below as a
                        // EldeTiaException, with the original exception as the inner exception.
                        throw new ApplicationException("Error: script '" + scriptItem.FilePath + "' does not contain metadata");
                    }

                    var scriptInfo = new FileInfo(scriptItem.FilePath);

                    IEldeTiaTemplate templateComponent;
                    // A static script is copied unchanged into its category folder.
                    if (metadata.Static)
                    {
                        if (scriptInfo.Exists)
                        {
                            // The category is taken from the file's path only when the file
                            // exists; otherwise the metadata's own category is kept, and "static"
                            // is the fallback when neither gives one.
                            metadata.Category = FileUtils.GetCategoryFromPath(scriptItem.FilePath);
                        }

                        if (string.IsNullOrWhiteSpace(metadata.Category))
                        {
                            metadata.Category = "static";
                        }

                        var writeToDirectory = ContainedPath.Combine(workingDirectory, metadata.Category, "the category of script '" + scriptItem.FilePath + "'");
                        if (!Directory.Exists(writeToDirectory))
                        {
                            Directory.CreateDirectory(writeToDirectory);
                        }

                        if (logger != null)
                        {
                            logger.LogInformation($"Adding {metadata.Category} {scriptType.ToLowerInvariant()} script: {scriptInfo.Name}");
                        }

                        var destinationPath = Path.Combine(writeToDirectory, scriptInfo.Name);
                        // Overwrite is allowed, so a rerun into an existing folder replaces the
                        // earlier copy.
                        File.Copy(scriptInfo.FullName, destinationPath, true);

                        try
                        {
                            _eventAggregatorService.PublishOnBackgroundThread(eventNamespace, new ProgressEvent());
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error publishing progress event");
                        }

                        // The counter is incremented before the item is built, so the first static
                        // item gets sequence 1.
                        sequence++;

                        var item = new DatabaseScriptItem
                        {
                            Component = new SqlComponent(metadata.Category, metadata.Name, false)
                            {
                                FileName = scriptInfo.Name,
                                Variables = metadata.Variables
                            },
                            FilePath = destinationPath,
                            RelativePath = metadata.Category + "/" + scriptInfo.Name,
                            ScriptMetadata = metadata,
                            Sequence = sequence
                        };
                        // RollbackShift is compared ignoring case; null or any other value puts
                        // the item in the body.
                        if ("start".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        {
                            pre.Enqueue(item);
                        }
                        else if ("end".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        {
                            post.Enqueue(item);
                        }
                        else
                        {
                            result.Add(item);
                        }
                    }
                    else if (metadata.Custom)
                    {
                        // A custom script is rewritten with a generated header, and lines carrying
                        // the --SWITCH marker are toggled between active and commented.
                        if (string.IsNullOrWhiteSpace(metadata.Category))
                        {
                            metadata.Category = "custom";
                        }

                        if (logger != null)
                        {
                            logger.LogInformation($"Adding {metadata.Category}  {scriptType.ToLowerInvariant()} script: {scriptInfo.Name}");
                        }

                        var writeToDirectory = ContainedPath.Combine(workingDirectory, metadata.Category, "the category of script '" + scriptItem.FilePath + "'");
                        if (!Directory.Exists(writeToDirectory))
                        {
                            Directory.CreateDirectory(writeToDirectory);
                        }

                        using (var sessionWriter = new SqlWriter())
                        {
                            sessionWriter.WriteLine("-- ================================ " + scriptType.ToUpperInvariant() + " SCRIPT ================================");
                            // The timestamp is UTC in the invariant universal sortable pattern, so
                            // two generations of the same script differ in this header line.
                            sessionWriter.WriteLine("-- Generated: " + DateTime.UtcNow.ToString(CultureInfo.InvariantCulture.DateTimeFormat.UniversalSortableDateTimePattern));
                            sessionWriter.WriteLine("-- =================================================================================");

                            var lines = File.ReadAllLines(scriptInfo.FullName);
                            foreach (var line in lines)
                            {
                                // A line that starts with the marker is activated. For example, "
                                // --SWITCH select 1" keeps the text after the 8-character marker,
                                // " select 1", and appends the marker, giving " select 1--SWITCH".
                                // Matching ignores case, and the marker added back is always upper
                                // case.
                                if (line.Trim().StartsWith("--SWITCH", StringComparison.OrdinalIgnoreCase))
                                {
                                    var switchedLine = line.Substring(line.IndexOf("--SWITCH", StringComparison.OrdinalIgnoreCase) + 8);
                                    switchedLine += "--SWITCH";
                                    sessionWriter.WriteRawLine(switchedLine);
                                }
                                else if (line.Trim().EndsWith("--SWITCH", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A line that ends with the marker is commented out by
                                    // prefixing the marker. For example, "select 1 --SWITCH"
                                    // becomes "--SWITCHselect 1 --SWITCH", which SQL then reads as
                                    // a comment line.
                                    var regex = new Regex("--SWITCH", RegexOptions.IgnoreCase);
                                    var switchedLine = "--SWITCH" + regex.Replace(line, "--SWITCH");
                                    sessionWriter.WriteRawLine(switchedLine);
                                }
                                else
                                {
                                    sessionWriter.WriteRawLine(line);
                                }
                            }
                            // The rewritten text goes to the category folder under the source
                            // file's name, which is also the FilePath the item records.
                            sessionWriter.WriteToFile(Path.Combine(writeToDirectory, scriptInfo.Name));
                        }

                        // Add all the script items for the package manifest
                        var item = new DatabaseScriptItem
                        {
                            Component = new SqlComponent(metadata.Category, metadata.Name, false)
                            {
                                FileName = scriptInfo.Name,
                                Variables = metadata.Variables
                            },
                            FilePath = Path.Combine(writeToDirectory, scriptInfo.Name),
                            RelativePath = metadata.Category + "/" + scriptInfo.Name,
                            ScriptMetadata = metadata,
                            Sequence = sequence
                        };
                        if ("start".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        {
                            pre.Enqueue(item);
                        }
                        else if ("end".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                        {
                            post.Enqueue(item);
                        }
                        else
                        {
                            result.Add(item);
                        }

                        try
                        {
                            _eventAggregatorService.PublishOnBackgroundThread(eventNamespace, new ProgressEvent());
                        }
                        catch (Exception ex)
                        {
                            // Unlike the other branches, this one logs only the exception's own
                            // message.
                            _logger.LogError(ex, ex.Message);
                        }

                        sequence++;
                    }
                    else
                    {
                        // Template based script - either script or reverse
                        // get a script generator.
                        templateComponent = GetTemplateComponent(metadata.Template);
                        if (templateComponent != null)
                        {
                            // Only reversals consult ChangesetInverter.ChangesetIn; a non-null
                            // result changes both how the script is obtained and where its row
                            // data comes from.
                            var stagedDoc = isReversal
                                ? ChangesetInverter.ChangesetIn(scriptItem.FilePath)
                                : null;
                            // With a staged changeset, the script comes from CreateUncachedScript,
                            // and that instance receives the RowDataSource assignment below;
                            // otherwise it comes from GetScript.
                            var databaseScript = stagedDoc == null
                                ? _scriptService.GetScript(databaseSession, templateComponent)
                                : _scriptService.CreateUncachedScript(databaseSession, templateComponent);
                            if (databaseScript != null)
                            {
                                if (stagedDoc != null)
                                {
                                    // A staged changeset is reversed through its inverse
                                    databaseScript.RowDataSource = new ChangesetRowDataSource(
                                        ChangesetInverter.Invert(stagedDoc), false, templateComponent as EldeTia.Templates.Model.DataTemplate);
                                }

                                // A data document's script is written with the .sql extension
                                var scriptFileName = DataDocumentArtifact.IsDataDocument(scriptInfo.Name)
                                    ? Path.ChangeExtension(scriptInfo.Name, ".sql")
                                    : scriptInfo.Name;
                                var component = new SqlComponent(metadata.Category, metadata.Name, false)
                                {
                                    FileName = scriptFileName,
                                    TemplateName = metadata.Template,
                                    Variables = metadata.Variables
                                };
                                // The output path comes from the component's RelativeFileName,
                                // built from the category and the possibly renamed file, placed
                                // under workingDirectory.
                                var scriptFile = ContainedPath.Combine(workingDirectory, component.RelativeFileName, "the category and file of script '" + scriptItem.FilePath + "'");
                                var writeFile = new FileInfo(scriptFile);

                                if (writeFile.Directory != null && !writeFile.Directory.Exists)
                                {
                                    Directory.CreateDirectory(writeFile.Directory.FullName);
                                }

                                if (logger != null)
                                {
                                    logger.LogInformation($"Adding {metadata.Category} {scriptType.ToLowerInvariant()} script: {scriptInfo.Name}");
                                }

                                bool notFound;
                                DatabaseScriptItem item;
                                using (var sessionWriter = new SqlWriter(metadata.Variables))
                                {
                                    using (var conn = databaseSession.GetConnection())
                                    {
                                        if (conn.State != ConnectionState.Open)
                                        {
                                            conn.Open();
                                        }

                                        // The three flags take these values: a snapshot passes
                                        // false, false, false; a reversal without a staged
                                        // changeset passes true, false, true; a reversal with one
                                        // passes false, false, true.
                                        databaseScript.GenerateScript(sessionWriter, component, conn, generatesReversal && stagedDoc == null, false, isReversal, cancellationToken);
                                    }

                                    // Read before the writer is disposed; the flag decides below
                                    // whether the file is regenerated.
                                    notFound = sessionWriter.ComponentNotFound;
                                    // Write the last buffer
                                    sessionWriter.WriteToFile(scriptFile);
                                }
                                // Incremented before the item is built, matching the static
                                // branch.
                                sequence++;

                                var relativeScript = Path.Combine(metadata.Category + "/" + scriptFileName);
                                item = new DatabaseScriptItem
                                {
                                    Component = component,
                                    ScriptMetadata = metadata,
                                    FilePath = scriptFile,
                                    RelativePath = relativeScript,
                                    Sequence = sequence,
                                    NotFound = notFound,
                                    Script = databaseScript
                                };
                                if ("start".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                                {
                                    pre.Enqueue(item);
                                }
                                else if ("end".Equals(metadata.RollbackShift, StringComparison.OrdinalIgnoreCase))
                                {
                                    post.Enqueue(item);
                                }
                                else
                                {
                                    result.Add(item);
                                }
                                // The item is already queued, so the regeneration only replaces
                                // its file at the same path; the item itself keeps NotFound set to
                                // true.
                                if (notFound)
                                {
                                    if (logger != null)
                                    {
                                        logger.LogInformation($"Component {metadata.Category} : {scriptInfo.Name} does not exist in the database - a delete script will be created for the {scriptType.ToLowerInvariant()}.");
                                    }

                                    CreateNotFoundReversalScripts(item, databaseSession, logger, cancellationToken);
                                }

                                try
                                {
                                    _eventAggregatorService.PublishOnBackgroundThread(eventNamespace, new ProgressEvent());
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Error publishing progress event");
                                }
                            }
                            else
                            {
                                // A null script means the session's vendor has no scripter for
                                // this template. The message names the file, the mode, the vendor
                                // and the template, and the loop continues with no item for this
                                // file.
                                var failure = $"'{scriptInfo.Name}' has no {scriptType.ToLowerInvariant()} script: there is no {databaseSession.DatabaseVendor} scripter for template '{metadata.Template}'";
                                if (logger != null)
                                {
                                    logger.LogError("Error: {Failure}", failure);
                                }
                                failures?.Add(failure);
                            }
                        }
                        else
                        {
                            if (logger != null)
                            {
                                logger.LogError("Error: no template found for '" + metadata.Template + "'");
                            }
                            // Recorded in the same way as a missing scripter: no file and no item,
                            // only a message.
                            failures?.Add($"'{scriptInfo.Name}' has no {scriptType.ToLowerInvariant()} script: no template found for '{metadata.Template}'");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogError("Failure: " + ex.Message);
                }

                // Every exception from the loop is wrapped, including the missing-metadata one and
                // any cancellation exception raised by script generation, so no partial list is
                // returned on this path.
                throw new EldeTiaException("Failed to generate " + scriptType.ToLowerInvariant() + " script", ex);
            }

            // Emit order: lead-ins first, then the body, then tail-outs last
            var emitted = new List<DatabaseScriptItem>();
            // Example: items A(start), B, C(end), D(end), E(start) are emitted as A, E, B, D, C,
            // or as A, E, B, C, D for an inverse reversal. Lead-ins keep their queue order, and
            // the body keeps its input order.
            while (pre.Count > 0)
            {
                emitted.Add(pre.Dequeue());
            }

            foreach (var scriptItem in result)
            {
                emitted.Add(scriptItem);
            }

            // Tail-outs are emitted in reverse order, except for an inverse reversal
            IEnumerable<DatabaseScriptItem> tailOuts = post;
            if (scriptMode != ScriptMode.InverseReversal)
            {
                // The LINQ Reverse enumerates a reversed copy of the queue's items, leaving post
                // unchanged.
                tailOuts = post.Reverse();
            }

            foreach (var scriptItem in tailOuts)
            {
                emitted.Add(scriptItem);
            }

            if (logger != null)
            {
                logger.LogInformation("Finished generating " + scriptType.ToLowerInvariant() + " scripts");
            }

            return emitted;
        }

        /// <summary>
        /// A thin delegate to the template provider; a null result is handled by the caller as a
        /// missing template.
        /// </summary>
        private IEldeTiaTemplate GetTemplateComponent(string template)
        {
            return _templateProvider.GetTemplateComponent(template);
        }
    }
}

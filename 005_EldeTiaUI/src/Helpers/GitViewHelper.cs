/*
 * Handles merge-conflict actions for a Git session from the UI: keeping the local or the incoming
 * side of a conflicted file, launching a merge tool for a three-way merge, and checking for or
 * aborting a pending merge. Each action reads the current session from the session service when it
 * runs, and does nothing further unless that session is a GitVersionControlSession. Before a
 * conflict action hands an index entry to the session, it sets the entry's FullPath by joining
 * RepositoryPath with the entry's MergePath. Failures are shown as error dialogs, except inside
 * the merge tool callback, where they are only logged.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;

using Catel;
using Catel.Logging;
using Catel.Services;
using Catel.Threading;

using EldeTia.Core.Utils;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git;
using EldeTia.UI.Services.Interfaces;
using EldeTia.Wpf.Core.Helpers;



namespace EldeTia.UI.Helpers;

public class GitViewHelper
{
    /// <summary>
    /// Used only by the merge tool callback, where no dialog is shown.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(typeof (GitViewHelper));
    private readonly IMessageService _messageService;
    private readonly IVersionControlSessionService _versionControlSessionService;
    /// <summary>
    /// Supplies the external merge tool path and argument template, which are read fresh on each
    /// MergeConflictAsync call.
    /// </summary>
    private readonly ISettingsService _settingsService;
    private readonly IProcessService _processService;

    /// <summary>
    /// Each dependency is checked before it is stored, so a null one fails here rather than at the
    /// first merge action.
    /// </summary>
    public GitViewHelper(
        IMessageService messageService,
        IVersionControlSessionService versionControlSessionService,
        ISettingsService settingsService,
        IProcessService processService)
    {
        Argument.IsNotNull(() => messageService);
        Argument.IsNotNull(() => versionControlSessionService);
        Argument.IsNotNull(() => settingsService);
        Argument.IsNotNull(() => processService);

        _messageService = messageService;
        _versionControlSessionService = versionControlSessionService;
        _settingsService = settingsService;
        _processService = processService;
    }

    /// <summary>
    /// Asks for confirmation, then writes the local side of the conflict through the session and
    /// marks the conflict resolved. A null conflict, a "No" answer or a non-Git session ends the
    /// call without changes.
    /// </summary>
    public async Task MergeKeepOursAsync(VersionControlConflict conflict)
    {
        if (conflict == null)
        {
            return;
        }

        // Only Name is used, for the prompt, and building a FileInfo does not need the file to
        // exist; for FilePath src/app.cs the prompt shows app.cs.
        var fileInfo = new FileInfo(conflict.FilePath);

        var sb = new StringBuilder();
        sb.Append("Are you sure you want to discard the incoming changes and keep the local version of the file?");
        sb.Append(Environment.NewLine);
        sb.Append("File Name: ");
        sb.Append(fileInfo.Name);

        var result = await _messageService.ShowAsync(sb.ToString(), "Keep Ours", MessageButton.YesNo, MessageImage.Question);
        if (result != MessageResult.Yes)
        {
            return;
        }

        // The session is read after the dialog closes, so if the session was switched while the
        // prompt was open, the new one is used.
        var session = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
        if (session is GitVersionControlSession git)
        {
            try
            {
                // This changes the shared conflict object: with RepositoryPath C:\repo and
                // MergePath app.cs.ours, the entry's FullPath becomes C:\repo\app.cs.ours. The
                // entry is applied before ResolveConflict runs, and if the apply step fails, the
                // resolve is skipped.
                conflict.OursIndexEntry.FullPath = Path.Combine(conflict.RepositoryPath, conflict.OursIndexEntry.MergePath);
                await git.ApplyVersionControlIndexEntry(conflict.OursIndexEntry, System.Threading.CancellationToken.None);
                await git.ResolveConflict(conflict, System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                // The error dialog is posted to the UI dispatcher; the await ends once the lambda
                // has started ShowErrorAsync, not when the dialog is closed.
                await DispatcherHelper.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                {
                    _messageService.ShowErrorAsync(ex);
                });
            }
        }
    }

    /// <summary>
    /// Same flow as MergeKeepOursAsync, but it applies TheirsIndexEntry, so the local side is
    /// discarded.
    /// </summary>
    public async Task MergeKeepTheirsAsync(VersionControlConflict conflict)
    {
        if (conflict == null)
        {
            return;
        }

        var fileInfo = new FileInfo(conflict.FilePath);

        var sb = new StringBuilder();
        sb.Append("Are you sure you want to discard the local changes and keep the incoming version of the file?");
        sb.Append(Environment.NewLine);
        sb.Append("File Name: ");
        sb.Append(fileInfo.Name);

        var result = await _messageService.ShowAsync(sb.ToString(), "Keep Theirs", MessageButton.YesNo, MessageImage.Question);
        if (result != MessageResult.Yes)
        {
            return;
        }

        var session = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
        if (session is GitVersionControlSession git)
        {
            try
            {
                conflict.TheirsIndexEntry.FullPath = Path.Combine(conflict.RepositoryPath, conflict.TheirsIndexEntry.MergePath);
                await git.ApplyVersionControlIndexEntry(conflict.TheirsIndexEntry, System.Threading.CancellationToken.None);
                await git.ResolveConflict(conflict, System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                await DispatcherHelper.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                {
                    _messageService.ShowErrorAsync(ex);
                });
            }
        }
    }

    /// <summary>
    /// Returns false without asking any session when there is no current session or it is not a Git
    /// one; a null session fails the type test.
    /// </summary>
    public Task<bool> HasMergePending()
    {
        if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is GitVersionControlSession git)
        {
            return git.HasMergePending();
        }

        return Task.FromResult(false);
    }

    /// <summary>
    /// Needs no conflict, and the prompt ends with a newline and shows no file name. Unlike the
    /// keep actions, errors here are shown by awaiting ShowErrorAsync directly, without going
    /// through the dispatcher.
    /// </summary>
    public async Task AbortMergeAsync()
    {
        var sb = new StringBuilder();
        sb.Append("Are you sure you want to abort the merge?");
        sb.Append(Environment.NewLine);

        var result = await _messageService.ShowAsync(sb.ToString(), "Abort Merge", MessageButton.YesNo, MessageImage.Question);
        if (result != MessageResult.Yes)
        {
            return;
        }

        if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is GitVersionControlSession git)
        {
            try
            {
                await git.AbortMerge(System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                await _messageService.ShowErrorAsync(ex);
            }
        }
    }

    /// <summary>
    /// No confirmation is asked, because nothing is resolved unless the merge tool changes the
    /// output file. The work runs on a thread pool thread through Task.Run.
    /// </summary>
    public async Task MergeConflictAsync(VersionControlConflict conflict)
    {
        if (conflict == null)
        {
            return;
        }

        if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is GitVersionControlSession git)
        {
            await Task.Run(() =>
            {
                try
                {
                    // All three entries must be present; a null one throws a
                    // NullReferenceException, which the outer catch turns into an error dialog.
                    conflict.TheirsIndexEntry.FullPath = Path.Combine(conflict.RepositoryPath, conflict.TheirsIndexEntry.MergePath);
                    conflict.OursIndexEntry.FullPath = Path.Combine(conflict.RepositoryPath, conflict.OursIndexEntry.MergePath);
                    conflict.AncestorIndexEntry.FullPath = Path.Combine(conflict.RepositoryPath, conflict.AncestorIndexEntry.MergePath);

                    // The working file's timestamp and length are recorded before the tool runs,
                    // so the callback can tell whether the tool saved a result. FileInfo.Length
                    // throws FileNotFoundException when the file is missing, which also ends in
                    // the error dialog.
                    var outputPath = Path.Combine(conflict.RepositoryPath, conflict.FilePath);
                    var fileInfo = new FileInfo(outputPath);
                    var lastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                    var lastFileLength = fileInfo.Length;
                    // Called after the FullPath values are set; it receives the same conflict
                    // object the tool arguments are built from.
                    git.WriteVersionControlConflictFiles(conflict);
                    var argumentTemplate = _settingsService.ApplicationSettings.ExternalMergeToolArguments;
                    var mergePath = _settingsService.ApplicationSettings.ExternalMergeToolPath;
                    // File.Exists returns false for a null or empty path, so an unset tool path
                    // falls through to git mergetool.
                    if (File.Exists(mergePath))
                    {
                        // The template's {0} to {3} receive the ours, theirs, ancestor and output
                        // paths in that order. Any other brace in the template makes string.Format
                        // throw, and the exception is caught below.
                        var arguments = FormatMergeArgumentString(argumentTemplate);
                        arguments = string.Format(arguments,
                            conflict.OursIndexEntry.FullPath,
                            conflict.TheirsIndexEntry.FullPath,
                            conflict.AncestorIndexEntry.FullPath,
                            outputPath);

                        var processIntPtr = new ProcessContext
                        {
                            UseShellExecute = true,
                            FileName = mergePath,
                            Arguments = arguments
                        };

                        // When the callback runs, it deletes the three side files, ignoring delete
                        // failures. It then stages the conflict only if the output file is newer
                        // or a different length than before; closing the tool without saving
                        // leaves both unchanged, so the conflict stays open. Failures are only
                        // logged.
                        _processService.StartProcess(processIntPtr, async i =>
                        {
                            try
                            {
                                LanguageUtils.IgnoreErrors(() => File.Delete(conflict.TheirsIndexEntry.FullPath));
                                LanguageUtils.IgnoreErrors(() => File.Delete(conflict.OursIndexEntry.FullPath));
                                LanguageUtils.IgnoreErrors(() => File.Delete(conflict.AncestorIndexEntry.FullPath));

                                var fileInfo = new FileInfo(outputPath);
                                if (lastWriteTimeUtc < fileInfo.LastWriteTimeUtc || lastFileLength != fileInfo.Length)
                                {
                                    await git.ResolveConflict(conflict, System.Threading.CancellationToken.None);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, $"Failed to stage the merged conflict on file '{conflict.FilePath}'");
                            }
                        });
                    }
                    else
                    {
                        // In this fallback, git mergetool runs in the repository directory with
                        // the conflict's path quoted; this branch deletes no side files and does
                        // not resolve the conflict.
                        var processInfo = new ProcessContext
                        {
                            FileName = "git",
                            Arguments = "mergetool \"" + conflict.FilePath + "\"",
                            WorkingDirectory = conflict.RepositoryPath,
                            UseShellExecute = true
                        };

                        _processService.StartProcess(processInfo);
                    }
                }
                catch (Exception ex)
                {
                    // Not awaited, because the enclosing lambda is synchronous; the error dialog
                    // is posted to the UI dispatcher.
                    DispatcherHelper.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                    {
                        _messageService.ShowErrorAsync(ex);
                    });
                }
            });
        }
    }

    /// <summary>
    /// Turns the user's argument template into a string.Format pattern with quoted placeholders.
    /// Null or whitespace gives an empty string, so the tool starts with no arguments. For example,
    /// -o {OUTPUT} {LEFT} {RIGHT} becomes -o "{3}" "{0}" "{1}".
    /// </summary>
    private string FormatMergeArgumentString(string argumentTemplate)
    {
        if (string.IsNullOrWhiteSpace(argumentTemplate))
        {
            return string.Empty;
        }

        // format the arguments using postion paramers for outside vendors.
        if (argumentTemplate.Contains("{0}") && !argumentTemplate.Contains("\"{0}\""))
        {
            // The quoted check looks at the whole template, so if any occurrence of a placeholder
            // is already quoted, none of its occurrences are changed.
            argumentTemplate = argumentTemplate.Replace("{0}", "\"{0}\"");
        }

        if (argumentTemplate.Contains("{1}") && !argumentTemplate.Contains("\"{1}\""))
        {
            argumentTemplate = argumentTemplate.Replace("{1}", "\"{1}\"");
        }

        if (argumentTemplate.Contains("{2}") && !argumentTemplate.Contains("\"{2}\""))
        {
            argumentTemplate = argumentTemplate.Replace("{2}", "\"{2}\"");
        }

        if (argumentTemplate.Contains("{3}") && !argumentTemplate.Contains("\"{3}\""))
        {
            argumentTemplate = argumentTemplate.Replace("{3}", "\"{3}\"");
        }

        // format the arguments using params for Kdiff and Winmerge Diff
        if (argumentTemplate.Contains("{LEFT}"))
        {
            if (!argumentTemplate.Contains("\"{LEFT}\""))
            {
                argumentTemplate = argumentTemplate.Replace("{LEFT}", "\"{LEFT}\"");
            }

            // Each named token is quoted first and then renamed to its index, so it ends in the
            // same quoted form the positional steps above produce; those steps are not run again.
            argumentTemplate = argumentTemplate.Replace("{LEFT}", "{0}");
        }

        if (argumentTemplate.Contains("{RIGHT}"))
        {
            if (!argumentTemplate.Contains("\"{RIGHT}\""))
            {
                argumentTemplate = argumentTemplate.Replace("{RIGHT}", "\"{RIGHT}\"");
            }

            argumentTemplate = argumentTemplate.Replace("{RIGHT}", "{1}");
        }

        if (argumentTemplate.Contains("{CENTRE}"))
        {
            if (!argumentTemplate.Contains("\"{CENTRE}\""))
            {
                argumentTemplate = argumentTemplate.Replace("{CENTRE}", "\"{CENTRE}\"");
            }

            argumentTemplate = argumentTemplate.Replace("{CENTRE}", "{2}");
        }

        if (argumentTemplate.Contains("{OUTPUT}"))
        {
            if (!argumentTemplate.Contains("\"{OUTPUT}\""))
            {
                argumentTemplate = argumentTemplate.Replace("{OUTPUT}", "\"{OUTPUT}\"");
            }

            argumentTemplate = argumentTemplate.Replace("{OUTPUT}", "{3}");
        }

        return argumentTemplate;
    }
}

/*
 * Handles merge-conflict actions for a TFS session from the UI: keeping the local or the incoming
 * side of a conflicted file, or launching a merge tool for a three-way merge. Each action reads
 * the current session when it runs, and does nothing further unless that session is a
 * TfsVersionControlSession. A keep action writes the chosen side to a side file, copies it over
 * the working file, deletes the side file and then resolves the conflict. The chosen outcome is
 * recorded in conflict.Resolution before the session is called. The keep actions show a
 * please-wait indicator, and failures appear as error dialogs, except inside the merge tool
 * callback, where they are logged.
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
using EldeTia.TeamFoundation;
using EldeTia.UI.Services.Interfaces;
using EldeTia.Wpf.Core.Helpers;
using VSMdi.Helpers;
using VersionControlExtensions = EldeTia.TeamFoundation.VersionControlExtensions;

namespace EldeTia.UI.Helpers;

public class TfsViewHelper
{
    private readonly IMessageService _messageService;
    private readonly IVersionControlSessionService _versionControlSessionService;
    private readonly ISettingsService _settingsService;
    private readonly IProcessService _processService;
    /// <summary>
    /// Pushed and popped by the keep actions, and hidden instead of popped when they fail.
    /// </summary>
    private readonly IPleaseWaitService _pleaseWaitService;
    /// <summary>
    /// Used only by the merge tool callback.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(typeof (TfsViewHelper));

    /// <summary>
    /// Each dependency is checked before it is stored, so a null one fails at construction rather
    /// than at the first action.
    /// </summary>
    public TfsViewHelper(
        IMessageService messageService,
        IVersionControlSessionService versionControlSessionService,
        ISettingsService settingsService,
        IProcessService processService,
        IPleaseWaitService pleaseWaitService)
    {
        Argument.IsNotNull(() => messageService);
        Argument.IsNotNull(() => versionControlSessionService);
        Argument.IsNotNull(() => settingsService);
        Argument.IsNotNull(() => processService);
        Argument.IsNotNull(() => pleaseWaitService);

        _messageService = messageService;
        _versionControlSessionService = versionControlSessionService;
        _settingsService = settingsService;
        _processService = processService;
        _pleaseWaitService = pleaseWaitService;
    }

    /// <summary>
    /// Confirms, then makes the working file match the local side and resolves the conflict. A null
    /// conflict, a "No" answer or a non-TFS session ends the call without changes.
    /// </summary>
    public async Task MergeKeepOursAsync(VersionControlConflict conflict)
    {
        if (conflict == null)
        {
            return;
        }

        // Only Name is used, for the prompt, and the file need not exist.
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

        var session = _versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession;
        if (session is TfsVersionControlSession tfs)
        {
            try
            {
                // Push comes before any work so the indicator covers the write and the copy; the
                // matching Pop is reached only on success.
                _pleaseWaitService.Push();
                // Set before any file work, so the path with no entry below still resolves with
                // Ours.
                conflict.Resolution = ConflictResolution.Ours;
                // When the local side has no entry or no merge path, the copy is skipped and the
                // conflict is resolved with the working file as it stands.
                if (conflict.OursIndexEntry?.MergePath is not null)
                {
                    // With RepositoryPath C:\repo and MergePath app.cs.ours, the side file is
                    // C:\repo\app.cs.ours. File.Copy then overwrites the working file with it, and
                    // the side file is deleted, ignoring failures.
                    conflict.OursIndexEntry.FullPath = Path.Combine(conflict.RepositoryPath, conflict.OursIndexEntry.MergePath);
                    await tfs.WriteVersionControlIndexEntry(conflict.OursIndexEntry, System.Threading.CancellationToken.None);
                    var filePath = Path.Combine(conflict.RepositoryPath, conflict.FilePath);
                    File.Copy(conflict.OursIndexEntry.FullPath, filePath, true);
                    LanguageUtils.IgnoreErrors(() => File.Delete(conflict.OursIndexEntry.FullPath));
                }
                tfs.ResolveConflict(conflict);
                _pleaseWaitService.Pop();
            }
            catch (Exception ex)
            {
                // Hide clears the indicator on failure, because the Pop after the work was
                // skipped; the error dialog is posted to the UI dispatcher.
                _pleaseWaitService.Hide();
                await DispatcherHelper.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                {
                    _messageService.ShowErrorAsync(ex);
                });
            }
        }
    }

    /// <summary>
    /// Same flow as MergeKeepOursAsync for the incoming side, but with no null check on
    /// TheirsIndexEntry: a missing entry throws and ends in the error dialog.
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
        if (session is TfsVersionControlSession tfs)
        {
            try
            {
                _pleaseWaitService.Push();

                // Paths here are joined with Catel.IO.Path.Combine.
                conflict.TheirsIndexEntry.FullPath = Catel.IO.Path.Combine(conflict.RepositoryPath, conflict.TheirsIndexEntry.MergePath);
                conflict.Resolution = ConflictResolution.Theirs;
                await tfs.WriteVersionControlIndexEntry(conflict.TheirsIndexEntry, System.Threading.CancellationToken.None);
                var filePath = Catel.IO.Path.Combine(conflict.RepositoryPath, conflict.FilePath);
                // Overwrites the working file with the incoming side, then removes the side file.
                // If the copy throws, the resolve is skipped.
                File.Copy(conflict.TheirsIndexEntry.FullPath, filePath, true);
                LanguageUtils.IgnoreErrors(() => File.Delete(conflict.TheirsIndexEntry.FullPath));
                tfs.ResolveConflict(conflict);
                _pleaseWaitService.Pop();
            }
            catch (Exception ex)
            {
                _pleaseWaitService.Hide();
                await DispatcherHelper.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                {
                    _messageService.ShowErrorAsync(ex);
                });
            }
        }
    }

    /// <summary>
    /// Starts a three-way merge with no confirmation; the conflict is resolved only if the tool
    /// changes the working file. The work runs on a thread pool thread, and because the lambda is
    /// async, the awaited Task.Run also waits for the conflict files to be written.
    /// </summary>
    public async Task MergeConflictAsync(VersionControlConflict conflict)
    {
        if (conflict == null)
        {
            return;
        }

        if (_versionControlSessionService.VersionControlSessionModel.CurrentVersionControlSession is TfsVersionControlSession tfs)
        {
            await Task.Run(async () =>
            {
                try
                {
                    conflict.TheirsIndexEntry.FullPath = Catel.IO.Path.Combine(conflict.RepositoryPath, conflict.TheirsIndexEntry.MergePath);
                    conflict.OursIndexEntry.FullPath = Catel.IO.Path.Combine(conflict.RepositoryPath, conflict.OursIndexEntry.MergePath);
                    conflict.AncestorIndexEntry.FullPath = Catel.IO.Path.Combine(conflict.RepositoryPath, conflict.AncestorIndexEntry.MergePath);
                    // Pending marks the conflict as open while the tool runs; the callback changes
                    // it to Merged only when the output changed.
                    conflict.Resolution = ConflictResolution.Pending;

                    var outputPath = Catel.IO.Path.Combine(conflict.RepositoryPath, conflict.FilePath);
                    // Records the working file's state before the tool runs. FileInfo.Length
                    // throws FileNotFoundException if the file is missing, which ends in the error
                    // dialog.
                    var fileInfo = new FileInfo(outputPath);
                    var lastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                    var lastFileLength = fileInfo.Length;

                    await tfs.WriteVersionControlConflictFiles(conflict, System.Threading.CancellationToken.None);
                    var argumentTemplate = _settingsService.ApplicationSettings.ExternalMergeToolArguments;
                    var mergePath = _settingsService.ApplicationSettings.ExternalMergeToolPath;
                    // A null, empty or missing tool path falls through to the git mergetool
                    // branch.
                    if (File.Exists(mergePath))
                    {
                        var arguments = FormatMergeArgumentString(argumentTemplate);
                        // The ours, theirs, ancestor and output paths fill {0} to {3}; stray
                        // braces in the template make string.Format throw.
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

                       // The callback deletes the three side files, ignoring failures, and
                       // resolves as Merged only if the working file is newer or a different
                       // length. An unchanged file leaves Resolution at Pending. Errors are
                       // logged, not shown.
                       _processService.StartProcess(processIntPtr, i =>
                        {
                            try
                            {
                                EldeTia.Core.Utils.LanguageUtils.IgnoreErrors(() => File.Delete(conflict.TheirsIndexEntry.FullPath));
                                EldeTia.Core.Utils.LanguageUtils.IgnoreErrors(() => File.Delete(conflict.OursIndexEntry.FullPath));
                                EldeTia.Core.Utils.LanguageUtils.IgnoreErrors(() => File.Delete(conflict.AncestorIndexEntry.FullPath));

                                var fileInfo = new FileInfo(outputPath);
                                if (lastWriteTimeUtc < fileInfo.LastWriteTimeUtc || lastFileLength != fileInfo.Length)
                                {
                                    conflict.Resolution = ConflictResolution.Merged;
                                    tfs.ResolveConflict(conflict);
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
                        // In this fallback, git mergetool runs in the repository directory;
                        // nothing is deleted or resolved on this path.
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
                    // The error dialog is posted to the UI dispatcher.
                    await DispatcherHelper.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                    {
                        _messageService.ShowErrorAsync(ex);
                    });
                }
            });
        }
    }

    /// <summary>
    /// Converts the user's template into a string.Format pattern. Null or whitespace gives an empty
    /// string, the positional {0} to {3} are wrapped in double quotes, and {LEFT}, {RIGHT},
    /// {CENTRE} and {OUTPUT} become a quoted {0}, {1}, {2} and {3}. For example, {LEFT} {RIGHT}
    /// /out {OUTPUT} yields "{0}" "{1}" /out "{3}".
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
            // The quoted check covers the whole template: if one occurrence is already quoted,
            // none are changed.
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

            // Quoting happens before renaming, so the inserted index already has its quotes; the
            // positional steps above are not run again.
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

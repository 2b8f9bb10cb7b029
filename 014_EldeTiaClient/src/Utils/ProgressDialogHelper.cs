using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels;

namespace EldeTia.Client.Utils;

/// <summary>
/// Provides helper methods for running long-running operations while optionally showing a progress dialog.
/// </summary>
public static class ProgressDialogHelper
{
    /// <summary>
    /// The default delay before showing progress
    /// </summary>
    public static readonly TimeSpan DefaultShowAfter = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Runs an operation and, if it takes longer than the specified delay, displays a modal progress dialog.
    /// The dialog automatically closes when the operation completes.
    /// </summary>
    /// <param name="visualizerService">The visualizer service used to display the dialog.</param>
    /// <param name="title">The title displayed in the progress dialog.</param>
    /// <param name="initialStatus">The initial status message shown in the dialog.</param>
    /// <param name="operation">The async operation to execute, with access to the progress view model for updating status.</param>
    /// <param name="showAfter">Optional delay before showing the dialog. Defaults to 250ms.</param>
    /// <returns>A task that completes when the operation finishes (and the dialog closes, if it was shown).</returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="visualizerService"/> or <paramref name="operation"/> is null.
    /// </exception>
    public static async Task RunWithProgressAsync(
        IVisualizerService visualizerService,
        string title,
        string initialStatus,
        Func<ProgressViewModel, Task> operation,
        TimeSpan? showAfter = null)
    {
        // Check for nulls
        ArgumentNullException.ThrowIfNull(visualizerService);
        // The title and status strings are not checked and are passed to the view model as they
        // are.
        ArgumentNullException.ThrowIfNull(operation);

        // Create a view model for the dialog (add task immediately so item showing before dialog appears)
        var progressViewModel = new ProgressViewModel(title)
        {
            IsIndeterminate = true,
            Status = initialStatus
        };
        // One anonymous task is registered before the dialog can appear, so the dialog shows work
        // in progress from its first frame.
        progressViewModel.AddAnonymousTask(1);

        // Start the operation immediately
        var operationTask = Task.Run(() => operation(progressViewModel));

        // Wait for the delay or the operation to complete, whichever comes first
        var completedTask = await Task.WhenAny(
            operationTask,
            Task.Delay(showAfter ?? DefaultShowAfter)
        );

        // If the operation finished quickly, no dialog is necessary
        var showTask = completedTask == operationTask
            ? null // Operation already completed, no need to show dialog
            : visualizerService.ShowDialog(progressViewModel);

        // When you show a dialog it won't complete until the dialog is closed, so we have to
        // do this sequentially to avoid a deadlock.
        Exception? operationException = null;

        // Any failure of the operation is captured rather than thrown here, because the dialog
        // must close before the caller sees the error.
        try
        {
            // Wait for the operation to complete
            await operationTask;
        }
        catch (Exception ex)
        {
            // Store the original exception to re-throw later
            operationException = ex;
        }
        finally
        {
            // Marking the task complete is what lets the shown dialog close; it runs even on
            // failure, otherwise the await on showTask below would never finish.
            progressViewModel.TaskCompleted();
        }


        // After the operation is complete, if a dialog was shown, wait for it to close
        if (showTask is not null)
        {
            // The dialog task only completes after TaskCompleted above has let it close, so this
            // await must come after the operation has finished.
            await showTask; // Wait for the dialog to close
        }

        // Re-throw the original exception if one occurred
        if (operationException is not null)
        {
            // Rethrowing with throw on a stored exception resets its stack trace to this line.
            throw operationException;
        }
    }
}

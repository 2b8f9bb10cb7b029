/*
 * Backs a dialog that picks a commit mode for running a script, with Auto preselected and Manual
 * as the other choice. Run and Cancel both close the dialog the same way. They differ only in the
 * DialogResult they record, which a caller can read together with SelectedCommitMode.
 */
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using EldeTia.Client.Services;
using EldeTia.Foundation.Database;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class RunScriptModeViewModel : ViewModelBase
{
    private CommitMode _selectedCommitMode = CommitMode.Auto;
    public CommitMode SelectedCommitMode
    {
        get => _selectedCommitMode;
        set => this.RaiseAndSetIfChanged(ref _selectedCommitMode, value);
    }

    public List<CommitMode> CommitModeList { get; }

    public DialogResult DialogResult { get; private set; }

    public ReactiveCommand<Unit, Unit> RunCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public RunScriptModeViewModel()
    {
        // Auto comes first, which matches the default held in _selectedCommitMode.
        CommitModeList = [CommitMode.Auto, CommitMode.Manual];
        Title = "Run Script";

        RunCommand = ReactiveCommand.CreateFromTask(OnRunExecuteAsync);
        CancelCommand = ReactiveCommand.CreateFromTask(OnCancelExecuteAsync);
    }

    private async Task OnRunExecuteAsync()
    {
        // DialogResult is set before Close is awaited, so it already holds the choice when closing
        // finishes.
        DialogResult = DialogResult.OK;
        await Close(true);
    }

    private async Task OnCancelExecuteAsync()
    {
        DialogResult = DialogResult.Cancel;
        await Close(true);
    }
}

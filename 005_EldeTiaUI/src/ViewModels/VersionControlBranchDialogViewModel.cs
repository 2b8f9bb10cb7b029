/*
 * Backs a dialog in which the user picks one branch operation (select, create, merge, delete or
 * rebase) for the current version control session. InitializeAsync loads Git branches into a full
 * list and a local-only list and records the current branch name. Every command except Delete and
 * Cancel sets BranchAction, turns validation on, and runs ValidateFields for the tab given by
 * SelectedIndex. On success it stores an OK result and closes, so the caller reads BranchAction,
 * MessageResult and the selected properties. Delete instead deletes the branch itself under a
 * progress dialog, prunes both lists and keeps the dialog open. An optional workspace regex
 * constrains new branch names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Catel;
using Catel.Collections;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Windows.Threading;
using EldeTia.Core.UserInterface;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git;
using EldeTia.Git.Extensions;
using EldeTia.UI.Services.Interfaces;
using EldeTia.Wpf.Core.Helpers;
using static EldeTia.Core.UserInterface.UserActionDefinitions;

namespace EldeTia.UI.ViewModels
{
    /// <summary>
    /// VersionControlBranchDialog view model.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public sealed class VersionControlBranchDialogViewModel : ViewModelBase
    {
        #region Logging
        private static readonly ILog Log = LogManager.GetLogger(typeof(VersionControlBranchDialogViewModel));
        #endregion

        #region Fields
        private readonly IWorkspaceService _workspaceService;
        private readonly IUIVisualizerService _uiVisualizerService;
        private readonly IViewModelFactory _viewModelFactory;
        private readonly IMessageService _messageService;
        private readonly IVersionControlSession _versionControlSession;

        /// <summary>
        /// Stays null when the workspace gives no pattern or the pattern fails to compile;
        /// ValidateFields then skips the name-format check.
        /// </summary>
        private Regex? _branchNameRegex;

        #endregion

        #region Properties
        /// <summary>
        /// Evaluated on every read from the session, so it follows the session's current version
        /// control system.
        /// </summary>
        public bool IsGitVersionControlSession => _versionControlSession.VersionControlSystem.IsGitRepository();

        public bool IsTfsVersionControlSession => _versionControlSession.VersionControlSystem == VersionControlSystem.TeamFoundationServer;

        /// <summary>
        /// Gets and sets the BranchAction property. This is a observable property.
        /// </summary>
        public BranchAction BranchAction { get; private set; }

        /// <summary>
        /// Gets and sets the SelectedIndex property. This is a observable property.
        /// </summary>
        public int SelectedIndex { get; set; }
        /// <summary>
        /// ValidateFields maps this tab index to its checks: 0 select, 1 create, 2 merge, 3 delete,
        /// 4 rebase; any other value adds no errors.
        /// </summary>
        public static readonly PropertyData SelectedIndexProperty = RegisterProperty<int>("SelectedIndex");

        /// <summary>
        /// Gets and sets the CurrentBranchName property. This is a observable property.
        /// </summary>
        public string CurrentBranchName { get; set; }
        public static readonly PropertyData CurrentBranchNameProperty = RegisterProperty("CurrentBranchName", typeof(string));

        /// <summary>
        /// Gets and sets the NewBranchName property. This is a observable property.
        /// </summary>
        public string NewBranchName { get; set; }
        public static readonly PropertyData NewBranchNameProperty = RegisterProperty("NewBranchName", typeof(string));

        /// <summary>
        /// Gets and sets the CheckoutBranch property. This is a observable property.
        /// </summary>
        public bool CheckoutBranch { get; set; }
        /// <summary>
        /// Registered with a default of true; nothing in this view model reads it.
        /// </summary>
        public static readonly PropertyData CheckoutBranchProperty = RegisterProperty<bool>("CheckoutBranch", true);

        /// <summary>
        /// Gets and sets the CommitAfterMerge property. This is a observable property.
        /// </summary>
        public bool CommitAfterMerge { get; set; }
        /// <summary>
        /// Registered with a default of true; nothing in this view model reads it.
        /// </summary>
        public static readonly PropertyData CommitAfterMergeProperty = RegisterProperty<bool>("CommitAfterMerge", true);

        /// <summary>
        /// Gets and sets the SelectedFromBranchForNewBranch property. This is a observable property.
        /// </summary>
        public IVersionControlBranch SelectedFromBranchForNewBranch { get; set; }
        public static readonly PropertyData SelectedFromBranchForNewBranchProperty = RegisterProperty("SelectedFromBranchForNewBranch", typeof(IVersionControlBranch));

        /// <summary>
        /// Gets and sets the SelectedMergeFromBranch property. This is a observable property.
        /// </summary>
        public IVersionControlBranch SelectedMergeFromBranch { get; set; }
        public static readonly PropertyData SelectedMergeFromBranchProperty = RegisterProperty("SelectedMergeFromBranch", typeof(IVersionControlBranch));

        /// <summary>
        /// Gets and sets the SelectedDeleteBranch property. This is a observable property.
        /// </summary>
        public IVersionControlBranch SelectedDeleteBranch { get; set; }
        public static readonly PropertyData SelectedDeleteBranchProperty = RegisterProperty("SelectedDeleteBranch", typeof(IVersionControlBranch));
		
        /// <summary>
        /// Gets and sets the SelectedSelectBranch property. This is a observable property.
        /// </summary>
        public IVersionControlBranch SelectedSelectBranch { get; set; }
        public static readonly PropertyData SelectedSelectBranchProperty = RegisterProperty("SelectedSelectBranch", typeof(IVersionControlBranch));

        /// <summary>
        /// Gets and sets the SelectedRebaseOntoBranch property. This is a observable property.
        /// </summary>
        public string SelectedRebaseOntoBranch { get; set; }
        /// <summary>
        /// Held as a plain string rather than a branch object, so validation and
        /// RebaseBranchCanExecute check it only for being blank.
        /// </summary>
        public static readonly PropertyData SelectedRebaseOntoBranchProperty = RegisterProperty("SelectedRebaseOntoBranch", typeof(string));
		
        /// <summary>
        /// Gets and sets the VersionControlBranchList property. This is a observable property.
        /// </summary>
        public IList<IVersionControlBranch> VersionControlBranchList { get; set; }
        /// <summary>
        /// Holds every branch returned by GetBranches, remote ones included; only the delete path
        /// modifies it.
        /// </summary>
        public static readonly PropertyData VersionControlBranchListProperty = RegisterProperty("VersionControlBranchList", typeof(IList<IVersionControlBranch>));

        /// <summary>
        /// Gets and sets the VersionControlLocalBranchList property. This is a observable property.
        /// </summary>
        public FastObservableCollection<IVersionControlBranch> VersionControlLocalBranchList { get; set; }
        /// <summary>
        /// The local-only subset, as an observable collection so that removals after a delete reach
        /// the bound view.
        /// </summary>
        public static readonly PropertyData VersionControlLocalBranchListProperty = RegisterProperty("VersionControlLocalBranchList", typeof(FastObservableCollection<IVersionControlBranch>));

        /// <summary>
        /// Keeps its default until a command sets OK or Cancel; MessageResult exposes it to whoever
        /// opened the dialog.
        /// </summary>
        private MessageResult _result;

        public MessageResult MessageResult => _result;
        #endregion

        #region Commands

        /// <summary>
        /// Gets the CancelCommand command.
        /// </summary>
        public ICatelCommand CancelCommand { get; }
        public ICatelCommand CreateBranchCommand { get; }
        public ICatelCommand MergeBranchCommand { get; }
        public ICatelCommand RebaseBranchCommand { get; }
        public ICatelCommand DeleteBranchCommand { get; }
        public ICatelCommand SelectBranchCommand { get; }

        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="VersionControlBranchDialogViewModel" /> class.
        /// </summary>
        public VersionControlBranchDialogViewModel(IVersionControlSession vcSessionService, IMessageService messageService, IWorkspaceService workspaceService, IUIVisualizerService uiVisualizerService
            , IViewModelFactory viewModelFactory)
        {
            // Validation results start hidden and model validation is skipped at start-up, so an
            // empty dialog opens without error markers; each command turns them on before
            // validating.
            HideValidationResults = true;
            ValidateModelsOnInitialization = false;

            Argument.IsNotNull(() => messageService);
            Argument.IsNotNull(() => vcSessionService);
            Argument.IsNotNull(() => workspaceService);
            Argument.IsNotNull(() => uiVisualizerService);
            Argument.IsNotNull(() => viewModelFactory);

            _messageService = messageService;
            _versionControlSession = vcSessionService;
            _workspaceService = workspaceService;
            _uiVisualizerService = uiVisualizerService;
            _viewModelFactory = viewModelFactory;

            var branchNameRegexValue = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.WorkspaceContext.BranchNamingRegexp;
            if( !string.IsNullOrWhiteSpace(branchNameRegexValue) )
            {
                // A malformed pattern is logged and ignored, leaving _branchNameRegex null, so
                // construction still succeeds and names are not format-checked.
                try
                {
                    _branchNameRegex = new Regex(branchNameRegexValue);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to create branch name regexp");
                }
            }

            Title = "Version Control Branch";

            // Each action command is gated by a CanExecute predicate on the fields it needs;
            // CancelCommand has no gate.
            CreateBranchCommand = new TaskCommand(OnCreateBranchExecuteAsync, CreateBranchCanExecute);
            MergeBranchCommand = new TaskCommand(OnMergeBranchExecuteAsync, MergeBranchCanExecute);
            RebaseBranchCommand = new TaskCommand(OnRebaseBranchExecuteAsync, RebaseBranchCanExecute);
            DeleteBranchCommand = new TaskCommand(OnDeleteBranchExecuteAsync, DeleteBranchCanExecute);
            SelectBranchCommand = new TaskCommand(OnSelectBranchExecuteAsync, SelectBranchCanExecute);
            CancelCommand = new TaskCommand(OnCancelExecuteAsync);

            // Subscribed here and removed again in CloseAsync.
            PropertyChanged += OnPropertyChanged;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns at once while validation is running; there are no other steps.
        /// </summary>
        private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (IsValidating)
            {
                // called during validation already
                return;
            }
        }

        /// <summary>
        /// Only a GitVersionControlSession loads branch data; for other sessions both lists and
        /// CurrentBranchName stay unset. A load failure is logged and shown, and the dialog still
        /// finishes initialising through the base call.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            if (_versionControlSession is GitVersionControlSession git)
            {
                try
                {
                    // Get the branches and filter out remote branches for this presentation.
                    VersionControlBranchList = await git.GetBranches(true, true);
                    // Filtering with !IsRemote keeps only local branches, e.g. a local "main"
                    // stays and a remote "main" is dropped.
                    VersionControlLocalBranchList = new FastObservableCollection<IVersionControlBranch>(VersionControlBranchList.Where(w => !w.IsRemote));

                    // Get the current branch.
                    var branch = await git.GetCurrentBranch(System.Threading.CancellationToken.None);
                    // With no current branch returned, CurrentBranchName stays empty, which keeps
                    // Merge and Rebase disabled through their CanExecute checks.
                    if (branch != null)
                    {
                        CurrentBranchName = branch.BranchName;
                    }
                }
                catch( Exception ex )
                {
                    Log.Error(ex);
                    await _messageService.ShowErrorAsync("Failed to get GIT branch list", ex.Message);
                }

            }
            await base.InitializeAsync();
        }

        /// <summary>
        /// Records Cancel before closing so the caller can tell it apart from a confirmed action.
        /// </summary>
        private async Task OnCancelExecuteAsync()
        {
            _result = MessageResult.Cancel;
            await CloseViewModelAsync(true);
        }

        /// <summary>
        /// Validation is switched on before Validate(true) so the errors for the active tab become
        /// visible; if any exist the dialog stays open with them shown.
        /// </summary>
        private async Task OnCreateBranchExecuteAsync()
        {
            BranchAction = BranchAction.NewBranch;

            HideValidationResults = false;
            Validate(true);
            if (HasErrors)
            {
                return;
            }

            _result = MessageResult.OK;
            await CloseViewModelAsync(true);
        }

        /// <summary>
        /// Same validate-then-close sequence as create, tagged as a merge.
        /// </summary>
        private async Task OnMergeBranchExecuteAsync()
        {
            BranchAction = BranchAction.Merge;

            HideValidationResults = false;
            Validate(true);
            if (HasErrors)
            {
                return;
            }

            _result = MessageResult.OK;
            await CloseViewModelAsync(true);
        }

        /// <summary>
        /// Same validate-then-close sequence, tagged as a rebase; ValidateFields checks
        /// SelectedRebaseOntoBranch when SelectedIndex is 4.
        /// </summary>
        private async Task OnRebaseBranchExecuteAsync()
        {
            BranchAction = BranchAction.Rebase;

            HideValidationResults = false;
            Validate(true);
            if (HasErrors)
            {
                return;
            }

            _result = MessageResult.OK;
            await CloseViewModelAsync(true);
        }

        /// <summary>
        /// Unlike the other actions, delete runs the operation here and leaves the dialog open so
        /// further branches can be handled.
        /// </summary>
        private async Task OnDeleteBranchExecuteAsync()
        {
            BranchAction = BranchAction.Delete;
            HideValidationResults = false;
            Validate(true);
            if (HasErrors)
            {
                return;
            }

            // Set before the deletion runs, so it stays OK whether or not the deletion succeeds,
            // until another command overwrites it.
            _result = MessageResult.OK;

            try
            {
                // Indeterminate, because the deletion reports no measurable progress.
                var progressViewModel = new ProgressViewModel { IsIndeterminate = true };
                try
                {
                    // Make the monitor operation the first one in our queue
                    progressViewModel.AddAnonymousTask();

                    // Show the Progress...
                    await  DispatcherHelper.CurrentDispatcher.BeginInvoke(()=> _uiVisualizerService.ShowDialogAsync(progressViewModel));

                    // errorMessage is filled only by the catch below; a non-blank value makes the
                    // method show it and return.
                    string errorMessage = string.Empty;
                    string message = string.Empty;

                    if (_versionControlSession is GitVersionControlSession git)
                    {

                        // Name and remote flag are captured first because SelectedDeleteBranch is
                        // reassigned after the deletion, and the full list is searched by these
                        // values.
                        var branchName = SelectedDeleteBranch.BranchName;
                        var remote = SelectedDeleteBranch.IsRemote;

                        try
                        {
                            progressViewModel.Status = "Deleting Branch " + SelectedDeleteBranch.BranchName;
                            await git.DeleteBranch(SelectedDeleteBranch, progressViewModel.CancellationToken);

                            // Suspending validation stops the list edits and reselection from
                            // raising errors; results are hidden again afterwards.
                            using (SuspendValidations())
                            {
                                VersionControlLocalBranchList.Remove(SelectedDeleteBranch);
                                // Matches on name plus remote flag, so a local "feature" is
                                // removed without touching a remote branch also called "feature".
                                var remove = VersionControlBranchList.FirstOrDefault(branch => branch.BranchName == branchName && branch.IsRemote == remote);
                                if (remove != null)
                                {
                                    VersionControlBranchList.Remove(remove);
                                }

                                // Moves the selection to the first remaining local branch, or to
                                // null when none is left, which disables DeleteBranchCommand.
                                SelectedDeleteBranch = VersionControlLocalBranchList.FirstOrDefault();
                                HideValidationResults = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The log entry carries only the branch name and the exception object;
                            // the text shown to the user adds a newline and the exception message.
                            var txt = new StringBuilder();
                            txt.Append("An error occurred while delete the branch '" + branchName + "'");
                            Log.Error(ex, txt.ToString());

                            txt.Append(Environment.NewLine);
                            txt.Append(ex.Message);
                            errorMessage = txt.ToString();
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(errorMessage))
                    {
                        // Closing the progress dialog and showing the error box both run on the UI
                        // dispatcher.
                        await DispatcherHelper.CurrentDispatcher.BeginInvokeAsync(() =>
                        {
                            progressViewModel.CloseViewModelAsync(true);
                            return _messageService.ShowErrorAsync(errorMessage, "Error");
                        });
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        await DispatcherHelper.CurrentDispatcher.BeginInvokeAsync(() =>
                        {
                            progressViewModel.CloseViewModelAsync(true);
                            return _messageService.ShowInformationAsync(message, "Information");
                        });
                    }
                }
                finally
                {
                    // Marks the progress task finished on every path, including the early return
                    // after an error.
                    progressViewModel.TaskCompleted();
                }
            }
            catch (AggregateException aggEx)
            {
                // Flatten folds nested aggregate exceptions into one list for logging; these
                // failures are logged only, not shown to the user.
                Log.Error(aggEx.Flatten());
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        private async Task OnSelectBranchExecuteAsync()
        {
            BranchAction = BranchAction.Select;

            HideValidationResults = false;
            Validate(true);
            if (HasErrors)
            {
                return;
            }

            _result = MessageResult.OK;
            await CloseViewModelAsync(true);
        }

        /// <summary>
        /// Adds nothing while HideValidationResults is true; otherwise only the checks for the tab
        /// selected by SelectedIndex add errors.
        /// </summary>
        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            if (HideValidationResults)
            {
                return;
            }

            if (SelectedIndex == 0 && SelectedSelectBranch == null)
            {
                validationResults.Add(FieldValidationResult.CreateError(SelectedSelectBranchProperty, "A branch has not been selected"));
            }

            if (SelectedIndex == 1)
            {
                if( SelectedFromBranchForNewBranch == null )
                {
                    validationResults.Add(FieldValidationResult.CreateError(SelectedFromBranchForNewBranchProperty, "A branch has not been selected"));
                }

                if( string.IsNullOrWhiteSpace(NewBranchName) )
                {
                    validationResults.Add(FieldValidationResult.CreateError(NewBranchNameProperty, "New branch name is required"));
                }

                // Regex.Match succeeds on a match anywhere in the text unless the pattern is
                // anchored, e.g. "feature/" accepts "my-feature/x". A blank name is tested as an
                // empty string, so it can add a format error next to the required-name error.
                if( _branchNameRegex != null)
                {
                    Match match = _branchNameRegex.Match(NewBranchName ?? string.Empty);
                    if (!match.Success)
                    {
                        validationResults.Add(FieldValidationResult.CreateError(NewBranchNameProperty, "New branch name format is invalid and does not conform to the validation rules."));
                    }
                }
            }

            if (SelectedIndex == 2 && SelectedMergeFromBranch == null)
            {
                validationResults.Add(FieldValidationResult.CreateError(SelectedMergeFromBranchProperty, "A branch has not been selected"));
            }

            if (SelectedIndex == 3 && SelectedDeleteBranch == null)
            {
                validationResults.Add(FieldValidationResult.CreateError(SelectedDeleteBranchProperty, "A branch has not been selected"));
            }

            if (SelectedIndex == 4 && string.IsNullOrWhiteSpace(SelectedRebaseOntoBranch))
            {
                validationResults.Add(FieldValidationResult.CreateError(SelectedRebaseOntoBranchProperty, "A branch has not been selected"));
            }
        }

        /// <summary>
        /// Enables create only when a name and a source branch are given; the regex format check
        /// happens only in ValidateFields.
        /// </summary>
        private bool CreateBranchCanExecute()
        {
            return !(string.IsNullOrWhiteSpace(NewBranchName) || SelectedFromBranchForNewBranch== null) ;
        }

        /// <summary>
        /// Merge also needs a known current branch, which only InitializeAsync sets.
        /// </summary>
        private bool MergeBranchCanExecute()
        {
            return !(string.IsNullOrWhiteSpace(CurrentBranchName)
                            || SelectedMergeFromBranch == null);
        }

        /// <summary>
        /// Rebase likewise needs a current branch name and a non-blank target name.
        /// </summary>
        private bool RebaseBranchCanExecute()
        {
            return !(string.IsNullOrWhiteSpace(CurrentBranchName) 
                            || string.IsNullOrWhiteSpace(SelectedRebaseOntoBranch));
        }

        private bool DeleteBranchCanExecute()
        {
            return !(SelectedDeleteBranch == null);
        }

        private bool SelectBranchCanExecute()
        {
            return !(SelectedSelectBranch == null);
        }

        /// <summary>
        /// Unsubscribes the handler added in the constructor before the base close runs.
        /// </summary>
        protected override async Task CloseAsync()
        {
            PropertyChanged -= OnPropertyChanged;

            await base.CloseAsync();
        }
        #endregion
    }
}

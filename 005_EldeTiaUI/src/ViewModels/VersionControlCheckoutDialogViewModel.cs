using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Catel;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git;
using EldeTia.Git.Extensions;
using EldeTia.UI.Services.Interfaces;

namespace EldeTia.UI.ViewModels
{
    /// <summary>
    /// VersionControlCheckoutDialogViewModel view model.
    /// </summary>
    public sealed class VersionControlCheckoutDialogViewModel : ViewModelBase
    {
        #region Constants

        private static readonly ILog Log = LogManager.GetLogger(typeof(VersionControlCheckoutDialogViewModel));

        /// <summary>
        /// Register the SelectedVersionControlBranch property so it is known in the class.
        /// </summary>
        public static readonly PropertyData SelectedVersionControlBranchProperty = RegisterProperty(nameof(SelectedVersionControlBranch), typeof(IVersionControlBranch));

        /// <summary>
        /// Register the VersionControlBranchList property so it is known in the class.
        /// </summary>
        public static readonly PropertyData VersionControlBranchListProperty = RegisterProperty(nameof(VersionControlBranchList), typeof(IList<IVersionControlBranch>));

        #endregion

        #region Fields

        private readonly IMessageService _messageService;
        private readonly IVersionControlSession _versionControlSession;
        private readonly IWorkspaceService _workspaceService;
        private MessageResult _result;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="VersionControlCheckoutDialogViewModel"/> class.
        /// </summary>
        public VersionControlCheckoutDialogViewModel(IVersionControlSession vcSessionService, IMessageService messageService, IWorkspaceService workspaceService)
        {
            // Validation stays hidden until the first checkout attempt, so the dialog does not
            // open already showing a missing-branch error.
            HideValidationResults = true;
            ValidateModelsOnInitialization = false;
            Argument.IsNotNull(() => messageService);
            Argument.IsNotNull(() => vcSessionService);
            Argument.IsNotNull(() => workspaceService);

            _messageService = messageService;
            _versionControlSession = vcSessionService;
            _workspaceService = workspaceService;

            Title = "Version Control Checkout";

            CancelCommand = new TaskCommand(OnCancelExecuteAsync);
            CheckoutBranchCommand = new TaskCommand(OnCheckoutBranchExecuteAsync, CanExecute);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the CancelCommand command.
        /// </summary>
        public Catel.MVVM.ICatelCommand CancelCommand { get; }

        /// <summary>
        /// Gets the CheckoutBranchCommand command.
        /// </summary>
        public Catel.MVVM.ICatelCommand CheckoutBranchCommand { get; }

        /// <summary>
        /// Gets if the active session is using GIT.
        /// </summary>
        public bool IsGitVersionControlSession => _versionControlSession.VersionControlSystem.IsGitRepository();

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public IVersionControlBranch SelectedVersionControlBranch
        {
            get => GetValue<IVersionControlBranch>(SelectedVersionControlBranchProperty);
            set => SetValue(SelectedVersionControlBranchProperty, value);
        }

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public IList<IVersionControlBranch> VersionControlBranchList
        {
            get => GetValue<IList<IVersionControlBranch>>(VersionControlBranchListProperty);
            set => SetValue(VersionControlBranchListProperty, value);
        }

        /// <summary>
        /// Gets the MessageResult of the dialog.
        /// </summary>
        public MessageResult MessageResult => _result;

        #endregion

        #region Methods

        /// <summary>
        /// CanExecute is called by Catel's TaskCommand. The button is disabled while nothing is
        /// selected, so the validation error in ValidateFields mainly covers a branch that gets
        /// cleared later.
        /// </summary>
        private bool CanExecute()

        {
            return SelectedVersionControlBranch is not null;
        }

        /// <summary>
        /// Method to invoke when initializing the view model.
        /// <para />
        /// It is recommended to load the actual data from a service and not in the constructor of the view model. It is
        /// also recommended to use the <see cref="RunInDependencyResolverScopeAttribute"/> to allow constructor injection
        /// of services.
        /// </summary>
        /// <remarks>
        /// By default, this method will do nothing.
        /// </remarks>
        protected override async Task InitializeAsync()
        {
            // Branches are only loaded for a GitVersionControlSession. In any other session the
            // list stays null, so nothing can be selected and checkout stays disabled.
            if (_versionControlSession is GitVersionControlSession gitVersionControlSession)
                try
                {
                    // A failure here is logged and shown, and the dialog still opens with an empty
                    // list rather than failing to initialize.
                    VersionControlBranchList = await gitVersionControlSession.GetBranches(true, false);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    await _messageService.ShowErrorAsync("Failed to get GIT branch list", ex.Message);
                }

            await base.InitializeAsync();
        }

        /// <summary>
        /// _result is set before closing so the caller can read MessageResult once the dialog is
        /// gone.
        /// </summary>
        private async Task OnCancelExecuteAsync()
        {
            _result = MessageResult.Cancel;
            await CloseViewModelAsync(true);
        }

        /// <summary>
        /// Validates the selection and closes the dialog when it is valid.
        /// </summary>
        /// <returns>
        /// Task
        /// </returns>
        private async Task OnCheckoutBranchExecuteAsync()
        {
            // This turns validation on so that ValidateFields actually reports, and Validate(true)
            // forces it to run again even if nothing has changed.
            HideValidationResults = false;
            Validate(true);

            if (HasErrors)
                return;

            // OK is recorded only when validation passes. If it fails, the dialog stays open and
            // _result keeps its previous value.
            _result = MessageResult.OK;
            await CloseViewModelAsync(true);
        }

        /// <summary>
        /// Validates the fields of the specified <see cref="ICatelDataErrorInfo" />. This method is called in
        /// <see cref="ICatelDataErrorInfo.ValidateFields" /> and allows a model to perform complex field validation without
        /// having to override the full <see cref="ICatelDataErrorInfo.ValidateFields" /> method.
        /// </summary>
        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            // Errors are suppressed until the user first tries to check out.
            if (HideValidationResults)
                return;


            // A selection is only required in Git sessions, because other sessions have no branch
            // list to pick from.
            if (IsGitVersionControlSession && SelectedVersionControlBranch is null)

                validationResults.Add(
                    FieldValidationResult.CreateError(SelectedVersionControlBranchProperty,
                        "A branch has not been selected"));
        }

        #endregion
    }
}

/*
 * Dialog view model where the user picks a version control system, fills in that system's
 * connection details, and then tests or connects. Picking a system swaps CurrentContentModel to a
 * per-system child view model, which is cached by system and whose PropertyChanged drives whether
 * Connect and Test can run. Connect validates, builds and tests a session, may offer to set a
 * missing Git remote, then publishes the session to the session service and saves and closes.
 * Saving records the connection as the last used one. A host verification failure leads to a
 * known-hosts prompt, and closing releases every cached child.
 */
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Threading;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Foundation;
using EldeTia.UI.ViewModels.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EldeTia.UI.Services.Interfaces;
using EldeTia.Wpf.Core.Helpers;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using EldeTia.Git;
using EldeTia.Git.Extensions;
using Catel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.UI.ViewModels;


public sealed class VersionControlConnectionViewModel : ViewModelBase
{
    private static readonly Catel.Logging.ILog Log = Catel.Logging.LogManager.GetLogger(typeof(VersionControlConnectionViewModel));
    private readonly IMessageService _messageService;
    private readonly IPleaseWaitService _pleaseWaitService;
    private readonly IVersionControlSessionService _versionControlConnectionService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IUIVisualizerService _uiVisualizerService;
    private readonly List<VersionControlSystem> _versionControlSystemList;
    /// <summary>
    /// Left at its default until Cancel sets Cancel or a successful Connect sets OK; callers read
    /// it through MessageResult after the dialog closes.
    /// </summary>
    private MessageResult _result;

    public static readonly PropertyData SelectedVersionControlSystemProperty =
        RegisterProperty(nameof(SelectedVersionControlSystem), typeof(VersionControlSystem), null);
    public VersionControlSystem SelectedVersionControlSystem
    {
        get
        {
            return GetValue<VersionControlSystem>(SelectedVersionControlSystemProperty);
        }

        set
        {
            // Detaches the outgoing child first, so a hidden child's property changes no longer
            // re-query the commands.
            if (CurrentContentModel != null)
            {
                CurrentContentModel.PropertyChanged -= VersionControlConnectionPropertyChanged;
            }

            // Reusing a cached child keeps details the user already typed when they switch systems
            // and come back.
            if (_versionControlSystemViewModels.TryGetValue(value,out var versionControlConnectionViewModel))
            {
                CurrentContentModel = versionControlConnectionViewModel;
                CurrentContentModel.PropertyChanged += VersionControlConnectionPropertyChanged;
            }
            else
            {
                // Children are created on first selection and seeded with the current workspace
                // directory, which is null when there is no workspace model or current workspace.
                // Only TFS and systems passing IsGitRepository get a child here, and the Git child
                // also receives the selected system value.
                if (value == VersionControlSystem.TFS)
                {
                    CurrentContentModel = new TfsConnectionViewModel(_workspaceService.WorkspaceModel?.CurrentWorkspaceViewModel?.DirectoryName);
                    _versionControlSystemViewModels[value] = CurrentContentModel;
                    CurrentContentModel.PropertyChanged += VersionControlConnectionPropertyChanged;
                }
                else if (value.IsGitRepository())
                {
                    CurrentContentModel = new GitConnectionViewModel(_workspaceService.WorkspaceModel?.CurrentWorkspaceViewModel?.DirectoryName, value);
                    _versionControlSystemViewModels[value] = CurrentContentModel;
                    CurrentContentModel.PropertyChanged += VersionControlConnectionPropertyChanged;
                }
            }

            // Stored after the child swap, so anything observing SelectedVersionControlSystem
            // already finds the matching CurrentContentModel.
            SetValue(SelectedVersionControlSystemProperty, value);
        }
    }

    public static readonly PropertyData CurrentContentModelProperty =
        RegisterProperty(nameof(CurrentContentModel), typeof(IVersionControlConnection), null); 
    /// <summary>
    /// The active child; OnConnectCanExecute and OnConnectExecute both work against it.
    /// </summary>
    public IVersionControlConnection CurrentContentModel
    {
        get
        {
            return GetValue<IVersionControlConnection>(CurrentContentModelProperty);
        }

        set
        {
            SetValue(CurrentContentModelProperty, value);
        }
    }

    public static readonly PropertyData VersionControlSessionProperty =
        RegisterProperty(nameof(VersionControlSession), typeof(IVersionControlSession), null);
    public IVersionControlSession VersionControlSession
    {
        get
        {
            return GetValue<IVersionControlSession>(VersionControlSessionProperty);
        }

        set
        {
            SetValue(VersionControlSessionProperty, value);
        }
    }

    /// <summary>
    /// The same list instance the session service exposes, captured once in the constructor.
    /// </summary>
    public List<VersionControlSystem> VersionControlSystemList { get {  return _versionControlSystemList; } }  

    public MessageResult MessageResult { get{ return _result; } }

    public ICatelCommand CancelCommand { get; set; }
    public ICatelCommand ConnectCommand { get; private set; }
    public ICatelCommand TestCommand { get; private set; }

    /// <summary>
    /// One child per system for the life of the dialog; CloseAsync unsubscribes from, closes and
    /// clears all of them.
    /// </summary>
    private Dictionary<VersionControlSystem, IVersionControlConnection> _versionControlSystemViewModels=new Dictionary<VersionControlSystem, IVersionControlConnection>();
    
    public VersionControlConnectionViewModel(IWorkspaceService workspaceService, IMessageService messageService, IPleaseWaitService pleaseWaitService, IVersionControlSessionService versionControlSessionService, IUIVisualizerService uiVisualizerService)
    {
        Argument.IsNotNull(nameof(messageService), messageService);
        Argument.IsNotNull(nameof(pleaseWaitService), pleaseWaitService);
        Argument.IsNotNull(nameof(versionControlSessionService), versionControlSessionService);
        Argument.IsNotNull(nameof(workspaceService), workspaceService);
        Argument.IsNotNull(nameof(uiVisualizerService), uiVisualizerService);

        _messageService = messageService;
        _pleaseWaitService = pleaseWaitService;
        _versionControlConnectionService = versionControlSessionService;
        _workspaceService = workspaceService;
        _uiVisualizerService = uiVisualizerService;

        Title = "Version Control Connection";

        _versionControlSystemList = _versionControlConnectionService.VersionControlSystems;

        //create the Connect command
        ConnectCommand = new TaskCommand(() => OnConnectExecute(testMode: false), OnConnectCanExecute);
        // Connect and Test share the same execute and can-execute methods and differ only in
        // testMode.
        TestCommand = new TaskCommand(() => OnConnectExecute(testMode: true), OnConnectCanExecute);
        CancelCommand = new Command(OnCancelExecuteAsync);
    }

    /// <summary>
    /// Any property change on the active child re-queries both commands, because their availability
    /// depends on the child's HasErrors.
    /// </summary>
    private void VersionControlConnectionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        ConnectCommand.RaiseCanExecuteChanged();
        TestCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Default selection order: the current session's system, then the system of the last used
    /// connection if its id is found, otherwise GIT. Example: LastUsedConnectionId "abc" with no
    /// connection whose Id is "abc" leaves notSet true, so GIT is selected.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        await base.InitializeAsync();

        bool notSet = true;
        
        // if already have a version control session then default to that
        if (_versionControlConnectionService.CurrentVersionControlSession is not null)
        {
            SelectedVersionControlSystem = _versionControlConnectionService.CurrentVersionControlSession.VersionControlSystem;
            notSet= false;
        }
        else
        {
            // otherwise default to the last used connection. If not specified default to GIT
            var lastUsedConnectionId = _versionControlConnectionService.VersionControlConnections.LastUsedConnectionId;
            if (!string.IsNullOrWhiteSpace(lastUsedConnectionId))
            {
                var lastUsedConnection = _versionControlConnectionService.VersionControlConnections.Connections.FirstOrDefault(c => c.Id == lastUsedConnectionId);
                if (lastUsedConnection is not null)
                {
                    SelectedVersionControlSystem = lastUsedConnection.VersionControlSystem;
                    notSet = false;
                }
            }
        }
        if (notSet)
             SelectedVersionControlSystem = VersionControlSystem.GIT;
    }

    /// <summary>
    /// The result is set before closing so a caller reading MessageResult sees Cancel.
    /// </summary>
    private async void OnCancelExecuteAsync()
    {
        _result = Catel.Services.MessageResult.Cancel;

        await CloseViewModelAsync(true);
    }

    /// <summary>
    /// Validates the active child, creates and tests a session, then either reports the test
    /// outcome (testMode true) or commits the session and closes the dialog (testMode false).
    /// </summary>
    private async Task OnConnectExecute(bool testMode)
    {
        if (this.CurrentContentModel == null) return;

        //enable validation of user input
        CurrentContentModel.EnableValidation = true;
        // Validation is switched on before validating so the child's errors appear in the view;
        // only the child's HasErrors stops the attempt.
        Validate(true);
        CurrentContentModel.Validate(true);
        if (CurrentContentModel.HasErrors)
        {
            await _messageService.ShowWarningAsync("There are  errors in the connection details. Please correct.", "Please Correct Errors").ConfigureAwait(false);
            return;
        }

        var userModel = this.CurrentContentModel;

        if (userModel != null)
        {
            // The busy indicator is popped and hidden in finally, so it clears on success, on host
            // verification failure and on any other exception.
            _pleaseWaitService.Push("");

            try
            {

                var versionControlSession = userModel.CreateVersionControlSession();

                // Validation or connection failures thrown here land in the catch blocks below;
                // the result of TestConnection is used only to pick the test-mode message.
                await versionControlSession.Validate();

                // test the connection
                bool connected = await versionControlSession.TestConnection();

                if (!testMode)
                {
                    // see if have a remote specified
                    if (versionControlSession.VersionControlSystem == VersionControlSystem.GIT
                        && versionControlSession is GitVersionControlSession gitVersionControlSession
                        && !string.IsNullOrWhiteSpace(versionControlSession.LocalWorkspacePath))
                    {
                        await gitVersionControlSession.InitializeConnection(CancellationToken.None);

                        if (!await gitVersionControlSession.HasRemote())
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("No remote URL configured for the GIT repository:");
                            sb.AppendLine();
                            sb.Append("'");
                            sb.Append(gitVersionControlSession.LocalWorkspacePath);
                            sb.Append("'");
                            sb.AppendLine();
                            sb.Append("Would you like the set the remote URL to:");
                            sb.AppendLine();
                            sb.Append(gitVersionControlSession.GitUrl);
                            if (await _messageService.ShowAsync(sb.ToString(),"Set Remote Url", MessageButton.YesNo, MessageImage.Question) == MessageResult.Yes)
                            {
                                await gitVersionControlSession.SetRemote();
                            }
                        }
                    }

                    // if user explicitly hits Connect, we need to set the VersionControlSession
                    _result = MessageResult.OK;
                    // The session goes to this view model, where SaveAsync reads it, and to the
                    // session service as both the current session and a new collection entry.
                    VersionControlSession = versionControlSession;
                    _versionControlConnectionService.VersionControlSessionModel.CurrentVersionControlSession = versionControlSession;
                    _versionControlConnectionService.VersionControlSessionModel.VersionControlSessionCollection.Add(versionControlSession);
                    // Saving runs SaveAsync, which persists the connection record, before the
                    // dialog closes.
                    await TaskHelper.RunAndWaitAsync(async () => await this.SaveAndCloseViewModelAsync());
                }
                else
                {
                    if (_messageService is not null)
                    {
                        // Test mode only reports the outcome; no session is stored and the dialog
                        // stays open.
                        if (connected)
                        {
                            await _messageService.ShowInformationAsync($"Successfully connected to version control system {versionControlSession.ConnectionSummary}", "Version Control Connection Test Successful");
                        }
                        else
                        {
                            await _messageService.ShowInformationAsync($"Failed to connect to version control system {versionControlSession.ConnectionSummary}", "Version Control Connection Test Failed");
                        }
                    }
                }
            }
            catch (HostVerificationException hve)
            {
                Log.Warning(hve);
                await ValidateKnownHosts(hve.Url);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (_messageService is not null)
                {
                    // Any other failure is logged and shown using the exception's flattened text.
                    await _messageService.ShowErrorAsync(ex.Flatten(), "Version Control Connection Failed");
                }
            }
            finally
            {
                _pleaseWaitService.Pop();
                _pleaseWaitService.Hide();
            }
        }
    }

    /// <summary>
    /// Returns true only when the host was not yet known and was added successfully. A host that is
    /// already known, a user Cancel, or a failed add all return false.
    /// </summary>
    private async Task<bool> ValidateKnownHosts(string Url)
    {
        var ok = false;
        try
        {
            var settings = ServiceLocator.Default.GetRequiredService<ISettingsService>();
            // The known-hosts helper is built using the application setting that chooses Git
            // executables from the system path.
            var knownHosts = new KnownHosts(settings.ApplicationSettings.UseGitExecutablesFromSystemPath);
            var (valid, host)=await knownHosts.GetKnownHost(Url);
            if(!valid)
            {
                string errorMessage = string.Empty;

                // Cancel leaves errorMessage empty, so nothing further is shown and false is
                // returned.
                if (await _messageService.ShowAsync(String.Format("The authenticity of host '{0}' cannot be established.\n\nAre you sure you want to continue connecting, this will add '{1}' to your list of known hosts.",host, host), "Warning", MessageButton.OKCancel, MessageImage.Warning)
                    == MessageResult.OK)
                {

                        // An indeterminate progress dialog is dispatched to the UI thread while
                        // the add runs; its single task is marked complete in finally whether the
                        // add succeeded, failed or threw.
                        var progressViewModel = new ProgressViewModel() { IsIndeterminate = true };

                        try
                        {

                            progressViewModel.AddAnonymousTask(1);
                            await Catel.Windows.Threading.DispatcherExtensions.BeginInvoke(DispatcherHelper.CurrentDispatcher, () => { _uiVisualizerService.ShowDialogAsync(progressViewModel); });
                            try
                            {
                                progressViewModel.Status = string.Format("Adding {0} to Known Hosts",host);
                                if (!await knownHosts.AddKnownHost(Url))
                                {
                                    errorMessage = string.Format("Failed to add {0} to Known Hosts", host) ;
                                }
                                else
                                {
                                    ok=true;       
                                }
                            }
                            catch(Exception e)
                            {
                                // The error text combines the host with the exception message; it
                                // is logged here and shown to the user after the progress task
                                // completes.
                                StringBuilder sb = new StringBuilder();
                                sb.Append(string.Format("An error occurred while adding '{0}' to known hosts",host));
                                sb.Append(Environment.NewLine);
                                sb.Append(e.Message);
                                errorMessage=sb.ToString();
                                Log.Error(e,sb.ToString());
                            }
                        }
                        finally
                        {
                            progressViewModel.TaskCompleted();
                        }
                    
                }

                // Only a failed or thrown add reaches this branch, so an error dialog is shown at
                // most once per call.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    await _messageService.ShowErrorAsync(errorMessage, "Error");
                    return ok;
                }
            }
        }
        catch (Exception e)
        {
            Log.Error(e);
            if (_messageService is not null)
            {
                await _messageService.ShowErrorAsync(e.Message, "Error");
            }
        }

        return ok;

    }

    /// <summary>
    /// Connect and Test are available only when a child exists and currently reports no errors.
    /// </summary>
    private bool OnConnectCanExecute() => CurrentContentModel != null && !CurrentContentModel.HasErrors;

    /// <summary>
    /// Runs only through SaveAndCloseViewModelAsync after a successful Connect. When
    /// VersionControlSession is null it saves nothing, and it returns true in every case.
    /// </summary>
    protected override async Task<bool> SaveAsync()
    {

        await Task.Run(() =>
        {
            // set last used connection to version control connection
            if (this.VersionControlSession != null)
            {
                var connections = _versionControlConnectionService.VersionControlConnections;

                connections.LastUsedConnectionId = this.VersionControlSession.ConnectionId;

                // The connection record is matched by the session's ConnectionId and created if
                // missing, so reconnecting with the same id updates one record instead of adding a
                // duplicate.
                var connection = connections.Connections.FirstOrDefault(x =>x.Id == VersionControlSession.ConnectionId);
                
                if(connection == null) 
                {
                    connection=new VersionControlConnection();
                    connection.Id = VersionControlSession.ConnectionId;
                    connections.Connections.Add(connection);
                }

                connection.VersionControlSystem=VersionControlSession.VersionControlSystem;
                connection.ConnectionString=VersionControlSession.ConnectionString;
                // The last-used time is stored in UTC.
                connection.LastUsed=DateTime.UtcNow;
                _versionControlConnectionService.SaveVersionControlPropertiesAsync();
            }
        });
        return true;
    }

    /// <summary>
    /// Every cached child is unsubscribed and closed, including those not currently shown, before
    /// the cache is cleared and base closing runs.
    /// </summary>
    protected override async Task CloseAsync()
    {
        foreach (var viewModel in _versionControlSystemViewModels)
        {
            viewModel.Value.PropertyChanged -= VersionControlConnectionPropertyChanged;
            await viewModel.Value.CloseViewModelAsync();
        }

        _versionControlSystemViewModels.Clear();

        await base.CloseAsync();
    }
}

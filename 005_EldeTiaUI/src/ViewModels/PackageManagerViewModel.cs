/*
 * Lets the user search configured package sources, pick a package and deploy it, run a what-if,
 * verify it or export it as a script for the current workspace. Refresh loads the source list from
 * application settings at initialization and again whenever a PackageSourceEvent arrives through
 * the event aggregator. The view model subscribes to that aggregator in its constructor and
 * unsubscribes on close. FindPackages fills PackagesCollection from the chosen sources, and the
 * chosen SelectedItem enables the four package commands. Deploy, what-if and export first install
 * the package into the workspace working directory and then work from the manifest files found
 * there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Catel;
using Catel.Collections;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Catel.Windows.Threading;
using EldeTia.Core.EventAggregator;
using EldeTia.Core.Extensions;
using EldeTia.Core.Models.Interfaces;
using EldeTia.Core.Services;
using EldeTia.Core.Services.Interfaces;
using EldeTia.Core.Utils;
using EldeTia.Foundation;
using EldeTia.PackageManager;
using EldeTia.UI.Extensions;
using EldeTia.UI.Helpers;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Base;
using EldeTia.UI.ViewModels.Interfaces;
using EldeTia.Wpf.Core.Helpers;

using Telerik.Windows.Controls;

namespace EldeTia.UI.ViewModels;

public sealed class PackageManagerViewModel : DocumentViewModel, IPackageManagerViewModel, IHandle<PackageSourceEvent>
{
    /// <summary>
    /// Source value of the synthetic "All" entry that Refresh adds. FindPackages treats it as a
    /// marker and expands it into every other source instead of querying it.
    /// </summary>
    private const string AllPackages = "All Packages";
    private static readonly ILog Log = LogManager.GetLogger(typeof(PackageManagerViewModel));
    /// <summary>
    /// Loaded once and shared by every instance as the document icon.
    /// </summary>
    private static readonly System.Windows.Media.ImageSource ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/32/NugetPackage.png"));
    public static readonly PropertyData PackageFilterProperty = RegisterProperty(nameof(PackageFilter), typeof(string));
    public static readonly PropertyData IncludePreReleaseProperty = RegisterProperty(nameof(IncludePreRelease), typeof(bool));

    public static readonly PropertyData PackageSourcesProperty = RegisterProperty(nameof(PackageSources), typeof(ObservableCollection<PackageSource>));

    public static readonly PropertyData SelectedItemProperty = RegisterProperty(nameof(SelectedItem), typeof(PackageEntry));
    public static readonly PropertyData DatabaseNameProperty = RegisterProperty(nameof(DatabaseName), typeof(string));
    /// <summary>
    /// Registered under the name SelectedPackageSource, which the SelectedPackageSource property
    /// reads and writes.
    /// </summary>
    public static readonly PropertyData SelectedPackageSourcesProperty = RegisterProperty(nameof(SelectedPackageSource), typeof(PackageSource));
    /// <summary>
    /// Cleared and refilled by each FindPackages run.
    /// </summary>
    public static readonly PropertyData PackagesProperty = RegisterProperty(nameof(PackagesCollection), typeof(FastObservableCollection<PackageEntry>));

    private readonly ISettingsService _settingsService;

    private readonly IUIVisualizerService _uiVisualizerService;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IViewModelFactory _viewModelFactory;
    private readonly IDbSessionService _dbSessionService;
    private readonly ISaveFileService _saveFileService;
    private readonly ICleanUpService _cleanUpService;

    public ICatelCommand OpenPackageSourceSettingsCommand { get; }

    public ICatelCommand FindPackagesCommand { get; }

    public ICatelCommand DeployCommand { get; }
    public ICatelCommand WhatIfCommand { get; }

    public ICatelCommand VerifyCommand { get; }

    public ICatelCommand ExportScriptCommand { get; }

    public string PackageFilter
    {
        get => GetValue<string?>(PackageFilterProperty);
        set => SetValue(PackageFilterProperty, value);
    }

    public bool IncludePreRelease
    {
        get => GetValue<bool>(IncludePreReleaseProperty);
        set => SetValue(IncludePreReleaseProperty, value);
    }

    public ObservableCollection<PackageSource> PackageSources
    {
        get => GetValue<ObservableCollection<PackageSource>>(PackageSourcesProperty);
        set => SetValue(PackageSourcesProperty, value);
    }


    public PackageEntry SelectedItem
    {
        get => GetValue<PackageEntry>(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public string DatabaseName
    {
        get => GetValue<string>(DatabaseNameProperty);
        set => SetValue(DatabaseNameProperty, value);
    }

    public PackageSource SelectedPackageSource
    {
        get => GetValue<PackageSource>(SelectedPackageSourcesProperty);
        set => SetValue(SelectedPackageSourcesProperty, value);
    }

    public FastObservableCollection<PackageEntry> PackagesCollection
    {
        get => GetValue<FastObservableCollection<PackageEntry>>(PackagesProperty);
        set => SetValue(PackagesProperty, value);
    }

    /// <summary>
    /// Returns false for every property name, so edits to the filter, selection or sources are
    /// never reported as changes that update IsDirty.
    /// </summary>
    protected override bool ShouldPropertyChangeUpdateIsDirty(string propertyName)
    {
        return false;
    }

    public PackageManagerViewModel(ISettingsService settingsService, ICommandManager commandManager, IViewModelFactory viewModelFactory,
        ICleanUpService cleanUpService, IMessageService messageService, IUIVisualizerService uiVisualizerService,
        IWorkspaceService workspaceService, IDbSessionService dbSessionService, ISaveFileService saveFileService,
        IEventAggregatorService eventAggregatorService) : base(commandManager, messageService)
    {
        Argument.IsNotNull(nameof(settingsService), settingsService);
        Argument.IsNotNull(nameof(uiVisualizerService), uiVisualizerService);
        Argument.IsNotNull(nameof(eventAggregatorService), eventAggregatorService);
        Argument.IsNotNull(nameof(workspaceService), workspaceService);
        Argument.IsNotNull(nameof(viewModelFactory), viewModelFactory);
        Argument.IsNotNull(nameof(dbSessionService), dbSessionService);
        Argument.IsNotNull(nameof(saveFileService), saveFileService);
        Argument.IsNotNull(nameof(cleanUpService), cleanUpService);
        _settingsService = settingsService;


        _uiVisualizerService = uiVisualizerService;
        _eventAggregatorService = eventAggregatorService;
        _workspaceService = workspaceService;
        _viewModelFactory = viewModelFactory;
        _dbSessionService = dbSessionService;
        _saveFileService = saveFileService;
        // Subscribing here means Handle can call Refresh as soon as the instance exists.
        // OnClosedAsync removes the subscription.
        _eventAggregatorService.Subscribe(this);
        _cleanUpService = cleanUpService;

        ContentId = EldeTia.Core.Extensions.EnumExtensions.ToDescription(ContentId.PackageManager);
        DocumentKey = EldeTia.Core.Extensions.EnumExtensions.ToDescription(DocumentId.PackageManagerView);

        IconSource = ImageSource;
        PackageSources = new FastObservableCollection<PackageSource>();
        OpenPackageSourceSettingsCommand = new TaskCommand(OpenPackageSourceSettings);
        // Search stays disabled until PackageFilter holds non-whitespace text.
        FindPackagesCommand = new TaskCommand(FindPackages, CanFindPackages);
        DeployCommand = new TaskCommand(RunDeploymentAsync, CanDeploy);
        WhatIfCommand = new TaskCommand(RunWhatIfAsync, CanDeploy);
        VerifyCommand = new TaskCommand(RunVerifyAsync, CanVerify);
        ExportScriptCommand = new TaskCommand(ExportScriptAsync, CanExportScript);
        PackagesCollection = new FastObservableCollection<PackageEntry>();
        Title = "Package Manager";
    }

    /// <summary>
    /// The verify, deploy, what-if and export commands all share one gate: a package must be
    /// selected.
    /// </summary>
    private bool CanVerify()
    {
        return SelectedItem != null;
    }

    private bool CanDeploy()
    {
        return SelectedItem != null;
    }

    private bool CanExportScript()
    {
        return SelectedItem != null;
    }

    /// <summary>
    /// Writes the selected package's scripts to a file the user picks, one file per run. The
    /// install and export run on a background task while a progress dialog is shown. Failures
    /// inside that task come back as an AggregateException and are reported in one error message.
    /// </summary>
    private async Task ExportScriptAsync()
    {
        try
        {
            if (_workspaceService.WorkspaceModel.CurrentWorkspaceViewModel == null)
            {
                await MessageService.ShowWarningAsync("Please connect to a Workspace", "Workspace Not Found");
                return;
            }

            // Stays empty for Oracle, so the Oracle export gets an empty delimiter.
            string scriptDelimiter = string.Empty;
            var context = new DetermineSaveFileContext();
            DatabaseVendor databaseVendor = _dbSessionService.DatabaseProperties.LastVendor;
            // Microsoft and any vendor other than Oracle both get a .sql file with the "GO"
            // delimiter and the last Microsoft directory. Only Oracle gets a .zip and its own last
            // directory.
            if (DatabaseVendor.Microsoft.Equals(databaseVendor))
            {
                context.InitialDirectory = _settingsService.ApplicationSettings.LastMicrosoftDeploymentDirectory;
                context.Filter = "Sql File|*.sql";
                scriptDelimiter = "GO";
            }
            else if (DatabaseVendor.Oracle.Equals(databaseVendor))
            {
                context.InitialDirectory = _settingsService.ApplicationSettings.LastOracleDeploymentDirectory;
                context.Filter = "Zip File|*.zip";
            }
            else
            {
                context.InitialDirectory = _settingsService.ApplicationSettings.LastMicrosoftDeploymentDirectory;
                context.Filter = "Sql File|*.sql";
                scriptDelimiter = "GO";
            }

            var result = await _saveFileService.DetermineFileAsync(context);
            if (result.Result)
            {
                var progressViewModel = new ProgressViewModel();
                progressViewModel.IsIndeterminate = true;
                // Registers one anonymous task. The single TaskCompleted call in the background
                // task's finally block matches it, on success and on failure alike.
                progressViewModel.AddAnonymousTask(1);
                var extract = Task.Run(async () =>
                {
                    try
                    {
                    // SelectedItem is read when the background task starts running, not when the
                    // command was invoked.
                    var package = SelectedItem;
                    var packageManagerService = new PackageManagerService(package.PackageSource, _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.WorkingDirectory);
                    // The install folder is registered for clean-up on close, so the extracted
                    // package files are temporary.
                    _cleanUpService.CleanDirectoryOnClose(packageManagerService.PackageFolder);
                    var packagesFolder =  await packageManagerService.TryInstallPackagesAsync(package);
                    if (packagesFolder != null && packagesFolder.Exists)
                    {
                        // Only the first manifest file found is exported, whereas deploy and
                        // what-if iterate over every manifest.
                        var fileManifest = packagesFolder.GetFiles("*.mf").FirstOrDefault();
                        // With no folder or no manifest, nothing is exported and the outer finally
                        // still calls TaskCompleted.
                        if (fileManifest != null && fileManifest.Exists)
                        {
                            var fileManifestService = new FileManifestService(fileManifest);
                            fileManifestService.InitializeScriptItems();
                            var scriptItems = fileManifestService.GetScriptItems();
                            try
                            {
                                var exportFile = new FileInfo(result.FileName);
                                // Any vendor other than Oracle is written with
                                // CreateMicrosoftFile. The directory that is remembered matches
                                // the vendor branch chosen earlier.
                                if (!DatabaseVendor.Oracle.Equals(databaseVendor))
                                {
                                    scriptItems.CreateMicrosoftFile(exportFile.FullName,scriptDelimiter);
                                    _settingsService.ApplicationSettings.LastMicrosoftDeploymentDirectory = exportFile.DirectoryName;
                                }
                                else if (DatabaseVendor.Oracle.Equals(databaseVendor))
                                {
                                    scriptItems.CreateOracleFile(exportFile.FullName, scriptDelimiter);
                                    _settingsService.ApplicationSettings.LastOracleDeploymentDirectory = exportFile.DirectoryName;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Logs the error and tries to delete a partly written export file.
                                // Errors from the delete itself are swallowed so they cannot hide
                                // the original exception.
                                try
                                {
                                    Log.Error(ex);
                                    if (File.Exists(result.FileName))
                                    {
                                        File.Delete(result.FileName);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                // Cancels the progress dialog and rethrows, so the exception ends
                                // up in the task and surfaces at Task.WaitAll.
                                progressViewModel.CancelCommand.Execute();
                                throw;
                            }
                        }
                    }
                    }
                    finally
                    {
                        progressViewModel.TaskCompleted();
                    }
                }, progressViewModel.CancellationToken);

                // The dialog is awaited first; the wait on the extract task only happens after the
                // dialog has closed.
                await _uiVisualizerService.ShowDialogAsync(progressViewModel);
                try
                {
                    Task.WaitAll(extract);
                }
                catch (AggregateException age)
                {
                    StringBuilder sb = new StringBuilder();
                    int count = 0;
                    // The predicate returns true for every inner exception, so Handle marks all of
                    // them handled and does not rethrow. Only the first ten messages go into the
                    // text. For example, with 12 inner exceptions, count ends at 12 but the
                    // message has 10 lines.
                    age.Handle(x =>
                    {
                        if (count < 10)
                        {
                            sb.Append(x.Message);
                            sb.Append(Environment.NewLine);
                        }
                        count++;
                        return true;
                    });
                    await MessageService.ShowErrorAsync(sb.ToString(), "");
                }
            }
        }
        catch (Exception e)
        {
            // Any other failure is reported through the UI dispatcher, using the innermost
            // exception's message.
            await DispatcherHelper.CurrentDispatcher.BeginInvoke(() => MessageService.ShowErrorAsync($"Unexpected error: " + FileUtils.GetInnermostException(e).Message, "Error"));
        }
    }

    /// <summary>
    /// Asks for a database connection, with execution and reversal mode choices disabled. It then
    /// opens a DeploymentVerifyViewModel pane that verifies the package against the chosen session.
    /// </summary>
    private async Task RunVerifyAsync()
    {
        if (SelectedItem == null)
        {
            return;
        }

        // The package is captured before the connection dialog opens, so changing the selection
        // while the dialog is up does not change what is verified.
        var package = SelectedItem;
        if (_workspaceService.WorkspaceModel.CurrentWorkspaceViewModel == null)
        {
            await MessageService.ShowWarningAsync("Please connect to a Workspace", "Workspace Not Found");
            return;
        }
        var viewModel = new DatabaseConnectionViewModel { IsExecutionModeEnabled = false, IsReversalModeEnabled = false };
        var result = await _uiVisualizerService.ShowDialogAsync(viewModel);
        // The dialog must return true and also report MessageResult.OK; a cancelled or closed
        // dialog does nothing.
        if (result.HasValue && result.Value && viewModel.MessageResult == MessageResult.OK)
        {
            
            var vm = _viewModelFactory.CreateViewModel<DeploymentVerifyViewModel>();
            vm.ContentId = Guid.NewGuid().ToString();
            var workspace = _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel;
            workspace.Panes.Add(vm);
            workspace.ActiveContent = vm;
            // Verification starts on a separate task only after the pane raises InitializedAsync,
            // so it runs against an initialized view model.
            vm.InitializedAsync += (sender, args) => Task.Factory.StartNew(async o =>
            {
                await vm.RunVerificationFromPackageAsync(package, viewModel.DatabaseSession);
            }, CancellationToken.None);
        }
    }

    /// <summary>
    /// Installs the selected package and opens one DeploymentLogViewModel pane per manifest file.
    /// Each pane runs its manifest with CommitMode.Rollback and ReversalMode.None, so the run is
    /// made without committing.
    /// </summary>
    private async Task RunWhatIfAsync()
    {
        if (SelectedItem == null)
        {
            return;
        }
        if (_workspaceService.WorkspaceModel.CurrentWorkspaceViewModel == null)
        {
            await MessageService.ShowWarningAsync("Please connect to a Workspace", "Workspace Not Found");
            return;
        }
        var viewModel = new DatabaseConnectionViewModel{IsExecutionModeEnabled = false, IsReversalModeEnabled = false};
        var result = await _uiVisualizerService.ShowDialogAsync(viewModel);
        if (result.HasValue && result.Value && viewModel.MessageResult == MessageResult.OK)
        {
            // Here the package is read after the connection dialog closes, unlike in
            // RunVerifyAsync.
            var package = SelectedItem;
            var packageManagerService = new PackageManagerService(package.PackageSource, _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.WorkingDirectory);
            _cleanUpService.CleanDirectoryOnClose(packageManagerService.PackageFolder);
            var packagesFolder =  await packageManagerService.TryInstallPackagesAsync(package);
            if (packagesFolder != null && packagesFolder.Exists)
            {
                // An installed folder without any .mf file opens no panes and shows no message.
                var manifestFiles = packagesFolder.GetFiles("*.mf");
                foreach (var fi in manifestFiles)
                {
                    // For example, two manifests give two panes. Each handler captures its own fi,
                    // so each pane runs its own manifest, and the last pane added becomes the
                    // active content.
                    var vm = _viewModelFactory.CreateViewModel<DeploymentLogViewModel>();
                    vm.ContentId = Guid.NewGuid().ToString();
                    _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.Panes.Add(vm);
                    _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.ActiveContent = vm;

                    vm.InitializedAsync += (sender, args) => Task.Factory.StartNew(o =>
                        {
                            // The returned task is not awaited inside the started task, so the
                            // start-up task finishes as soon as the deployment has been launched.
                            vm.RunDeploymentFromManifestAsync(package.Identity, fi.FullName, CommitMode.Rollback, ReversalMode.None, viewModel.DatabaseSession).ConfigureAwait(false);
                        }, CancellationToken.None);
                }
            }
        }
    }

    /// <summary>
    /// Same flow as RunWhatIfAsync, but the connection dialog enables execution and reversal modes.
    /// Each manifest then runs with the modes the user picked.
    /// </summary>
    private async Task RunDeploymentAsync()
    {
        if (SelectedItem == null)
        {
            return;
        }
        if (_workspaceService.WorkspaceModel.CurrentWorkspaceViewModel == null)
        {
            await MessageService.ShowWarningAsync("Please connect to a Workspace", "Workspace Not Found");
            return;
        }
        var viewModel = new DatabaseConnectionViewModel { IsExecutionModeEnabled = true, IsReversalModeEnabled = true};
        var result = await _uiVisualizerService.ShowDialogAsync(viewModel);
        if (result.HasValue && result.Value && viewModel.MessageResult == MessageResult.OK)
        {
            var package = SelectedItem;
            var packageManagerService = new PackageManagerService(package.PackageSource, _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.WorkingDirectory);
            _cleanUpService.CleanDirectoryOnClose(packageManagerService.PackageFolder);
            var packagesFolder =  await packageManagerService.TryInstallPackagesAsync(package);
            if (packagesFolder != null && packagesFolder.Exists)
            {
                var manifestFiles = packagesFolder.GetFiles("*.mf");
                foreach (var fi in manifestFiles)
                {
                    var vm = _viewModelFactory.CreateViewModel<DeploymentLogViewModel>();
                    vm.ContentId = Guid.NewGuid().ToString();
                    _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.Panes.Add(vm);
                    _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.ActiveContent = vm;

                    vm.InitializedAsync += (sender, args) => Task.Factory.StartNew(o =>
                        {
                            vm.RunDeploymentFromManifestAsync(package.Identity, fi.FullName, viewModel.SelectedExecutionMode, viewModel.SelectedReversalMode, viewModel.DatabaseSession).ConfigureAwait(false);
                        }, CancellationToken.None);
                }
            }
        }
    }

    /// <summary>
    /// Installs the selected package into the workspace working directory. It returns the set of
    /// dependent packages reported by GetFilesFromPackages. It needs a current workspace and a
    /// selected item, and it checks neither.
    /// </summary>
    private async Task<HashSet<string>> ExtractPackage()
    {
        var package = SelectedItem;
        var packageManagerService = new PackageManagerService(package.PackageSource, _workspaceService.WorkspaceModel.CurrentWorkspaceViewModel.WorkingDirectory);

        _cleanUpService.CleanDirectoryOnClose(packageManagerService.PackageFolder);
        await packageManagerService.TryInstallPackagesAsync(package);
        packageManagerService.GetFilesFromPackages(package, out var dependentPackages);
        return dependentPackages;
    }
        
    private bool CanFindPackages()
    {
        return !string.IsNullOrWhiteSpace(PackageFilter);
    }

    /// <summary>
    /// Collects source definitions from the selected source, then streams matching packages into
    /// PackagesCollection one at a time. IsBusy is cleared in the finally block whether the search
    /// succeeds, fails or is cancelled.
    /// </summary>
    private async Task FindPackages(CancellationToken cancellationToken)
    {
        try
        {
            IsBusy = true;
            // If no source is selected, this list stays empty and the search still runs with no
            // sources.
            List<PackageSourceDefinition> sources = [];
            if (SelectedPackageSource != null)
            {
                if (SelectedPackageSource.Source == AllPackages)
                {
                    // The "All" marker expands to every source except itself.
                    foreach (var source in PackageSources.Where(s => s.Source != AllPackages))
                    {
                        List<string>? tagsFilter = null;
                        if (!String.IsNullOrWhiteSpace(source.TagsFilter))
                        {
                            // Tags are split on commas, dropping empty pieces but not trimming
                            // spaces. For example, "db,,core" gives ["db","core"], while "db,
                            // core" gives ["db"," core"]. A blank or whitespace TagsFilter gives
                            // null rather than an empty list.
                            tagsFilter = new List<string>(source.TagsFilter.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                        }
                        sources.Add(new PackageSourceDefinition(source.Source,tagsFilter));
                    }
                }
                else
                {
                    List<string>? tagsFilter = null;
                    if (!String.IsNullOrWhiteSpace(SelectedPackageSource.TagsFilter))
                    {
                        tagsFilter = new List<string>(SelectedPackageSource.TagsFilter.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                    sources.Add(new PackageSourceDefinition(SelectedPackageSource.Source,tagsFilter));
                }
            }
            PackagesCollection.Clear();
            var packageManagerService = new PackageManagerService(sources);
            await foreach (var package in packageManagerService.ListPackages(PackageFilter, IncludePreRelease).WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                PackagesCollection.Add(package);
            }
        }
        catch (Exception e)
        {
            IsBusy = false;
            Log.Error(e, $"{nameof(PackageManagerViewModel)}: Failed to {nameof(FindPackages)}");
            // Shows the raw exception message to the user after logging the full exception.
            await MessageService.ShowErrorAsync(e.Message ?? string.Empty, "Find Package Error");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Settings are saved only when the settings dialog returns true. Any exception is logged and
    /// not shown to the user.
    /// </summary>
    private async Task OpenPackageSourceSettings(CancellationToken arg)
    {
        try
        {
            var result = await _uiVisualizerService.ShowDialogAsync<SettingsPackageSourceViewModel>();
            if (result.HasValue && result.Value)
            {
                _settingsService.SaveSettings();
            }

        }
        catch (Exception e)
        {
            Log.Error(e);
        }
    }

    protected override Task InitializeAsync()
    {
        // Sources are loaded before base initialization, so the list is in place when the view is
        // initialized.
        Refresh();
        return base.InitializeAsync();
    }
    /// <summary>
    /// Rebuilds PackageSources from settings while keeping the previous selection by name. Any
    /// exception is logged and leaves whatever the list held at that point.
    /// </summary>
    private void Refresh()
    {
        try
        {
            // The old selection must be captured before Clear, because it is matched by name after
            // the rebuild.
            var selected = SelectedPackageSource;
            PackageSources.Clear();

            // With no configured sources (null or empty array), the list stays empty and
            // SelectedPackageSource is left unchanged.
            if (_settingsService.ApplicationSettings.PackageSources is { Length: > 0 })
            {
                // The list was just cleared, so this check always passes and "All" is always the
                // first entry.
                if (PackageSources.All(p => p.Name != "All"))
                {
                    var all = new PackageSource { Name = "All", Source = AllPackages };
                    PackageSources.Add(all);
                    if (selected == null)
                    {
                        // only set on refresh the first time.
                        SelectedPackageSource = all;
                    }
                }

                foreach (var packageSource in _settingsService.ApplicationSettings.PackageSources)
                {
                    // Duplicate names in settings are skipped, so the first source with a given
                    // name wins.
                    if (PackageSources.All(p => p.Name != packageSource.Name))
                    {
                        PackageSources.Add(packageSource);
                    }
                }

                PackageSource? ps;
                // With no earlier selection, "All" is chosen. Otherwise the entry with the old
                // selection's name is chosen.
                if (selected == null)
                {
                    ps = PackageSources.FirstOrDefault(p => p.Source == AllPackages);
                }
                else
                {
                    ps = PackageSources.FirstOrDefault(p => p.Name == selected.Name);
                }

                // If the old selection's name is gone, for example "Internal" was removed in
                // settings, the first entry is chosen. That is always "All".
                ps ??= PackageSources.FirstOrDefault();
                SelectedPackageSource = ps;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"{nameof(PackageManagerViewModel)}::{nameof(Refresh)}()");
        }
    }

    protected override async Task OnClosedAsync(bool? result)
    {
        try
        {
            // An error during unsubscribe is ignored so base closing still runs.
            _eventAggregatorService.Unsubscribe(this);
        }
        catch (Exception)
        {
            // ignore
        }
        await base.OnClosedAsync(result);
    }

    public void Handle(PackageSourceEvent message)
    {
        // The event may arrive off the UI thread; Refresh is moved onto the dispatcher because it
        // changes collections the view is bound to.
        DispatcherHelper.CurrentDispatcher.InvokeIfRequired(Refresh);
    }
}

/*
 * Keeps one current task-tracking session, either Azure or Jira, and stores each vendor's
 * connection settings through the inherited JSON settings store. Construction subscribes to
 * session changes, loads the stored settings and then rebuilds the session for the last chosen
 * vendor. A session can be restored at startup, chosen in the connection dialog or cleared after a
 * failure. Every assignment passes through the change subscription into Save, which skips null but
 * otherwise replaces that vendor's stored entry, publishes a change event and writes the file.
 * When the dialog's Azure page asks for it, the same server and collection also become the active
 * version control connection.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using EldeTia.Azure;
using EldeTia.Client.Contracts.Settings;
using EldeTia.Client.Events;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using EldeTia.Common.Logging;
using EldeTia.Common.Services.Interfaces;
using EldeTia.Common.Utils;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.Jira;
using EldeTia.VersionControl.Interfaces;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace EldeTia.Client.Services;

public class ActivityService : BaseSettingsService<ActivitySettings>, IActivityService
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    
    /// <summary>
    /// Backing field for ActivitySession. Only the setter should write it, so that change
    /// notification and disposal of the previous session both happen.
    /// </summary>
    private IActivitySession? _activitySession;
    
    private readonly IViewModelFactory _viewModelFactory;
    private readonly IEventAggregatorService _eventAggregatorService;
    private readonly IVisualizerService _visualizerService;
    private readonly IVersionControlSessionService _versionControlSessionService;

    /// <summary>
    /// Vendors the dialog may preselect. A stored vendor outside this list falls back to Azure in
    /// ShowActivitySessionDialog.
    /// </summary>
    public List<ActivityVendor> Vendors { get; }
    
    public IActivitySession? ActivitySession
    {
        get => _activitySession;
        set
        {
            // The outgoing session is captured before the swap and disposed after change
            // notification, if it implements IDisposable.
            var old = _activitySession;
            this.RaiseAndSetIfChanged(ref _activitySession, value);
            (old as IDisposable)?.Dispose();
        }
    }

    public ActivityService(IViewModelFactory viewModelFactory, IVersionControlSessionService versionControlSessionService,
        IEventAggregatorService eventAggregatorService, IVisualizerService visualizerService)
    {
        _logger = LogManager.GetCurrentClassLogger();
        Vendors = new List<ActivityVendor> { ActivityVendor.Azure, ActivityVendor.Jira };
        ArgumentNullException.ThrowIfNull(viewModelFactory);
        ArgumentNullException.ThrowIfNull(versionControlSessionService);
        ArgumentNullException.ThrowIfNull(eventAggregatorService);
        ArgumentNullException.ThrowIfNull(visualizerService);
        
        _viewModelFactory = viewModelFactory;
        _versionControlSessionService = versionControlSessionService;
        _eventAggregatorService = eventAggregatorService;
        _visualizerService = visualizerService;

        // WhenAnyValue emits the current value, null, at once, and Save ignores null. Subscribing
        // before Load therefore never touches unloaded settings, and every later non-null
        // assignment triggers a save and an event.
        this.WhenAnyValue(x => x.ActivitySession)
            .Subscribe(Save);
        // Load must run before RestoreLastSession, which reads Settings.ActivityVendor and the
        // stored connection list.
        Load();

        // The restored session is assigned through the subscription, so its settings are saved
        // again with a new LastUpdated and an ActivitySessionChangedEvent is published during
        // construction.
        RestoreLastSession();
    }

    private void RestoreLastSession()
    {
        try
        {
            // There is nothing to restore when the settings are missing or hold no connections.
            if (Settings?.ActivityConnectionSettings is not { Count: > 0 })
            {
                return;
            }

            // Only the entry whose vendor matches the last selected vendor is used. For example,
            // with vendor Jira and entries for both Azure and Jira, the Jira entry is restored.
            var savedSettings = Settings.ActivityConnectionSettings
                .FirstOrDefault(s => s.ActivityVendor == Settings.ActivityVendor);

            if (savedSettings is null)
            {
                return;
            }

            // Create session directly in the service layer - no ViewModel dependency
            IActivitySession? session = savedSettings switch
            {
                AzureActivityConnectionSettings azureSettings => new AzureTaskTrackingSession(azureSettings),
                JiraActivityConnectionSettings jiraSettings => new JiraTaskTrackingSession(jiraSettings),
                _ => null
            };

            // A settings subtype that matches neither pattern yields null and leaves
            // ActivitySession unset.
            if (session is not null)
            {
                ActivitySession = session;
                _logger.LogInformation("Restored {Vendor} activity session from saved settings", Settings.ActivityVendor);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including one from a session constructor, is logged so the service
            // constructor still completes.
            _logger.LogWarning(ex, "Failed to restore last activity session");
        }
    }

    /// <summary>
    /// Returns true only when the dialog closes with OK. Cancel, any other result or an exception
    /// returns false, and an exception also clears the current session.
    /// </summary>
    public async Task<bool> ShowActivitySessionDialog()
    {
        try
        {
            var activityConnectionViewModel = _viewModelFactory.CreateViewModel<ActivityConnectionViewModel>();
            var selectedVendor = Settings.ActivityVendor;
            // A stored vendor not offered in Vendors is replaced by Azure before the dialog opens.
            if (!Vendors.Contains(selectedVendor))
            {
                selectedVendor = ActivityVendor.Azure;
            }
            activityConnectionViewModel.SelectedActivityVendor = selectedVendor;
            await _visualizerService.ShowDialog(activityConnectionViewModel);

            switch (activityConnectionViewModel.DialogResult)
            {
                case DialogResult.OK:
                    Settings.ActivityVendor = activityConnectionViewModel.SelectedActivityVendor;

                    // Makes sure the chosen vendor has a stored entry, creating a default one from
                    // the factory if none exists. When the session is not null, the assignment
                    // below then replaces that entry with the session's own settings.
                    var encodedRemoteSettings = Settings.ActivityConnectionSettings.FirstOrDefault(settings => settings.ActivityVendor == activityConnectionViewModel.SelectedActivityVendor);
                    if (encodedRemoteSettings is null)
                    {
                        encodedRemoteSettings =
                            ActivityConnectionSettingsFactory.Create(Settings.ActivityVendor);
                        Settings.ActivityConnectionSettings.Add(encodedRemoteSettings);
                    }
                    
                    // Goes through the property setter, so the previous session is disposed and
                    // Save runs through the subscription.
                    ActivitySession = activityConnectionViewModel.ActivitySession;

                    // If "Also use for Version Control" is checked, sync to VC settings
                    if (activityConnectionViewModel.CurrentContentModel is ActivityConnectionAzureViewModel { AlsoUseForVersionControl: true } azureVm)
                    {
                        // Runs only for the Azure page with the checkbox set. Its own failures are
                        // logged and do not change the true result.
                        SyncActivityToVersionControl(azureVm);
                    }

                    return true;
                case DialogResult.Cancel:
                    return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect task tracking session");
            // Clearing the session disposes the previous one, and because Save skips null the
            // settings file is not rewritten here.
            ActivitySession = null;
        }

        return false;
    }

    /// <summary>
    /// Receives every ActivitySession value from the subscription. Stored entries are keyed by
    /// vendor, so a save replaces at most one vendor's entry.
    /// </summary>
    private void Save(IActivitySession? activitySession)
    {
        if (activitySession is null)
        {
            return;
        }

        var encodedSettings = activitySession.ActivityConnectionSettings;
        
        // The old entry is removed first so the list never holds two entries for one vendor. For
        // example, reconnecting to Jira swaps the Jira entry and leaves the Azure one untouched.
        var existingSettings = Settings.ActivityConnectionSettings.FirstOrDefault(settings => settings.ActivityVendor == activitySession.ActivityVendor);
        if (existingSettings is not null)
        {
            Settings.ActivityConnectionSettings.Remove(existingSettings);
        }

        Settings.ActivityConnectionSettings.Add(encodedSettings);
        // The timestamp is set on the object already in the list, so the write below includes it.
        encodedSettings.LastUpdated = DateTime.UtcNow;

        // The event is published before the settings file is written below.
        _eventAggregatorService.PublishOnBackgroundThread(new ActivitySessionChangedEvent(activitySession));

        // Writes the whole settings object synchronously through the base class.
        Save();
    }

    /// <summary>
    /// Synchronizes Azure activity settings to VC settings:
    /// - Creates/updates an Azure VC connection from the activity settings
    /// - Sets it as the active VC connection
    /// </summary>
    private void SyncActivityToVersionControl(ActivityConnectionAzureViewModel azureVm)
    {
        try
        {
            var azureSettings = azureVm.GetCurrentSettings();

            // Build the VC connection string
            // Format: System=TFS~ServerUrl=xxx~CollectionName=xxx~Authentication=xxx~
            var vcConnectionPrefix = $"System=TFS~ServerUrl={azureSettings.ServerUrl}~CollectionName={azureSettings.CollectionName}~";
            // For example, ServerUrl S, CollectionName C and Authentication A give the prefix
            // "System=TFS~ServerUrl=S~CollectionName=C~" and the full string
            // "System=TFS~ServerUrl=S~CollectionName=C~Authentication=A~".
            var vcConnectionString = $"{vcConnectionPrefix}Authentication={azureSettings.Authentication}~";

            var connections = _versionControlSessionService.VersionControlConnections;
            // Without loaded connections there is nothing to update.
            if (connections is null)
            {
                return;
            }

            // Look for an existing Azure VC connection to the same server and collection
            var existingAzureConnection = connections.Connections.FirstOrDefault(c => c.VersionControlSystem == VersionControlSystem.TeamFoundationServer
                && c.ConnectionString?.StartsWith(vcConnectionPrefix, StringComparison.OrdinalIgnoreCase) == true);

            // A connection with the same server and collection is rewritten in place. Changing
            // only the authentication therefore updates that connection instead of adding a second
            // one.
            if (existingAzureConnection is not null)
            {
                // Update existing connection
                existingAzureConnection.ConnectionString = vcConnectionString;
                existingAzureConnection.LastUsed = DateTime.UtcNow;
            }
            else
            {
                // Create new connection
                existingAzureConnection = new VersionControlConnection
                {
                    Id = SecurityUtils.CalculateMD5Hash(vcConnectionString.ToLowerInvariant()),
                    VersionControlSystem = VersionControlSystem.TeamFoundationServer,
                    ConnectionString = vcConnectionString,
                    LastUsed = DateTime.UtcNow
                };
                // The Id is an MD5 hash of the lowercased full string, so the same server,
                // collection and authentication give the same Id in any letter case.
                connections.Connections.Add(existingAzureConnection);
            }

            // Set this as the active VC connection
            connections.LastUsedConnectionId = existingAzureConnection.Id;
            
            // The returned task is not awaited here, so the success message is logged as soon as
            // the save has started.
            _versionControlSessionService.SaveVersionControlPropertiesAsync();
            _logger.LogInformation("Synced Azure activity settings to version control connection");
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings, and the dialog still reports success.
            _logger.LogWarning(ex, "Failed to sync activity settings to version control connection");
        }
    }
}

/*
 * Edits the connection settings for an Azure activity source and turns them into a session. The
 * constructor looks up a saved Azure entry through the activity service and copies it into
 * bindable properties, each of which raises change notifications for the view. Without a saved
 * entry it starts from the first authentication choice. Secret fields are held as plain strings
 * while editing. ToSecureString converts them back whenever CreateActivitySession or
 * GetCurrentSettings builds a fresh settings object from the current property values.
 */
using System.Collections.Generic;
using System.Linq;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Extensions;
using EldeTia.Common.Interfaces;
using ReactiveUI;

namespace EldeTia.Client.ViewModels;

public class ActivityConnectionAzureViewModel : ViewModelBase, IActivityConnection
{
    private Authentication _selectedAuthentication;
    private string _serverUrl;
    private string _collectionName;
    private string _projectName;
    private string _tenantId;
    private string _clientId;
    private string _personalAccessToken;
    private bool _alsoUseForVersionControl;
    /// <summary>
    /// The constructor replaces this with the three offered authentication modes, and their order
    /// matters because index 0 is the default.
    /// </summary>
    private List<Authentication> _authenticationList = new List<Authentication>();

    public List<Authentication> AuthenticationList
    {
        get => _authenticationList;
        set => this.RaiseAndSetIfChanged(ref _authenticationList, value);
    }

    public Authentication SelectedAuthentication
    {
        get => _selectedAuthentication;
        set => this.RaiseAndSetIfChanged(ref _selectedAuthentication, value);
    }

    public string ServerUrl
    {
        get => _serverUrl;
        set => this.RaiseAndSetIfChanged(ref _serverUrl, value);
    }

    public string CollectionName
    {
        get => _collectionName;
        set => this.RaiseAndSetIfChanged(ref _collectionName, value);
    }

    public string ProjectName
    {
        get => _projectName;
        set => this.RaiseAndSetIfChanged(ref _projectName, value);
    }

    public string TenantId
    {
        get => _tenantId;
        set => this.RaiseAndSetIfChanged(ref _tenantId, value);
    }

    public string ClientId
    {
        get => _clientId;
        set => this.RaiseAndSetIfChanged(ref _clientId, value);
    }

    public string PersonalAccessToken
    {
        get => _personalAccessToken;
        set => this.RaiseAndSetIfChanged(ref _personalAccessToken, value);
    }

    public ActivityConnectionAzureViewModel(IActivityService activityService)
    {
        this.AuthenticationList = new List<Authentication>
            { Authentication.AzureInteractive, Authentication.PersonalAccessToken, Authentication.AzureServicePrincipal };

        // Only the first entry whose vendor is Azure is considered. If that entry is not an
        // AzureActivityConnectionSettings, the as cast yields null and the default branch below
        // runs.
        var settings = activityService.Settings.ActivityConnectionSettings.FirstOrDefault(activityConnectionSettings =>
            activityConnectionSettings.ActivityVendor == ActivityVendor.Azure) as
            AzureActivityConnectionSettings;

        if (settings is not null)
        {
            Initialize(settings);
        }
        else
        {
            // With no usable saved settings, this picks AzureInteractive, the first list entry.
            this.SelectedAuthentication = this.AuthenticationList[0];
        }
    }

    private void Initialize(AzureActivityConnectionSettings settings)
    {
        this.ServerUrl = settings.ServerUrl;
        this.CollectionName = settings.CollectionName;
        this.ProjectName = settings.ProjectName;
        // Stored secrets are unwrapped with ToUnsecureString so that text boxes can bind to them
        // as plain strings.
        this.TenantId = settings.TenantId.ToUnsecureString();
        this.ClientId = settings.ClientId.ToUnsecureString();
        this.PersonalAccessToken = settings.PersonalAccessToken.ToUnsecureString();
        // The saved mode is used directly and takes the place of the list-entry-0 default used
        // when nothing is stored.
        this.SelectedAuthentication = settings.Authentication;
    }

    public IActivitySession CreateActivitySession()
    {
        // Each call builds a new settings object from the current property values. Edits made
        // after an earlier session was created therefore affect only sessions created later.
        return new EldeTia.Azure.AzureTaskTrackingSession(new AzureActivityConnectionSettings
        {
            ServerUrl = this.ServerUrl,
            CollectionName = this.CollectionName,
            ProjectName = this.ProjectName,
            TenantId = this.TenantId.ToSecureString(),
            ClientId = this.ClientId.ToSecureString(),
            PersonalAccessToken = this.PersonalAccessToken.ToSecureString(),
            Authentication = _selectedAuthentication
        });
    }

    public bool AlsoUseForVersionControl
    {
        get => _alsoUseForVersionControl;
        set => this.RaiseAndSetIfChanged(ref _alsoUseForVersionControl, value);
    }

    // Metoda do utworzenia ustawień połączenia
    public AzureActivityConnectionSettings GetCurrentSettings()
    {
        // Builds the same settings object as CreateActivitySession but returns it without wrapping
        // it in a session.
        return new AzureActivityConnectionSettings
        {
            ServerUrl = this.ServerUrl,
            CollectionName = this.CollectionName,
            ProjectName = this.ProjectName,
            TenantId = this.TenantId.ToSecureString(),
            ClientId = this.ClientId.ToSecureString(),
            PersonalAccessToken = this.PersonalAccessToken.ToSecureString(),
            Authentication = _selectedAuthentication
        };
    }
}

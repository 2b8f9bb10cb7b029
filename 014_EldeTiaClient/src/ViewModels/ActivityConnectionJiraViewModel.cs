/*
 * Holds the editable Jira connection details for a connection dialog and turns them into a Jira
 * session. On construction it looks up saved Jira settings in the activity service and copies them
 * in through Initialize, or else selects the first authentication option. A PropertyChanged
 * handler keeps the three authentication flags in step with SelectedAuthentication. ReactiveUI
 * validation rules flag a missing server URL, username, API key or proxy URL.
 * CreateActivitySession packs the current values back into a new JiraActivityConnectionSettings
 * for a JiraTaskTrackingSession.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security;
using EldeTia.Client.Extensions;
using EldeTia.Client.Services.Interfaces;
using EldeTia.Client.ViewModels.Interfaces;
using EldeTia.Common;
using EldeTia.Common.Contracts.Settings;
using EldeTia.Common.Exceptions;
using EldeTia.Common.Interfaces;
using EldeTia.Jira;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;

namespace EldeTia.Client.ViewModels;

public class ActivityConnectionJiraViewModel : ViewModelBase, IActivityConnection
{
   #region Properties

   private string _serverUrl;

   public string ServerUrl
   {
      get => _serverUrl;
      set => this.RaiseAndSetIfChanged(ref _serverUrl, value);
   }

   private List<Authentication> _authenticationList = [];

   public List<Authentication> AuthenticationList
   {
      get => _authenticationList;
      set => this.RaiseAndSetIfChanged(ref _authenticationList, value);
   }

   private Authentication _selectedAuthentication;

   public Authentication SelectedAuthentication
   {
      get => _selectedAuthentication;
      set => this.RaiseAndSetIfChanged(ref _selectedAuthentication, value);
   }

   private bool _isPasswordAuthentication;

   public bool IsPasswordAuthentication
   {
      get => _isPasswordAuthentication;
      set => this.RaiseAndSetIfChanged(ref _isPasswordAuthentication, value);
   }
   private bool _isUsernameRequired;

   public bool IsUsernameRequired
   {
      get => _isUsernameRequired;
      set => this.RaiseAndSetIfChanged(ref _isUsernameRequired, value);
   }


   private string _username;

   public string Username
   {
      get => _username;
      set => this.RaiseAndSetIfChanged(ref _username, value);
   }


   /// <summary>
   /// Stored as a SecureString; the getter converts it to a plain string on every read, and the
   /// setter converts the incoming string before storing it.
   /// </summary>
   private SecureString _password;

   public string Password
   {
      get => _password.ToUnsecureString();
      set => this.RaiseAndSetIfChanged(ref _password, value.ToSecureString());
   }

   private string _webProxyUrl;

   public string WebProxyUrl
   {
      get => _webProxyUrl;
      set => this.RaiseAndSetIfChanged(ref _webProxyUrl, value);
   }

   private string _webProxyUsername;

   public string WebProxyUsername
   {
      get => _webProxyUsername;
      set => this.RaiseAndSetIfChanged(ref _webProxyUsername, value);
   }

   private SecureString _webProxyPassword;

   public string WebProxyPassword
   {
      get => _webProxyPassword.ToUnsecureString();
      set => this.RaiseAndSetIfChanged(ref _webProxyPassword, value.ToSecureString());
   }

   private bool _isApiKeyAuthentication;

   public bool IsApiKeyAuthentication
   {
      get => _isApiKeyAuthentication;
      set => this.RaiseAndSetIfChanged(ref _isApiKeyAuthentication, value);
   }

   private string _apiKey;

   public string ApiKey
   {
      get => _apiKey;
      set => this.RaiseAndSetIfChanged(ref _apiKey, value);
   }

   #endregion

   public ActivityConnectionJiraViewModel(IActivityService activityService)
   {
      // Only ApiKey is added, so the list has a single entry and the fallback below selects
      // ApiKey.
      AuthenticationList.Add(Authentication.ApiKey);

      // Attached before Initialize or the default selection runs, so those first assignments of
      // SelectedAuthentication already set the flags. For example, selecting ApiKey gives
      // IsPasswordAuthentication false, IsApiKeyAuthentication true and IsUsernameRequired true.
      PropertyChanged += (_, args) =>
      {
         if (args.PropertyName == nameof(ActivityConnectionJiraViewModel.SelectedAuthentication))
         {
            IsPasswordAuthentication = SelectedAuthentication == Authentication.Password;
            IsApiKeyAuthentication = SelectedAuthentication == Authentication.ApiKey;
            IsUsernameRequired = IsPasswordAuthentication || IsApiKeyAuthentication;
         }
      };

      // Takes the first settings entry whose vendor is Jira. The as-cast gives null both when
      // there is no such entry and when the entry is not a JiraActivityConnectionSettings, and
      // both cases take the default branch.
      var jiraActivityConnectionSettings = activityService.Settings.ActivityConnectionSettings
         .FirstOrDefault(activityConnectionSettings => activityConnectionSettings.ActivityVendor == ActivityVendor.Jira) as JiraActivityConnectionSettings;

      if (jiraActivityConnectionSettings != null)
      {
         Initialize(jiraActivityConnectionSettings);
      }
      else
      {
         SelectedAuthentication = AuthenticationList[0];
      }

      // Validation rules
      this.ValidationRule(vm => vm.ServerUrl, url => !string.IsNullOrWhiteSpace(url), "Server Url is required");
      // Username is required whatever authentication is selected.
      this.ValidationRule(vm => vm.Username, username => !string.IsNullOrWhiteSpace(username), "Username is required");
      // Re-evaluated whenever IsApiKeyAuthentication or ApiKey changes. When API key
      // authentication is off, the rule passes even with an empty key; when it is on, a blank or
      // whitespace key fails.
      this.ValidationRule(vm => vm.ApiKey, this.WhenAnyValue(x => x.IsApiKeyAuthentication, x => x.ApiKey,
                                                            (isApiKeyAuthentication, apiKey) => !isApiKeyAuthentication || (isApiKeyAuthentication &&
                                                                                                                            !string.IsNullOrWhiteSpace(apiKey))), "API Key is required.");
      // The proxy URL is needed only once a proxy username or password is entered. For example,
      // username "u" with an empty URL fails, while all three empty passes.
      this.ValidationRule(vm => vm.WebProxyUrl, this.WhenAnyValue(x => x.WebProxyPassword, x => x.WebProxyUsername, x => x.WebProxyUrl,
                                                                  (webProxyPassword, webProxyUsername, webProxyUrl) => !string.IsNullOrWhiteSpace(webProxyUrl) ||
                                                                                                                       (string.IsNullOrWhiteSpace(webProxyPassword) &&
                                                                                                                        string.IsNullOrWhiteSpace(webProxyUsername))),
                          "WebProxy Url is required.");
   }

   /// <summary>
   /// SelectedAuthentication is assigned before the credentials, so the flags are updated by the
   /// handler as the values load. Secret values arrive as SecureString and are converted to strings
   /// here, then converted back by the property setters.
   /// </summary>
   public void Initialize(JiraActivityConnectionSettings jiraSettings)
   {
      this.ServerUrl = jiraSettings.ServerUrl;
      this.WebProxyUrl = jiraSettings.WebProxyUrl;
      this.WebProxyUsername = jiraSettings.WebProxyUsername;
      this.WebProxyPassword = jiraSettings.WebProxyPassword.ToUnsecureString();
      this.SelectedAuthentication = jiraSettings.Authentication;
      this.Username = jiraSettings.Username;
      this.Password = jiraSettings.Password.ToUnsecureString();
      this.ApiKey = jiraSettings.ApiKey.ToUnsecureString();
   }

   /// <summary>
   /// Only ApiKey authentication produces a session; any other selection throws an EldeTiaException
   /// naming the value. The settings object is built from the current property values, with the
   /// proxy password, password and API key converted back to SecureString.
   /// </summary>
   public IActivitySession CreateActivitySession()
   {
      if (SelectedAuthentication == Authentication.ApiKey)
      {
         return new JiraTaskTrackingSession(new JiraActivityConnectionSettings
         {
            ServerUrl = this.ServerUrl,
            WebProxyUrl = this.WebProxyUrl,
            WebProxyUsername = this.WebProxyUsername,
            WebProxyPassword = this.WebProxyPassword.ToSecureString(),
            Authentication = this.SelectedAuthentication,
            Username = this.Username,
            Password = this.Password.ToSecureString(),
            ApiKey = this.ApiKey.ToSecureString()
         });
      }

      throw new EldeTiaException($"{SelectedAuthentication} is not supported");
   }
}

/*
 * Collects and checks the settings for connecting a workspace folder to a Git repository, then
 * turns them into a Git version-control session. The constructor accepts only Git systems and
 * keeps the folder only if it exists. InitializeAsync fills RemoteUrl from the live session or
 * from the last used connection, and decides whether the user may edit it. Validation stays hidden
 * until EnableValidation is set. CreateVersionControlSession reuses the live session when both
 * system and URL match; otherwise it builds a new one from the folder, the URL and the Git
 * executable setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using EldeTia.Foundation;
using EldeTia.Foundation.VersionControl;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git;
using EldeTia.Git.Extensions;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace EldeTia.UI.ViewModels;

public class GitConnectionViewModel : ViewModelBase, IVersionControlConnection
{
    public static readonly PropertyData VersionControlSystemProperty =
        RegisterProperty(nameof(VersionControlSystem), typeof(VersionControlSystem));

    public static readonly PropertyData RemoteUrlProperty =
        RegisterProperty(nameof(RemoteUrl), typeof(string));

    public static readonly PropertyData DirectoryPathProperty =
        RegisterProperty(nameof(DirectoryPath), typeof(string));

    public static readonly PropertyData CanSetRemoteUrlProperty =
        RegisterProperty(nameof(CanSetRemoteUrl), typeof(bool));

    public static readonly PropertyData CanSetDirectoryProperty =
        RegisterProperty(nameof(CanSetDirectory), typeof(bool));

    public VersionControlSystem VersionControlSystem
    {
        get => GetValue<VersionControlSystem>(VersionControlSystemProperty);
        set => SetValue(VersionControlSystemProperty, value);
    }

    public string RemoteUrl
    {
        get => GetValue<string>(RemoteUrlProperty);
        set => SetValue(RemoteUrlProperty, value);
    }

    public string DirectoryPath
    {
        get => GetValue<string>(DirectoryPathProperty);
        set => SetValue(DirectoryPathProperty, value);
    }

    public bool CanSetRemoteUrl
    {
        get => GetValue<bool>(CanSetRemoteUrlProperty);
        set => SetValue(CanSetRemoteUrlProperty, value);
    }

    public bool CanSetDirectory
    {
        get => GetValue<bool>(CanSetDirectoryProperty);
        set => SetValue(CanSetDirectoryProperty, value);
    }

    /// <summary>
    /// Inverse view of HideValidationResults; setting it to true lets ValidateFields report errors.
    /// </summary>
    public bool EnableValidation
    {
        get => !HideValidationResults;
        set => HideValidationResults = !value;
    }

    public GitConnectionViewModel(string directory, VersionControlSystem vcs)
    {
        VersionControlSystem = vcs;

        // Any system that is not a Git repository is rejected with an ArgumentException.
        if (!vcs.IsGitRepository())
            throw new ArgumentException(nameof(vcs));

        // A missing folder leaves DirectoryPath null, which InitializeAsync treats as unknown and
        // answers by making the URL editable.
        if (Directory.Exists(directory))
            DirectoryPath = directory;

        // Validation results start hidden, so ValidateFields adds nothing until EnableValidation
        // is switched on.
        HideValidationResults = true;

        // There could be multiple ways to connect to a repository, so we don't validate the models up-front
        ValidateModelsOnInitialization = false;
    }

    protected override async Task InitializeAsync()
    {
        // Retrieve the URL to connect to from the last session (possibly unsaved).
        var versionControlSessionService = base.DependencyResolver.Resolve<IVersionControlSessionService>();
        var versionControlSession = versionControlSessionService.CurrentVersionControlSession;
        // Only a current session of the same system supplies the URL; a non-Git session of that
        // system leaves RemoteUrl unset.
        if (versionControlSession != null && versionControlSession.VersionControlSystem == VersionControlSystem)
        {
            if (versionControlSession is GitVersionControlSession gitSession)
            {
                RemoteUrl = gitSession.GitUrl;
            }
        }
        else
        {
            // Retrieve the URL to connect to from the last successful connection, if possible.
            var connectionId = versionControlSessionService.VersionControlConnections.LastUsedConnectionId;
            if (!string.IsNullOrWhiteSpace(connectionId))
            {
                var connection =
                    versionControlSessionService.VersionControlConnections.Connections.FirstOrDefault(c =>
                        c.Id == connectionId);

                // Starts from an empty connection string so ServerUrl can be read even when the
                // last used id no longer matches any stored connection.
                var connectionString = new GitConnectionString(string.Empty);
                if (connection != null)
                    connectionString.ConnectionString = connection.ConnectionString;
                RemoteUrl = connectionString.ServerUrl;
                // A URL taken from a stored connection stays editable.
                CanSetRemoteUrl = true;
            }
        }

        // The remote check further down runs only when a URL is known and the current session is a
        // Git session, and it queries that session rather than the folder at DirectoryPath.
        if (DirectoryPath != null)
        {
            var gitRepositoryDirectory = new DirectoryInfo(Path.Combine(DirectoryPath, ".git"));
            // No .git folder means the repository still has to be initialised, so a URL must be
            // supplied.
            if (!gitRepositoryDirectory.Exists)
            {
                // Repository needs initializing
                CanSetRemoteUrl = true;
            }
            else if (!string.IsNullOrWhiteSpace(RemoteUrl) &&
                     versionControlSession is GitVersionControlSession gitSession &&
                     !await gitSession.HasRemote())
            {
                // Repository is missing a remote entry
                CanSetRemoteUrl = true;
            }
        }
        else
        {
            CanSetRemoteUrl = true; // We should know the exact repository when we are on this screen
        }

        // Allow user to enter a URL if none was previously provided
        if (string.IsNullOrWhiteSpace(RemoteUrl))
        {
            // CanSetRemoteUrl is only ever raised in this method, never cleared, so any one of the
            // cases above is enough to keep the field editable.
            CanSetRemoteUrl = true;
        }

        // Base initialisation runs only once RemoteUrl and CanSetRemoteUrl hold their final
        // values.
        await base.InitializeAsync();
    }

    public async Task CloseViewModelAsync()
    {
        // Closes with a null result, meaning neither saved nor cancelled.
        await base.CloseViewModelAsync(null);
    }

    public IVersionControlSession CreateVersionControlSession()
    {
        var versionControlSessionService = base.DependencyResolver.Resolve<IVersionControlSessionService>();
        var versionControlSession = versionControlSessionService.CurrentVersionControlSession;
        if (versionControlSession != null && versionControlSession.VersionControlSystem == VersionControlSystem)
        {
            // The URLs must match exactly, including case; any difference builds a new session.
            if (versionControlSession is GitVersionControlSession gitSession &&
                string.Equals(gitSession.GitUrl, RemoteUrl, StringComparison.Ordinal))
            {
                // Reuses the live session instead of building a second one for the same system and URL.
                return gitSession;
            }
        }

        // The settings service comes from the global service locator rather than this view model's
        // DependencyResolver. GetRequiredService throws if the service is not registered.
        var settingsService = ServiceProviderServiceExtensions.GetRequiredService<ISettingsService>(ServiceLocator.Default);
        var useSystemPath = settingsService.ApplicationSettings.UseGitExecutablesFromSystemPath;

        // DirectoryPath can be null here when the folder did not exist at construction.
        var newSession = new GitVersionControlSession(DirectoryPath, useSystemPath);
        newSession.GitUrl = RemoteUrl;

        return newSession;
    }

    protected override void ValidateFields(List<IFieldValidationResult> validationResults)
    {
        if (HideValidationResults)
            return; // Validation checks are off

        // Only an editable, blank URL counts as an error; a read-only URL is never checked.
        if (CanSetRemoteUrl && string.IsNullOrWhiteSpace(RemoteUrl))
        {
            validationResults.Add(FieldValidationResult.CreateError(RemoteUrlProperty,
                "You must specify a valid URL"));
        }
    }
}

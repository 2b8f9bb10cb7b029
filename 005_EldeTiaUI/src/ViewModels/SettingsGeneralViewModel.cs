/*
 * Backs the general settings page and exposes the version-control rollback path as a
 * Catel-registered property. On initialization it copies the path from the settings service's
 * application settings into the property. On save it writes the property back and reports success.
 * Both copies run inside Task.Run.
 */
namespace EldeTia.UI.ViewModels;

using Catel;
using Catel.Data;
using Catel.MVVM;
using Catel.Services;
using EldeTia.Core.Enums;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using System;
using System.Threading.Tasks;

public sealed class SettingsGeneralViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;

    public SettingsGeneralViewModel(ISettingsService settingsService)
    {
	    Argument.IsNotNull(() => settingsService);

        _settingsService = settingsService;

        Title = "General Options";
    }

    public string VersionControlRollbackPath
    {
        // The value is stored through the PropertyData registered below, so SetValue raises the
        // change notifications that the view binds to.
        get { return GetValue<string>(VersionControlRollbackPathProperty); }
        set { SetValue(VersionControlRollbackPathProperty, value); }
    }

    protected override async Task InitializeAsync()
    {
        await Task.Run(() =>
        {
            var applicationSettings = _settingsService.ApplicationSettings;
            // This setter runs on the Task.Run thread, not the calling thread.
            VersionControlRollbackPath = applicationSettings.VersionControlRollbackPath;
        });
    }

    protected override async Task<bool> SaveAsync()
    {
        await Task.Run(() =>
        {
            _settingsService.ApplicationSettings.VersionControlRollbackPath = VersionControlRollbackPath;
        });

        // The save always reports success, with no check of the path value.
        return true;
    }

    /// <summary>
    /// The registered name must match the property's name for GetValue and SetValue to find it.
    /// </summary>
    public static readonly PropertyData VersionControlRollbackPathProperty = RegisterProperty(nameof(VersionControlRollbackPath), typeof(string));
}

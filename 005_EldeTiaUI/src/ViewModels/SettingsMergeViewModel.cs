/*
 * Lets the user edit the external merge tool's path and arguments, which are stored in the shared
 * application settings. InitializeAsync copies both values from
 * ISettingsService.ApplicationSettings into the bindable properties on a background task.
 * SaveAsync writes them back to the same settings object and recomputes whether the tool can be
 * opened.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Catel;
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;

namespace EldeTia.UI.ViewModels
{
    public sealed class SettingsMergeViewModel : ViewModelBase
    {
        #region Fields
        #region ExternalPath
        public static readonly PropertyData ExternalPathProperty = RegisterProperty("ExternalPath", typeof(string), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        public string ExternalPath
        {
            get => GetValue<string>(ExternalPathProperty);

            set => SetValue(ExternalPathProperty, value);
        }
        #endregion

        #region ExternalArguments
        public static readonly PropertyData ExternalArgumentsProperty = RegisterProperty("ExternalArguments", typeof(string), null, (EventHandler<AdvancedPropertyChangedEventArgs>)null, true, true);

        public string ExternalArguments
        {
            get => GetValue<string>(ExternalArgumentsProperty);

            set => SetValue(ExternalArgumentsProperty, value);
        }
        #endregion
        #endregion

        private readonly ISettingsService _settingsService;

        public SettingsMergeViewModel(ISettingsService settingsService)
        {
            // Fails at once on a null service, because both InitializeAsync and SaveAsync
            // dereference it on a background task.
            Argument.IsNotNull(() => settingsService);

            _settingsService = settingsService;

            Title = "Merge Options";
        }

        protected override async Task InitializeAsync()
        {
            // Values are read from the service's live settings object, so edits made here are not
            // seen there until SaveAsync copies them back.
            await Task.Run(() =>
            {
                var settings = _settingsService.ApplicationSettings;

                ExternalPath = settings.ExternalMergeToolPath;

                ExternalArguments = settings.ExternalMergeToolArguments;

            });
        }

        protected override async Task<bool> SaveAsync()
        {
            await Task.Run(() =>
            {
                var settings = _settingsService.ApplicationSettings;

                settings.ExternalMergeToolPath = ExternalPath;

                settings.ExternalMergeToolArguments = ExternalArguments;

                // The flag is true only when the path and the arguments are both non-blank and the
                // path names an existing file. For example, an existing executable with blank
                // arguments still gives false.
                if (string.IsNullOrWhiteSpace(settings.ExternalMergeToolPath) ||
                    string.IsNullOrWhiteSpace(settings.ExternalMergeToolArguments) ||
                    !File.Exists(settings.ExternalMergeToolPath))
                {
                    settings.ExternalMergeToolCanOpen = false;
                }
                else
                {
                    settings.ExternalMergeToolCanOpen = true;
                }
            });

            // Returns true even when the tool cannot be opened, so an unusable path is still saved
            // rather than rejected.
            return true;
        }
    }
}

/*
 * Edits the external SQL editor path and arguments kept in ISettingsService.ApplicationSettings.
 * InitializeAsync copies the two settings into bound properties, and SaveAsync writes them back.
 * SaveAsync then sets ExternalSqlEditorCanOpen according to whether both values are non-blank and
 * the path names an existing file.
 */
#region

using System.Diagnostics.CodeAnalysis;
using System.IO;
using Catel;
using Catel.Data;
using Catel.MVVM;
using EldeTia.UI.Services.Interfaces;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

#endregion

namespace EldeTia.UI.ViewModels
{
    public sealed class SettingsSqlEditorViewModel : ViewModelBase
    {
        #region Dependency Injection Objects

        private readonly ISettingsService _settingsService;

        #endregion Dependency Injection Objects

        #region Properties

        public static readonly PropertyData ExternalPathProperty = RegisterProperty(nameof(ExternalPath), typeof(string), null);

        public static readonly PropertyData ExternalArgumentsProperty = RegisterProperty(nameof(ExternalArguments), typeof(string), null);

        public string ExternalPath
        {
            get => GetValue<string>(ExternalPathProperty);
            set => SetValue(ExternalPathProperty, value);
        }

        public string ExternalArguments
        {
            get => GetValue<string>(ExternalArgumentsProperty);
            set => SetValue(ExternalArgumentsProperty, value);
        }
        #endregion Properties

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsSqlEditorViewModel" /> class.
        /// </summary>
        public SettingsSqlEditorViewModel(ISettingsService settingsService)
        {
            Argument.IsNotNull(() => settingsService);

            _settingsService = settingsService;
            Title = "SQL Editor Options";
        }

        protected override async Task InitializeAsync()
        {
            // Runs on a thread-pool task. Both assignments go through SetValue, so bound controls
            // are notified of the loaded values.
            await Task.Run(() =>
            {
                var settings = _settingsService.ApplicationSettings;
                ExternalPath = settings.ExternalSqlEditorPath;
                ExternalArguments = settings.ExternalSqlEditorArguments;
            });
        }

        protected override async Task<bool> SaveAsync()
        {
            await Task.Run(() =>
            {
                var settings = _settingsService.ApplicationSettings;
                settings.ExternalSqlEditorPath = ExternalPath;
                settings.ExternalSqlEditorArguments = ExternalArguments;
                // Set the external to can open flag so we can tell the user
                if (string.IsNullOrWhiteSpace(settings.ExternalSqlEditorPath) || string.IsNullOrWhiteSpace(settings.ExternalSqlEditorArguments)
                    || !File.Exists(settings.ExternalSqlEditorPath))
                {
                    // For example, a blank ExternalPath gives false without touching the file
                    // system, since the || chain stops at the first true test. An existing file
                    // with whitespace-only arguments also gives false.
                    settings.ExternalSqlEditorCanOpen = false;
                }
                else
                {
                    settings.ExternalSqlEditorCanOpen = true;
                }
            });

            // Always reports success. The flag computed above does not stop the values from being
            // stored.
            return true;
        }
        #endregion Constructors
    }
}

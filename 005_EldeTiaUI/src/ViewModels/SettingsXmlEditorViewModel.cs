/*
 * Edits the external XML editor path and arguments kept in ISettingsService.ApplicationSettings.
 * InitializeAsync loads them into bound properties, and SaveAsync copies them back exactly as
 * entered, with no file-system check.
 */
#region

using System.Diagnostics.CodeAnalysis;
using Catel;
using Catel.Data;
using Catel.MVVM;
using EldeTia.UI.Services.Interfaces;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

#endregion

namespace EldeTia.UI.ViewModels
{
    public class SettingsXmlEditorViewModel : ViewModelBase
    {
        #region Dependency Injection Objects

        private readonly ISettingsService _settingsService;
        
        #endregion Dependency Injection Objects

        #region Properties

        /// <summary>
        /// These static registrations back the two wrappers below. Using nameof keeps each
        /// registered name equal to its property name, which GetValue and SetValue rely on.
        /// </summary>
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
        /// Initializes a new instance of the <see cref="SettingsXmlEditorViewModel" /> class.
        /// </summary>
        public SettingsXmlEditorViewModel(ISettingsService settingsService)
        {
            Argument.IsNotNull(() => settingsService);

            _settingsService = settingsService;
        }

        protected override async Task InitializeAsync()
        {
            // Reads the settings on a thread-pool task. The assignments go through SetValue, so
            // bound controls are notified.
            await Task.Run(() =>
            {
                var settings = _settingsService.ApplicationSettings;
                ExternalPath = settings.ExternalXmlEditorPath;
                ExternalArguments = settings.ExternalXmlEditorArguments;
            });
        }

        protected override async Task<bool> SaveAsync()
        {
            await Task.Run(() =>
            {
                var settings = _settingsService.ApplicationSettings;
                settings.ExternalXmlEditorPath = ExternalPath;
                settings.ExternalXmlEditorArguments = ExternalArguments;
            });

            // Always returns true. Blank or nonexistent paths are stored unchanged.
            return true;
        }
        #endregion Constructors
    }
}

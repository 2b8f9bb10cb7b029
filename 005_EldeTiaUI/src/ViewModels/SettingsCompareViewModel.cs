/*
 * Edits the compare options held in the application settings. On initialization it copies the base
 * directory, branch path, and external tool path and arguments from
 * ISettingsService.ApplicationSettings into registered view-model properties. On save it writes
 * them back to that same settings object. Saving also derives two availability flags by checking
 * the file system, so other code can tell whether the external compare tool and the base directory
 * are usable. The constructor separately records whether the current version-control session is a
 * TFS repository.
 */
#region

using System.Diagnostics.CodeAnalysis;
using System.IO;
using Catel;
using Catel.Data;
using Catel.MVVM;
using EldeTia.Foundation.VersionControl.Interfaces;
using EldeTia.Git.Extensions;
using EldeTia.UI.Services.Interfaces;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

#endregion

namespace EldeTia.UI.ViewModels
{
    public sealed class SettingsCompareViewModel : ViewModelBase
    {
        #region Dependency Inject Objects

        private readonly ISettingsService _settingsService;

        #endregion Dependency Inject Objects

        #region Properties

        /// <summary>
        /// Each PropertyData registers a Catel property under the wrapper's nameof name. The public
        /// wrappers below read and write only through GetValue and SetValue, so bound views receive
        /// change notifications.
        /// </summary>
        public static readonly PropertyData IsTfsVersionControlSystemProperty = RegisterProperty(nameof(IsTfsVersionControlSystem), typeof(bool), null);

        public static readonly PropertyData BaseDirectoryPathProperty = RegisterProperty(nameof(BaseDirectoryPath), typeof(string), null);

        public static readonly PropertyData VersionControlBranchPathProperty = RegisterProperty(nameof(VersionControlBranchPath), typeof(string), null);

        public static readonly PropertyData ExternalPathProperty = RegisterProperty(nameof(ExternalPath), typeof(string), null);

        public static readonly PropertyData ExternalArgumentsProperty = RegisterProperty(nameof(ExternalArguments), typeof(string), null);

        public bool IsTfsVersionControlSystem
        {
            get => GetValue<bool>(IsTfsVersionControlSystemProperty);
            set => SetValue(IsTfsVersionControlSystemProperty, value);
        }

        public string BaseDirectoryPath
        {
            get => GetValue<string>(BaseDirectoryPathProperty);
            set => SetValue(BaseDirectoryPathProperty, value);
        }

        public string VersionControlBranchPath
        {
            get => GetValue<string>(VersionControlBranchPathProperty);
            set => SetValue(VersionControlBranchPathProperty, value);
        }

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
        /// Initializes a new instance of the <see cref="SettingsCompareViewModel" /> class.
        /// </summary>
        public SettingsCompareViewModel(ISettingsService settingsService,IVersionControlSessionService versionControlSessionService)
        {
            Argument.IsNotNull(() => settingsService);
            Argument.IsNotNull(() => versionControlSessionService);

            _settingsService = settingsService;
            // A current session may be absent. In that case IsTfsVersionControlSystem is not
            // assigned here and keeps whatever value the property already holds.
            if (versionControlSessionService.CurrentVersionControlSession != null)
            {
                this.IsTfsVersionControlSystem = versionControlSessionService.CurrentVersionControlSession.VersionControlSystem.IsTfsRepository();
            }
            Title = "Compare Options";

        }

        protected override async Task InitializeAsync()
        {
            // The settings are read once on a thread-pool task. Each property is then assigned
            // through SetValue, which notifies bindings. BranchPath and the tool values are loaded
            // in a different order than SaveAsync writes them, but each property maps to exactly
            // one setting.
            await Task.Run(() =>
            {
                var settings = _settingsService.ApplicationSettings;
                BaseDirectoryPath = settings.CompareBaseDirectoryPath;
                ExternalPath = settings.ExternalCompareToolPath;
                ExternalArguments = settings.ExternalCompareToolArguments;
                VersionControlBranchPath = settings.CompareVersionControlBranchPath;
            });
        }

        protected override async Task<bool> SaveAsync()
        {
            await Task.Run(() =>
            {
                var settings = _settingsService.ApplicationSettings;
                settings.CompareBaseDirectoryPath = BaseDirectoryPath;
                settings.CompareVersionControlBranchPath = VersionControlBranchPath;
                settings.ExternalCompareToolPath = ExternalPath;
                settings.ExternalCompareToolArguments = ExternalArguments;
                // Set the external compare tool can open flag so we can tell the user
                if (string.IsNullOrWhiteSpace(settings.ExternalCompareToolPath) || string.IsNullOrWhiteSpace(settings.ExternalCompareToolArguments)
                    || !File.Exists(settings.ExternalCompareToolPath))
                {
                    // Worked case: a path to an existing executable with blank arguments gives
                    // false. A blank path also gives false before File.Exists is reached, because
                    // the || chain short-circuits. True needs all three: a non-blank path,
                    // non-blank arguments and a file present at that path.
                    settings.ExternalCompareToolCanOpen = false;
                }
                else
                {
                    settings.ExternalCompareToolCanOpen = true;
                }

                // True only for a non-blank value naming an existing directory. A blank or
                // whitespace value short-circuits, so Directory.Exists is never called with it.
                settings.CanCompareBaseDirectoryPath = !string.IsNullOrWhiteSpace(BaseDirectoryPath) && Directory.Exists(BaseDirectoryPath);
            });

            // Returns true whatever the two flags come out as. Values for a missing tool or
            // directory are still stored, and the flags only report whether they are usable.
            return true;
        }
        #endregion Constructors
    }
}

/*
 * Holds the application's persisted user settings as a Catel model, so every property is stored in
 * Catel's property bag through GetValue/SetValue instead of in backing fields. Each property pairs
 * a static PropertyData registration with a wrapper that reads or writes through it. That
 * registration is what lets Catel raise change notifications and track IsDirty for the instance.
 * The settings fall into remembered directories, comparison paths, package sources, a Git option,
 * and per-tool groups of executable path, argument string and, for some tools, an enabled flag.
 * The class only stores these values; it does not launch tools or check paths.
 */
using Catel.Data;

namespace EldeTia.UI.Models
{
    public class ApplicationSettings : ModelBase
    {
        /// <summary>
        /// The registration key must match the wrapper property's name, which nameof guarantees.
        /// Reading and writing use this object, not the name string.
        /// </summary>
        public static readonly PropertyData LastUsedReversalBaseDirectoryProperty =
            RegisterProperty(nameof(LastUsedReversalBaseDirectory), typeof(string));

        public string LastUsedReversalBaseDirectory
        {
            get => GetValue<string>(LastUsedReversalBaseDirectoryProperty);
            set => SetValue(LastUsedReversalBaseDirectoryProperty, value);
        }

        /// <summary>
        /// Registered with an explicit third default argument. The same pattern is used by the
        /// other CanOpen flags.
        /// </summary>
        public static readonly PropertyData CanCompareBaseDirectoryPathProperty =
            RegisterProperty(nameof(CanCompareBaseDirectoryPath), typeof(bool), null);

        public bool CanCompareBaseDirectoryPath
        {
            get => GetValue<bool>(CanCompareBaseDirectoryPathProperty);
            set => SetValue(CanCompareBaseDirectoryPathProperty, value);
        }

        public static readonly PropertyData CompareBaseDirectoryPathProperty =
            RegisterProperty(nameof(CompareBaseDirectoryPath), typeof(string));

        public string CompareBaseDirectoryPath
        {
            get => GetValue<string>(CompareBaseDirectoryPathProperty);
            set => SetValue(CompareBaseDirectoryPathProperty, value);
        }

        public static readonly PropertyData CompareVersionControlBranchPathProperty =
            RegisterProperty(nameof(CompareVersionControlBranchPath), typeof(string));

        public string CompareVersionControlBranchPath
        {
            get => GetValue<string>(CompareVersionControlBranchPathProperty);
            set => SetValue(CompareVersionControlBranchPathProperty, value);
        }

        /// <summary>
        /// The compare, merge and SQL-editor tools each have three settings: a CanOpen flag, a Path
        /// and an Arguments string. The XML editor has only Path and Arguments.
        /// </summary>
        public static readonly PropertyData ExternalCompareToolCanOpenProperty =
            RegisterProperty(nameof(ExternalCompareToolCanOpen), typeof(bool), null);

        public bool ExternalCompareToolCanOpen
        {
            get => GetValue<bool>(ExternalCompareToolCanOpenProperty);
            set => SetValue(ExternalCompareToolCanOpenProperty, value);
        }

        public static readonly PropertyData ExternalCompareToolPathProperty =
            RegisterProperty(nameof(ExternalCompareToolPath), typeof(string));

        public string ExternalCompareToolPath
        {
            get => GetValue<string>(ExternalCompareToolPathProperty);
            set => SetValue(ExternalCompareToolPathProperty, value);
        }

        public static readonly PropertyData ExternalCompareToolArgumentsProperty =
        RegisterProperty(nameof(ExternalCompareToolArguments), typeof(string));
        public string ExternalCompareToolArguments
        {
            get => GetValue<string>(ExternalCompareToolArgumentsProperty);
            set => SetValue(ExternalCompareToolArgumentsProperty, value);
        }

        public static readonly PropertyData ExternalMergeToolCanOpenProperty =
            RegisterProperty(nameof(ExternalMergeToolCanOpen), typeof(bool), null);

        public bool ExternalMergeToolCanOpen
        {
            get => GetValue<bool>(ExternalMergeToolCanOpenProperty);
            set => SetValue(ExternalMergeToolCanOpenProperty, value);
        }

        public static readonly PropertyData ExternalMergeToolPathProperty =
            RegisterProperty(nameof(ExternalMergeToolPath), typeof(string));

        public string ExternalMergeToolPath
        {
            get => GetValue<string>(ExternalMergeToolPathProperty);
            set => SetValue(ExternalMergeToolPathProperty, value);
        }

        public static readonly PropertyData ExternalMergeToolArgumentsProperty =
            RegisterProperty(nameof(ExternalMergeToolArguments), typeof(string));

        public string ExternalMergeToolArguments
        {
            get => GetValue<string>(ExternalMergeToolArgumentsProperty);
            set => SetValue(ExternalMergeToolArgumentsProperty, value);
        }

        public static readonly PropertyData ExternalSqlEditorCanOpenProperty =
           RegisterProperty(nameof(ExternalSqlEditorCanOpen), typeof(bool), null);

        public bool ExternalSqlEditorCanOpen
        {
            get => GetValue<bool>(ExternalSqlEditorCanOpenProperty);
            set => SetValue(ExternalSqlEditorCanOpenProperty, value);
        }

        public static readonly PropertyData ExternalSqlEditorPathProperty =
            RegisterProperty(nameof(ExternalSqlEditorPath), typeof(string));
        public string ExternalSqlEditorPath
        {
            get => GetValue<string>(ExternalSqlEditorPathProperty);
            set => SetValue(ExternalSqlEditorPathProperty, value);
        }

        public static readonly PropertyData ExternalSqlEditorArgumentsProperty =
            RegisterProperty(nameof(ExternalSqlEditorArguments), typeof(string));
        public string ExternalSqlEditorArguments
        {
            get => GetValue<string>(ExternalSqlEditorArgumentsProperty);
            set => SetValue(ExternalSqlEditorArgumentsProperty, value);
        }

        public static readonly PropertyData ExternalXmlEditorPathProperty =
             RegisterProperty(nameof(ExternalXmlEditorPath), typeof(string));

        public string ExternalXmlEditorPath
        {
            get => GetValue<string>(ExternalXmlEditorPathProperty);
            set => SetValue(ExternalXmlEditorPathProperty, value);
        }

        public static readonly PropertyData ExternalXmlEditorArgumentsProperty =
            RegisterProperty(nameof(ExternalXmlEditorArguments), typeof(string));

        public string ExternalXmlEditorArguments
        {
            get => GetValue<string>(ExternalXmlEditorArgumentsProperty);
            set => SetValue(ExternalXmlEditorArgumentsProperty, value);
        }


        public static readonly PropertyData LastMicrosoftDeploymentDirectoryProperty =
            RegisterProperty(nameof(LastMicrosoftDeploymentDirectory), typeof(string));

        public string LastMicrosoftDeploymentDirectory
        {
            get => GetValue<string>(LastMicrosoftDeploymentDirectoryProperty);
            set => SetValue(LastMicrosoftDeploymentDirectoryProperty, value);
        }

        public static readonly PropertyData LastOracleDeploymentDirectoryProperty =
            RegisterProperty(nameof(LastOracleDeploymentDirectory), typeof(string));

        public string LastOracleDeploymentDirectory
        {
            get => GetValue<string>(LastOracleDeploymentDirectoryProperty);
            set => SetValue(LastOracleDeploymentDirectoryProperty, value);
        }

        /// <summary>
        /// Stored as an array, so Catel sees a change only when a new array is assigned through the
        /// setter. Replacing an element in place, or editing a PackageSource inside it, does not
        /// pass through this model's SetValue.
        /// </summary>
        public static readonly PropertyData PackageSourcesProperty =
            RegisterProperty(nameof(PackageSources), typeof(PackageSource[]));

        public PackageSource[] PackageSources
        {
            get => GetValue<PackageSource[]>(PackageSourcesProperty);
            set => SetValue(PackageSourcesProperty, value);
        }

        public static readonly PropertyData UseGitExecutablesFromSystemPathProperty =
         RegisterProperty(nameof(UseGitExecutablesFromSystemPath), typeof(bool));

        public bool UseGitExecutablesFromSystemPath
        {
            get => GetValue<bool>(UseGitExecutablesFromSystemPathProperty);
            set => SetValue(UseGitExecutablesFromSystemPathProperty, value);
        }

        /// <summary>
        /// Resets Catel's dirty state, so the model reads as unchanged until the next SetValue
        /// marks it dirty again.
        /// </summary>
        public void ClearDirtyFlag()
        {
            IsDirty = false;
        }
    }
}

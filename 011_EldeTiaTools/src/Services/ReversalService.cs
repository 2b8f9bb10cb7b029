/*
 * Extracts compensation records from the target database through an audit service chosen for the
 * configured connection, and writes them with a manifest.mf into an output directory. Execute
 * first settles that directory from the options, then extracts the records and generates the
 * manifest. It packages the directory when PackageFile is set, and finally writes a reversal.json
 * describing the run. When packaging without an OutputDirectory, the scripts go to a timestamped
 * temp folder that the finally block deletes, so only the package and the metadata remain.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using EldeTia.Common;
using EldeTia.Common.Workspace;
using EldeTia.Common.Model;
using EldeTia.Common.Services;
using EldeTia.Database.Audit;
using EldeTia.Database.Provider;
using EldeTia.Tools.Exceptions;
using EldeTia.Tools.Providers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EldeTia.Tools.Services
{
    internal sealed class ReversalService : IReversalService
    {
        /// <summary>
        /// Null properties are left out of reversal.json, so a run without a package writes no
        /// OutputPackage key.
        /// </summary>
        private static readonly JsonSerializerOptions _reversalJsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly IConnectionProviderFactory _connectionProviderFactory;
        private readonly IAuditServiceProvider _auditServiceProvider;
        private readonly IPackagingService _packagingService;
        private readonly IManifestService _manifestService;
        private readonly ToolsOptions _options;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Creates a new ReversalService instance.
        /// </summary>
        public ReversalService(
            IConnectionProviderFactory connectionProviderFactory,
            IAuditServiceProvider auditServiceProvider,
            IManifestService manifestService,
            IPackagingService packagingService,
            IOptions<ToolsOptions> options)
        {
            _connectionProviderFactory = connectionProviderFactory;
            _auditServiceProvider = auditServiceProvider;
            _manifestService = manifestService;
            _packagingService = packagingService;
            _options = options.Value;
        }

        /// <summary>
        /// Executes the service asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        public async Task<int> Execute(CancellationToken cancellationToken)
        {
            // This is set only when a temp folder is chosen, so the finally block never deletes a
            // user-supplied directory.
            var isTempOutputDirectory = false;
            // a package file means the extracted scripts are packaged
            var package = !string.IsNullOrWhiteSpace(_options.PackageFile);

            string outputDirectory;

            if (package)
            {
                // The folder name is the UTC time in yyyyMMddHHmmss form, so runs started within
                // the same second resolve to the same folder.
                if (string.IsNullOrWhiteSpace(_options.OutputDirectory))
                {
                    // we build the temp directory path - subsequently we'll remove this temp directory
                    outputDirectory = Path.Combine(
                        Path.GetTempPath(),
                        DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                    );

                    // well remove this directory because we won't need it after zipping
                    isTempOutputDirectory = true;
                }
                else
                {
                    // otherwise we write the output to the OutputDirectory + the current datetime
                    outputDirectory = Path.Combine(_options.OutputDirectory, DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(_options.OutputDirectory))
                {
                    throw new ConfigurationException("An OutputDirectory is required when no package file is specified.");
                }

                // else we generate the scripts into the output directory
                outputDirectory = _options.OutputDirectory;
            }

            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            // The try begins after the directory exists, so the temp folder is removed even when
            // extraction, the manifest check or packaging throws.
            try
            {

                // AuditServiceProvider throws InvalidOperationException here for a connection
                // provider it has no audit service for.
                var auditService = _auditServiceProvider.GetAuditService(_connectionProviderFactory.CreateConnectionProvider());
                var reversalMetadata = new ReversalMetadata();

                Manifest manifest;
                if (package)
                {
                    string outputPackageFullPath = null;

                    // This is checked before any extraction, so a missing PackageDirectory fails
                    // before the database is read.
                    if (string.IsNullOrWhiteSpace(_options.PackageDirectory))
                    {
                        throw new ConfigurationException($"Cannot generate package {_options.PackageFile} unless an PackageDirectory is provided");
                    }

                    manifest = await auditService.ExtractCompensationRecords(outputDirectory, _options);

                    // The manifest path is set before Generate is called, so the manifest lands in
                    // the same folder that is rescanned and packaged below.
                    manifest.FilePath = Path.Combine(outputDirectory, "manifest.mf");

                    _manifestService.Generate(manifest);

                    _logger.LogInformation("Extracted {Count} compensation records to manifest {ManifestFile}", manifest.ManifestItems.Count, manifest.FilePath);

                    // where the zip will be created
                    outputPackageFullPath = Path.Combine(_options.PackageDirectory, _options.PackageFile ?? throw new ConfigurationException("A package file is required to create a package."));

                    if (!string.IsNullOrWhiteSpace(outputPackageFullPath))
                    {

                        // Both tokens are replaced case-insensitively with the work item:
                        // PackageFile "rev-${WorkItem}.zip" with WorkItem "W42" becomes
                        // "rev-W42.zip". A null WorkItem removes the token.
                        outputPackageFullPath = outputPackageFullPath
                            .Replace("${TaskId}", _options.WorkItem, StringComparison.OrdinalIgnoreCase)
                            .Replace("${WorkItem}", _options.WorkItem, StringComparison.OrdinalIgnoreCase);
                        _logger.LogInformation("Creating reversal package {OutputPackageFullPath}", outputPackageFullPath);

                        reversalMetadata.OutputPackage = outputPackageFullPath;
                        if (!Directory.Exists(_options.PackageDirectory))
                        {
                            Directory.CreateDirectory(_options.PackageDirectory);
                        }

                        // The output folder is rescanned with ManifestRegExp, and if no manifest
                        // file matches, the run stops with FileNotFoundException before any
                        // package is created.
                        var directoryInfo = new DirectoryInfo(outputDirectory);
                        var scriptDirectoryManifestService = new DirectoryManifestService(directoryInfo, _options.ManifestRegExp);
                        scriptDirectoryManifestService.InitializeScriptItems();
                        if (scriptDirectoryManifestService.GetManifestFiles().Length == 0)
                        {
                            throw new FileNotFoundException($"Error locating manifests in '{directoryInfo.FullName}', aborting...");
                        }

                        // Packages the whole output folder, including the extracted scripts and
                        // the manifest.mf written above.
                        _packagingService.CreatePackage(outputDirectory, _options.WorkItem);
                    }
                }
                else
                {
                    // This runs the same extraction and manifest steps as the package branch, but
                    // the files stay in OutputDirectory.
                    _logger.LogInformation("No package file specified, the reversal will be extracted to {OutputDirectory}", outputDirectory);
                    manifest = await auditService.ExtractCompensationRecords(outputDirectory, _options);
                    manifest.FilePath = Path.Combine(outputDirectory, "manifest.mf");
                    _manifestService.Generate(manifest);
                    _logger.LogInformation("Extracted {Count} compensation records to manifest {ManifestFile}", manifest.ManifestItems.Count, manifest.FilePath);
                }
            
                // These are filled on both paths; OutputPackage is the only field set just for
                // packaging.
                reversalMetadata.WorkItem = _options.WorkItem;
                reversalMetadata.VersionNumber = _options.VersionNumber;
                reversalMetadata.AuditHistoryId = _options.AuditHistoryId;
                reversalMetadata.ArtifactName = _options.ArtifactName;   

                // Metadata goes to OutputDirectory when one is given, not to the timestamped
                // subfolder used for packaging. Otherwise it goes to PackageDirectory, because the
                // temp folder is deleted. For example, with PackageFile set and OutputDirectory
                // empty, reversal.json is written to PackageDirectory beside the package.
                var reversalMetadataDirectory = !string.IsNullOrWhiteSpace(_options.OutputDirectory) ? _options.OutputDirectory : (package ? _options.PackageDirectory : null);
                if (!string.IsNullOrWhiteSpace(reversalMetadataDirectory))
                {
                    const string reversalMetadataFile = "reversal.json";
                    var reversalMetadataPath = Path.Combine(reversalMetadataDirectory, reversalMetadataFile);
                    var jsonString = JsonSerializer.Serialize(reversalMetadata, _reversalJsonOptions);
                    // This is the only use of the cancellation token; an existing reversal.json is
                    // overwritten.
                    await File.WriteAllTextAsync(reversalMetadataPath, jsonString, cancellationToken);
                    _logger.LogInformation("Reversal metadata {ReversalMetadata} written to {FilePath}", jsonString, reversalMetadataPath);
                }
            }
            finally 
            {
                if (isTempOutputDirectory)
                {
                    _logger.LogDebug("Deleting temporary compensation directory {OutputDirectory}", outputDirectory);
                    // The recursive delete removes the scripts and manifest once the package and
                    // reversal.json are written, or after any failure.
                    Directory.Delete(outputDirectory, true);
                }
            }

            // Failures leave by exception, so 0 is the only value returned.
            return 0;
        }

        /// <summary>
        /// Reversal run metadata.
        /// </summary>
        public sealed class ReversalMetadata
        {
            /// <summary>
            /// These are serialized with default System.Text.Json settings apart from null
            /// skipping, so the keys use these property names as written.
            /// </summary>
            public string WorkItem { get; set; }
            
            public int? VersionNumber { get; set; }
            
            public int? AuditHistoryId { get; set; }
            
            public string ArtifactName { get; set; }
            
            public string OutputPackage { get; set; }
        }
    }
}

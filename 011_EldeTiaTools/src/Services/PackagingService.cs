/*
 * Builds a deployment package from a directory and uploads it to a package repository. The
 * configured file name picks the format. A name ending in .nupkg becomes a NuGet package, whose id
 * and version come from options or, failing those, from the file name itself. Any other name
 * becomes a zip. Work-item and version tokens in the name are filled in first. Upload dispatches
 * on the same suffix, pushing through the NuGet protocol or posting the file as a multipart form.
 * All settings come from one shared options object, which the NuGet path writes back to when it
 * defaults the author.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace EldeTia.Tools.Services
{
	public sealed class PackagingService : IPackagingService
	{
		private readonly ToolsOptions _options;

		/// <summary>
		/// Each Require property reads its option on every access and throws
		/// InvalidOperationException when it is null, so a missing setting fails only the step that
		/// needs it.
		/// </summary>
		private string RequirePackageFile => _options.PackageFile
			?? throw new InvalidOperationException("A package file is required to create a package.");

		private string RequirePackageDirectory => _options.PackageDirectory
			?? throw new InvalidOperationException("A package directory is required to create a package.");

		private Uri RequirePackageRepositoryUri => _options.PackageRepositoryUri
			?? throw new InvalidOperationException("A package repository URI is required to upload a package.");

		private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

		public PackagingService(IOptions<ToolsOptions> options)
		{
			ArgumentNullException.ThrowIfNull(options);
			_options = options.Value;
		}

		/// <summary>
		/// Group 1 lazily takes the shortest name for which the rest, after one dot, is a digit-led
		/// version followed by a lowercase '.nupkg'. For 'EldeTia.Data.1.2.3.nupkg' the name
		/// 'EldeTia' fails because 'Data' is not digits, so the result is 'EldeTia.Data' with
		/// version '1.2.3'.
		/// </summary>
		private readonly Regex _packageRegex = new Regex(@"^(.*?)\.((?:\.?[0-9]+){1,}(?:[-a-z0-9]+?\.?)*)\.nupkg$", RegexOptions.Compiled);
		public (string Name, NuGet.Versioning.NuGetVersion Version) GetPackageNameAndVersion(string packageFileName)
		{
			try
			{
				var groups = _packageRegex.Match(packageFileName).Groups.Values;
				// The name starts as the DeployPackage option and is replaced by the first capture
				// group whenever the group list is non-empty.
				string name = _options.DeployPackage ?? string.Empty;
				NuGet.Versioning.NuGetVersion? version = null;
				var groupArray = groups as Group[] ?? groups.ToArray();
				if (groupArray.Length != 0)
				{
					name = groupArray[1].Value;
					if (groupArray.Length > 1)
					{
						version = new NuGet.Versioning.NuGetVersion(groupArray[2].Value);
					}
				}

				return (name, version ?? throw new InvalidOperationException("No version was found in the package file name " + packageFileName + "."));
			}
			catch (Exception)
			{
				// Every failure above, including the missing-version exception and a version
				// string NuGetVersion cannot parse, ends as this one InvalidOperationException.
				throw new InvalidOperationException("Unable to determine the name and version for the nuget packaged named: " + packageFileName);
			}
		}

		public string CreatePackage(string baseDirectory, string workItem)
		{
			var packageFile = ForWorkItem(RequirePackageFile, workItem);

			// Only the .nupkg suffix, checked case-insensitively, selects NuGet; every other name,
			// with or without an extension, becomes a zip.
			if (!packageFile.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase))
			{
				return CreateZippedPackage(baseDirectory, packageFile);
			}

			return CreateNuGetPackage(baseDirectory, workItem, packageFile);
		}

		/// <summary>
		/// Both token spellings are replaced case-insensitively with the work item, so
		/// 'deploy-${workitem}' and 'deploy-${TaskId}' with work item 42 both become 'deploy-42'.
		/// </summary>
		private static string ForWorkItem(string packageFile, string workItem)
		{
			return packageFile
				.Replace("${TaskId}", workItem, StringComparison.OrdinalIgnoreCase)
				.Replace("${WorkItem}", workItem, StringComparison.OrdinalIgnoreCase);
		}

		private string CreateZippedPackage(string baseDirectory, string packageFile)
		{
			// Checked before any naming or file work, so a missing source leaves an earlier
			// package in place.
			if (!Directory.Exists(baseDirectory))
			{
				throw new DirectoryNotFoundException($"Base directory '{baseDirectory}' does not exist.");
			}

			if (packageFile.Contains("${Version}", StringComparison.OrdinalIgnoreCase))
			{
				// Without a version option the token stays in the name literally and only a
				// warning is logged; the package is still created.
				if (string.IsNullOrWhiteSpace(_options.PackageVersion))
				{
					_logger.LogWarning("The package file name '{PackageFile}' asks for a version, and none was given; use --package-version to set one", packageFile);
				}
				else
				{
					packageFile = packageFile.Replace("${Version}", _options.PackageVersion, StringComparison.OrdinalIgnoreCase);
				}
			}

			if (!packageFile.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
			{
				// Replacing the extension rather than appending to it - 'package.nupkg'
				// with '.zip' after it is a zip in a nupkg's clothing.
				packageFile = Path.ChangeExtension(packageFile, ".zip");
			}

			// Path.Combine returns the file name unchanged when it is already rooted, so an
			// absolute package file ignores the package directory. Example:
			// 'deploy-${WorkItem}-${Version}.pkg' with work item 42 and version 1.0 arrives here
			// as 'deploy-42-1.0.zip' under the package directory.
			var zipFilename = Path.Combine(RequirePackageDirectory, packageFile);
			_logger.LogDebug("Creating zipped package {FilePath}", zipFilename);

			var folder = Path.GetDirectoryName(zipFilename);
			// Creates any missing folders in the output path, nested ones included.
			if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}

			// Any previous package will be deleted.
			if (File.Exists(zipFilename))
				File.Delete(zipFilename);

			// The directory's contents go to the zip root, because the base directory's own name
			// is not added as an entry folder.
			ZipFile.CreateFromDirectory(baseDirectory, zipFilename, CompressionLevel.Optimal, false);

			_logger.LogInformation("Zipped package created: {FilePath}", zipFilename);

			return zipFilename;
		}

		private string CreateNuGetPackage(string baseDirectory, string workItem, string packageFile)
		{
			_logger.LogDebug("Creating NuGet Package manifest");

			// Check if the author is specified, create a default if not
			if (string.IsNullOrEmpty(_options.PackageAuthor))
			{
				_logger.LogDebug("PackageAuthor not specified, defaulting to 'EldeTia {PackageAuthor}'", _options.CommandName);
				// The default author is written back into the shared options, so later calls on
				// this instance see it as if it had been configured.
				_options.PackageAuthor = "EldeTia " + _options.CommandName;
			}

			List<string> authors = new List<string>(1) { _options.PackageAuthor };
			NuGet.Versioning.NuGetVersion version;
			string name = string.Empty;
			if (string.IsNullOrEmpty(_options.PackageId) || string.IsNullOrEmpty(_options.PackageVersion))
			{
				// Substituting '0' gives the regex a version to find.
				// 'EldeTia.Data.${Version}.nupkg' then parses as id 'EldeTia.Data' and version 0,
				// even when only the id is wanted.
				var exampleFile = packageFile.Replace("${Version}", "0", StringComparison.OrdinalIgnoreCase);
				var (id, ver) = GetPackageNameAndVersion(exampleFile);

				if (string.IsNullOrEmpty(_options.PackageVersion))
				{
					version = ver;
					_logger.LogDebug("PackageVersion not specified, defaulting to {PackageVersion} based on the the filename", version.ToNormalizedString());
				}
				else
				{
					// If version specified, override the version from the filename
					version = new NuGet.Versioning.NuGetVersion(_options.PackageVersion);
				}

				if (string.IsNullOrEmpty(_options.PackageId))
				{
					name = id;
					_logger.LogDebug("PackageId not specified, defaulting to {PackageId} based on the the filename", id);
				}
			}
			else
			{
				// With both options set the file name is not parsed at all, and a version string
				// NuGetVersion cannot parse throws here.
				name = _options.PackageId;
				version = new NuGet.Versioning.NuGetVersion(_options.PackageVersion);
			}

			// Check if the author is specified, create a default if not
			if (string.IsNullOrEmpty(_options.PackageId))
			{
				_logger.LogDebug("PackageAuthor not specified, defaulting to 'EldeTia Release'");
				_options.PackageAuthor = "EldeTia Release";
			}

			// Update package file to specified versions
			packageFile = packageFile.Replace("${Version}", version.ToNormalizedString(), StringComparison.Ordinal);
			// The ${Version} replacement just above is case-sensitive, unlike the zip path. With
			// version option '1.2', the normalized form turns 'EldeTia.Data.${Version}.nupkg' into
			// 'EldeTia.Data.1.2.0.nupkg'.
			packageFile = Path.ChangeExtension(packageFile, ".nupkg"); // ensures the correct extension is used

			// try to derive the description
			string? description = _options.PackageDescription?.Replace("${Manifest}", string.IsNullOrWhiteSpace(_options.BuildFile) ? string.Empty : Path.GetFileName(_options.BuildFile), StringComparison.OrdinalIgnoreCase);
			// A description left blank after the build file name was put in for ${Manifest} falls
			// back to text chosen by command name, compared case-insensitively. The release and
			// build texts carry a UTC timestamp in the sortable 'u' format ending in Z.
			if (string.IsNullOrWhiteSpace(description))
			{
				if (string.Equals(_options.CommandName, "release", StringComparison.OrdinalIgnoreCase))
				{
					var builder = new StringBuilder();
					builder.Append("EldeTia reversal package for work item ");
					builder.Append(workItem);
					builder.Append(" at version ");
					builder.Append(_options.VersionNumber);
					builder.Append(" deployed to ");
					builder.Append(_options.EnvironmentName);
					builder.Append(" on ");
					builder.Append(DateTime.UtcNow.ToString("u", System.Globalization.CultureInfo.InvariantCulture)); // ISO 8601 compliant format

					description = builder.ToString();
				}
				else if (string.Equals(_options.CommandName, "build", StringComparison.OrdinalIgnoreCase))
				{
					description = "EldeTia deployment package for work item " + workItem + ", built " + DateTime.UtcNow.ToString("u", System.Globalization.CultureInfo.InvariantCulture); // ISO 8601 compliant format;
				}
				else
				{
					description = "EldeTia reversal package";
				}
			}

			var metadata = new NuGet.Packaging.ManifestMetadata
			{
				Authors = authors,
				Version = version,
				Id = name,
				Description = description,
			};

			// Include Repository Metadata if URI was supplied
			if (!string.IsNullOrWhiteSpace(_options.RepositoryUri))
			{
				metadata.Repository = new NuGet.Packaging.Core.RepositoryMetadata
				{
					Url = _options.RepositoryUri,
					Type = "git"
				};
			}

			var packageBuilder = new NuGet.Packaging.PackageBuilder();
			// Source '**' with target 'content' takes every file under the base directory,
			// recursively, and places it under the package's content folder, keeping its relative
			// path.
			packageBuilder.PopulateFiles(baseDirectory, _packageManifestFiles);
			packageBuilder.Populate(metadata);

			var outputPath = Path.Combine(RequirePackageDirectory, packageFile);
			_logger.LogDebug("Writing the package file {FilePath}", outputPath);
			// File.Create truncates an existing package of the same name instead of failing.
			using (var stream = File.Create(outputPath))
			{
				packageBuilder.Save(stream);
			}

			_logger.LogInformation("NuGet package created: {FilePath}", outputPath);
			return outputPath;
		}

		public async Task UploadPackage(string packagePath)
		{
			ArgumentNullException.ThrowIfNull(packagePath);
			// Uses the same case-insensitive .nupkg suffix test as CreatePackage, so a path it
			// returned goes to the matching upload.
			if (packagePath.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase))
			{
				await UploadNugetPackage(packagePath);
			}
			else
			{
				await UploadFilePackage(packagePath);
			}
		}

		private async Task UploadNugetPackage(string packagePath)
		{
			_logger.LogInformation("Uploading nuget package to {PackageRepositoryUri}", _options.PackageRepositoryUri);
			var packageInfo = new FileInfo(packagePath);
			if (!packageInfo.Exists)
			{
				throw new FileNotFoundException($"Package file missing: '{packageInfo.FullName}'");
			}

			List<string> packagePaths = new List<string>(1) { packagePath };
			List<Lazy<NuGet.Protocol.Core.Types.INuGetResourceProvider>> sourceProviders = NuGet.Protocol.Core.Types.Repository.Provider.GetCoreV3().ToList();
			// The V3 core providers let SourceRepository resolve the push resource for the
			// configured repository; a missing URI throws here, after the start of the upload has
			// been logged.
			NuGet.Protocol.Core.Types.SourceRepository sourceRepository = new NuGet.Protocol.Core.Types.SourceRepository(new NuGet.Configuration.PackageSource(RequirePackageRepositoryUri.AbsoluteUri), sourceProviders);
			NuGet.Protocol.Core.Types.PackageUpdateResource packageUpdateResource = await sourceRepository.GetResourceAsync<NuGet.Protocol.Core.Types.PackageUpdateResource>();
			// Arguments in order are: no symbol source, a timeout of 8 * 60 = 480 seconds,
			// buffering kept, the configured key returned for any source, no symbol key, service
			// endpoint used, duplicates skipped, no symbol resource, and NuGet's own log output
			// discarded.
			await packageUpdateResource.Push(packagePaths, null, 8 * 60, false, param => _options.PackageRepositoryApiKey, null, false, true, null, NuGet.Common.NullLogger.Instance);

			_logger.LogInformation("Package {PackageName} successfully uploaded.", packageInfo.Name);
		}

		private async Task UploadFilePackage(string packagePath)
		{
			_logger.LogInformation("Uploading zipped package to '{PackageRepositoryUri}'", _options.PackageRepositoryUri);
			var packageInfo = new FileInfo(packagePath);
			// Checked before any HTTP client or request is created, so a missing file sends
			// nothing.
			if (!packageInfo.Exists)
			{
				throw new FileNotFoundException($"File '{packagePath}' does not exist.");
			}

			using var httpClient = new HttpClient();

			// Key or JWT or something else?
			if (string.IsNullOrWhiteSpace(_options.PackageRepositoryApiKeyHeader))
			{
				// Assume JSON Web Token (JWT)
				httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _options.PackageRepositoryApiKey);
			}
			else
			{
				// Assume API key
				httpClient.DefaultRequestHeaders.Add(_options.PackageRepositoryApiKeyHeader, _options.PackageRepositoryApiKey);
			}

			using var content = new MultipartFormDataContent();
			await using var fileStream = File.Open(packageInfo.FullName, FileMode.Open, FileAccess.Read);
			using var streamContent = new StreamContent(fileStream);
			// The file is sent as the form field 'data' under its own file name. The stream stays
			// open until the post completes because the using declarations dispose only at method
			// end.
			content.Add(streamContent, "data", packageInfo.Name);

			var result = await httpClient.PostAsync(_options.PackageRepositoryUri, content);
			// A non-success status throws HttpRequestException, so the success log below follows
			// only an accepted upload.
			result.EnsureSuccessStatusCode();

			_logger.LogInformation("Package '{PackageName}' successfully uploaded.", packageInfo.Name);
		}

		// _packageManifestFiles - the files to include in the nuget package
		// https://docs.nuget.org/ndocs/create-packages/creating-a-package
		// Syntax for file patterns to include in package and how they're mapped to a location in the package's folder structure
		// http://docs.nuget.org/ndocs/schema/nuspec#specifying-files-to-include-in-the-package
		// This ensures all source files are packaged
		private static readonly NuGet.Packaging.ManifestFile[] _packageManifestFiles =
			[
				new() { Source = "**", Target = "content", }
			];
	}
}

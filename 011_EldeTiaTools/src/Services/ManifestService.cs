/*
 * Writes a manifest text file with one line per manifest item, in item order, each line naming a
 * category and a file name joined by a slash. Every item is resolved against the manifest file's
 * own directory and must exist there; the first missing one throws before anything is written.
 * Items without a path use their category and file name as given. Items with a path take the
 * category from the path's second-to-last segment.
 */
using System.Text;
using EldeTia.Common.Model;

namespace EldeTia.Tools.Services
{
	public sealed class ManifestService(IOptions<ToolsOptions> options) : IManifestService
	{
		private readonly IOptions<ToolsOptions> _options = options;
		private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

		public void Generate(Manifest manifest)
		{
			ArgumentNullException.ThrowIfNull(manifest);

			var manifestFileInformation = new FileInfo(manifest.FilePath);
			// Item paths are resolved against this directory, not the working directory.
			var manifestParentDirectory = manifestFileInformation.Directory ?? throw new DirectoryNotFoundException($"Parent directory for manifest '{manifest.FilePath}' does not exist");

			var builder = new StringBuilder();
			foreach (var manifestItem in manifest.ManifestItems)
			{
				var filepath = manifestItem.Path;
				string? manifestLine = null;

				if (string.IsNullOrWhiteSpace(filepath))
				{
					// if there is no path from the manifest
					// try to derive it from the category and filename
					filepath = Path.Combine(manifestItem.Category, manifestItem.FileName);
					// Setting the line here skips the derivation that follows the existence check.
					manifestLine = filepath;
				}

				// clean up the file path
				filepath = filepath.Replace("\\\\", "/", StringComparison.Ordinal);
				// Doubled backslashes were turned into one slash just above, so either form ends
				// as a single separator.
				filepath = filepath.Replace("\\", "/", StringComparison.Ordinal);

				var fullFilepath = Path.Combine(manifestParentDirectory.FullName, filepath);
				if (!File.Exists(fullFilepath))
				{
					throw new FileNotFoundException($"File does not exist {fullFilepath}");
				}

				if (string.IsNullOrWhiteSpace(manifestLine))
				{
					// if there is no category from the manifest
					// try to derive it from the file path
					string? derivedCategory = GetCategoryFromPath(manifestItem.Path!);
					// Example: path 'data/Cat/items.json' gives the line 'Cat/items.json'. A
					// one-segment path 'items.json' gives '/items.json', with the failure logged.
					manifestLine = $"{derivedCategory}/{GetFileNameFromPath(filepath)}";
				}

				builder.Append(manifestLine);
				builder.Append(Environment.NewLine);
			}

			var filename = manifest.FilePath;
			_logger.LogDebug("Writing the manifest file '{ManifestFile}'", filename);
			if (_logger.IsEnabled(LogLevel.Trace))
			{
				_logger.LogTrace("{ManifestContent}", builder.ToString());
			}

			File.WriteAllText(filename, builder.ToString());
		}

		private static readonly char[] _pathSeparator = ['/'];
		private string GetCategoryFromPath(string filepath)
		{
			try
			{
				filepath = filepath.Replace("\\", "/", StringComparison.Ordinal);
				var pathParts = filepath.Split(_pathSeparator, StringSplitOptions.RemoveEmptyEntries);
				// With fewer than two segments this index is out of range; the exception is logged
				// and the empty string returned.
				return pathParts[pathParts.Length - 2];
			}
			catch (Exception exception)
			{
				_logger.LogWarning(exception, "Failed to get category from file path '{FilePath}'", filepath);
			}

			return string.Empty;
		}

		private string GetFileNameFromPath(string filepath)
		{
			try
			{
				var pathParts = filepath.Split(_pathSeparator, StringSplitOptions.RemoveEmptyEntries);
				return pathParts[pathParts.Length - 1];
			}
			catch (Exception exception)
			{
				_logger.LogWarning(exception, "Failed to get filename from file path '{FilePath}'", filepath);
			}

			return string.Empty;
		}
	}
}

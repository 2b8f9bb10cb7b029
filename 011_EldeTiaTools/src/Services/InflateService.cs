/*
 * Turns data documents into the scripts that apply them, one document at a time. Execute settles
 * the target vendor once from -db, or else reads it per document from the vendor recorded in that
 * document. It passes each document's text and the definitions above it to the inflation service,
 * then writes the script under the output folder at the document's path relative to the input
 * root. A document that fails is logged and counted, and the run goes on. DataDocuments is the
 * folder scan that the definitions command also uses.
 */
using System.Text.Json;
using EldeTia.Common;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Database.Services;
using EldeTia.Database.Services.Interfaces;
using EldeTia.Tools.Exceptions;

namespace EldeTia.Tools.Services;

/// <summary>
/// <c>inflate</c>: turns the data documents of -wd (a document, or a folder searched through) into the scripts that
/// apply them, for the vendor -db names or else the one each document was captured from, written under -od (or beside
/// each document) in the document's own folder layout.
/// </summary>
public sealed class InflateService(IArtifactInflationService inflation, IOptions<ToolsOptions> options) : IInflateService
{
    private readonly IArtifactInflationService _inflation = inflation ?? throw new ArgumentNullException(nameof(inflation));
    private readonly ToolsOptions _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>Returns 0 when every document inflated, 1 when any could not be or none was found.</summary>
    public Task<int> Execute(CancellationToken cancellationToken)
    {
        string input = Path.GetFullPath(string.IsNullOrWhiteSpace(_options.WorkingDirectory) ? Directory.GetCurrentDirectory() : _options.WorkingDirectory);
        DatabaseVendor? vendor = null;
        // An unparsable -db stops the whole run before any document is read, whereas an unreadable
        // vendor inside a document fails only that document.
        if (!string.IsNullOrWhiteSpace(_options.Database))
        {
            if (!Enum.TryParse(_options.Database, ignoreCase: true, out DatabaseVendor parsed))
                throw new ConfigurationException($"'{_options.Database}' is not a database vendor; use Microsoft or Oracle.");
            vendor = parsed;
        }

        // For a single file the root is that file's folder; a path that is neither a file nor a
        // folder is a configuration error.
        string root = File.Exists(input) ? Path.GetDirectoryName(input)!
            : Directory.Exists(input) ? input : throw new ConfigurationException($"'{input}' is neither a data document nor a folder.");
        string[] documents = File.Exists(input) ? [input] : DataDocuments(input).ToArray();
        // Without -od, scripts are written next to the documents, under root.
        string output = string.IsNullOrWhiteSpace(_options.OutputDirectory) ? root : Path.GetFullPath(_options.OutputDirectory);

        ToolsWorkspace.Apply(root, _options, _logger);

        // Workspace settings are already applied by now; an empty scan writes nothing and returns
        // 1.
        if (documents.Length == 0)
        {
            _logger.LogError("No data documents in {Input}", input);
            return Task.FromResult(1);
        }

        int failed = 0;
        foreach (string path in documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string text = File.ReadAllText(path);
            var definitions = FolderDefinitionSource.AboveDocument(path);

            DatabaseVendor target;
            try
            {
                // An explicit -db wins for every document; otherwise the document is deserialized
                // just to read its source vendor.
                target = vendor ?? SourceVendor(text, definitions, path);
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or DataDefinitionException or ConfigurationException)
            {
                _logger.LogError("{Path}: {Message}", path, ex.Message);
                failed++;
                continue;
            }

            // The same definitions source goes to inflation as well; warnings are logged even when
            // the result succeeds.
            var result = _inflation.Inflate(new ArtifactContent(path, text), new ArtifactInflationOptions { TargetVendor = target, Definitions = definitions }, cancellationToken);
            foreach (string warning in result.Warnings)
                _logger.LogWarning("{Path}: {Warning}", path, warning);

            if (!result.Success)
            {
                foreach (string error in result.Errors)
                    _logger.LogError("{Path}: {Error}", path, error);
                failed++;
                continue;
            }

            // Mirrors the layout: with root /ws, document /ws/a/b/doc.json and output /out, the
            // script is /out/a/b/ plus result.FileName; for a single-file input the relative
            // folder is empty.
            string script = Path.Combine(output, Path.GetDirectoryName(Path.GetRelativePath(root, path)) ?? string.Empty, result.FileName);
            // The mirrored folder is created first because File.WriteAllText does not create
            // directories; an existing script of the same name is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(script)!);
            File.WriteAllText(script, result.Content);
            _logger.LogInformation("{Path} -> {Script} ({Vendor})", path, script, target);
        }

        // Inflated is total minus failed, so 4 documents with 1 failure log "Inflated 3 of 4".
        _logger.LogInformation("Inflated {Count} of {Total} data document(s)", documents.Length - failed, documents.Length);
        return Task.FromResult(failed == 0 ? 0 : 1);
    }

    /// <summary>The data documents beneath a folder, leaving out shared definitions and dot folders (.git, .ds).</summary>
    internal static IEnumerable<string> DataDocuments(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(path => DataDocumentArtifact.IsDataDocument(path))
            .Where(path => !Path.GetRelativePath(folder, path).Split(Path.DirectorySeparatorChar)
                .Any(part => part.StartsWith('.') || part.Equals(DefinitionLocation.FolderName, StringComparison.OrdinalIgnoreCase)))
            .Order(StringComparer.Ordinal);

    /// <summary>
    /// Throws ConfigurationException when the recorded vendor is null or not a DatabaseVendor name,
    /// and the caller catches it per document.
    /// </summary>
    private static DatabaseVendor SourceVendor(string text, IDefinitionSource definitions, string path)
    {
        string? source = DataDocumentSerializer.Deserialize(text, definitions, path).SourceVendor;
        return Enum.TryParse(source, ignoreCase: true, out DatabaseVendor vendor)
            ? vendor
            : throw new ConfigurationException($"the document names no vendor it was captured from ('{source}'); give one with --database");
    }
}

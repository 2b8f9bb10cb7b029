using System.IO;
using System.Text.Json;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Database.Services.Interfaces;

namespace EldeTia.Database.Services;

/// <summary>
/// Turns an input file into what is shipped: a data document is inflated to the script that
/// applies it, anything else is passed on as it stands.
/// </summary>
public sealed class ArtifactInflationService : IArtifactInflationService
{
    private readonly IDataDocumentExpander _expander;

    public ArtifactInflationService(IDataDocumentExpander expander)
    {
        ArgumentNullException.ThrowIfNull(expander);

        _expander = expander;
    }

    public ArtifactInflationResult Inflate(ArtifactContent artifact, ArtifactInflationOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(options);

        string fileName = Path.GetFileName(artifact.Path);

        if (!DataDocumentArtifact.IsDataDocument(artifact.Path))
            return ArtifactInflationResult.Copied(fileName, artifact.Text);

        DataDocument document;

        try
        {
            document = DataDocumentSerializer.Deserialize(artifact.Text, options.Definitions, artifact.Path);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or DataDefinitionException)
        {
            return ArtifactInflationResult.Failed($"'{artifact.Path}' is not a data document that can be read: {ex.Message}");
        }

        ExpansionResult result = _expander.Expand(document, new ExpansionOptions { TargetVendor = options.TargetVendor }, cancellationToken);

        // The script keeps the document's name with the .sql extension.
        return result.Success
            ? ArtifactInflationResult.Inflated(Path.ChangeExtension(fileName, ".sql"), result.Sql, result.Warnings)
            : ArtifactInflationResult.Failed(result.Errors, result.Warnings);
    }
}

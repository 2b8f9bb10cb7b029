using System.IO;
using System.Text;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Services;

/// <summary>
/// Writes a data document to its file: in the shared form, with its definition filed beneath
/// the root, where its template shares definitions, and whole otherwise.
/// </summary>
public static class DataDocumentStore
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>What was written: the document's text and, in the shared form, where its definition is.</summary>
    public sealed record Written(string Path, string Text, string? DefinitionPath);

    /// <param name="path">The document file.</param>
    /// <param name="document">The document.</param>
    /// <param name="template">The document's template; null writes the whole form.</param>
    /// <param name="root">The directory whose <c>definitions</c> folder receives a shared definition.</param>
    public static Written Write(string path, DataDocument document, DataTemplate? template, string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(document);

        string? definitionPath = null;
        string text;

        if (template is { SharesDefinition: true })
        {
            SharedDocumentText shared = DataDocumentSerializer.SerializeShared(document);

            definitionPath = DefinitionLocation.File(root, document.Category, shared.DefinitionId);

            // A definition already filed under this id is the same definition, since the id
            // carries its hash; it is verified rather than written again.
            if (File.Exists(definitionPath))
                DataDocumentSerializer.VerifyDefinition(File.ReadAllText(definitionPath), shared.DefinitionId, definitionPath);
            else
                WriteFile(definitionPath, shared.Definition);

            text = shared.Document;
        }
        else
        {
            text = DataDocumentSerializer.Serialize(document);
        }

        WriteFile(path, text);

        return new Written(path, text, definitionPath);
    }

    private static void WriteFile(string path, string text)
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));

        if (folder is not null)
            Directory.CreateDirectory(folder);

        File.WriteAllText(path, text, Utf8);
    }
}

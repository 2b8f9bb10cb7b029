using EldeTia.Database.Helper;
using EldeTia.Database.Services;
using EldeTia.Git;

namespace EldeTia.Tools.Services;

/// <summary>
/// Reads the shared definitions a document points at out of git at one revision, from the <c>definitions</c> folders of
/// the folders above the document's repository path, nearest first. Texts read are kept in <c>cache</c> by "rev:path".
/// </summary>
public sealed class GitRevisionDefinitionSource(GitClient git, string revision, string documentPath, IDictionary<string, string> cache) : IDefinitionSource
{
    public DefinitionText Find(string category, string definitionId, ICollection<string> searched)
    {
        ArgumentNullException.ThrowIfNull(searched);

        if (!DefinitionLocation.IsValidId(definitionId))
            return null;

        string relative = DefinitionLocation.RelativeFile(category, definitionId);

        foreach (string folder in VersionedDefinitions.FoldersAbove(documentPath))
        {
            var request = new GitBlobRequest(revision, folder.Length == 0 ? relative : folder.TrimEnd('/') + "/" + relative);
            searched.Add(request.ObjectName);

            if (!cache.TryGetValue(request.ObjectName, out string? text))
            {
                byte[]? content = git.ReadBlobs([request]).GetAwaiter().GetResult()[0].Content;
                if (content is null)
                    continue;

                text = BlobText.Decode(content);
                cache[request.ObjectName] = text;
            }

            return new DefinitionText(text, request.ObjectName);
        }

        return null;
    }
}

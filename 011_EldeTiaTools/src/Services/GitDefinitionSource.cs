using EldeTia.Database.Services;
using EldeTia.Git;

namespace EldeTia.Tools.Services;

/// <summary>
/// Reads shared definitions out of the git repository that holds <c>directory</c>: as committed (HEAD) and, during a
/// merge, as the other branch committed them (MERGE_HEAD). Outside a repository it finds nothing.
/// </summary>
public sealed class GitDefinitionSource(string directory) : IDefinitionSource
{
    private readonly Lazy<IDefinitionSource?> _source = new(() => Create(directory));

    public DefinitionText Find(string category, string definitionId, ICollection<string> searched) =>
        _source.Value?.Find(category, definitionId, searched)!;

    private static IDefinitionSource? Create(string directory)
    {
        GitClient git;
        string prefix;
        try
        {
            git = new GitClient(directory);
            prefix = git.ReadAsync(["rev-parse", "--show-prefix"]).GetAwaiter().GetResult().Trim();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }

        // The folders above a file in the directory, up to the repository's root.
        string document = prefix + "*";
        var cache = new Dictionary<string, string>(StringComparer.Ordinal);

        return new FirstDefinitionSource(
            new GitRevisionDefinitionSource(git, "HEAD", document, cache),
            new GitRevisionDefinitionSource(git, "MERGE_HEAD", document, cache));
    }
}

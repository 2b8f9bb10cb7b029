using EldeTia.Database.Exceptions;
using EldeTia.Database.Services;


namespace EldeTia.Database.Helper;

/// <summary>
/// Ensures a data document's shared definition is present before the apply reads it,
/// fetching it by the item's own path through version control when it is not.
///
/// A data document points at its shared definition by category and id, and the
/// definition's file sits under <c>definitions/&lt;category&gt;/&lt;id&gt;.json</c> in a
/// folder at or above the document.
///
/// <b>Already present</b> is judged the way the loader judges it, by the folders above
/// the document rather than by the document's own folder only, so a definition that is
/// already reachable is not downloaded again.
///
/// When nothing can be fetched, this throws
/// <see cref="DataDefinitionException.NotAtVersion"/> naming every path that was tried.
/// </summary>
public static class VersionedDefinitions
{
    /// <summary>
    /// The pass's whole behaviour, with the version control fetch injected as a
    /// delegate so it can be driven without a connection: the pass calls
    /// <c>fetch</c> once per folder above the item, nearest first, and stops at
    /// the first call that leaves the local file present.
    ///
    /// <para>The local end is walked alongside the remote end: the first fetch
    /// writes into the document's own folder, the next into its parent, and so on.
    /// A fetch that failed has its partial copy removed so the next folder's fetch
    /// is not taken for it.</para>
    ///
    /// A definition that can be neither found nor fetched fails with
    /// <see cref="DataDefinitionException.NotAtVersion"/>.
    /// </summary>
    public static async Task EnsureFetchedAsync(
        string documentPath, string itemPath, string version, Func<string, string, CancellationToken, Task> fetch, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(itemPath);
        ArgumentNullException.ThrowIfNull(fetch);

        // A missing document is left for the loader to report rather than failing here.
        if (!File.Exists(documentPath))
        {
            return;
        }

        DefinitionReference reference;

        try
        {
            reference = DataDocumentSerializer.ReadDefinitionReference(await File.ReadAllTextAsync(documentPath, cancellationToken));
        }
        catch (System.Text.Json.JsonException)
        {
            // Not a data document (or one this version cannot read): the loader
            // will say so itself when it reads it.
            return;
        }

        // A document with no definition reference needs nothing fetched.
        if (reference is null)
        {
            return;
        }

        // Present, judged the way the loader judges it: a definition already
        // reachable from the folders above the document satisfies the reference,
        // so version control is not asked again.
        if (FolderDefinitionSource.AboveDocument(documentPath).Find(reference.Category, reference.DefinitionId, []) is not null)
        {
            return;
        }

        var relativeFile = DefinitionLocation.RelativeFile(reference.Category, reference.DefinitionId);
        // For "a/b/c.xml" the remote folders are "a/b", "a" and then "", each paired with one step
        // further up locally.
        var folders = FoldersAbove(itemPath).ToArray();
        var tried = new List<string>();
        Exception lastFailure = null;
        
        // The local end is walked the same way the remote end is, starting at the
        // document's own folder.
        var localFolder = new FileInfo(documentPath).Directory;

        foreach (var folder in folders)
        {
            // The walk stops when the local tree runs out of parents before the remote list does,
            // so the failure names only the paths actually tried.
            if (localFolder is null)
            {
                break;
            }

            // An item at the root gets a single slash before the relative file rather
            // than a doubled one.
            var remote = folder is "" or "/"
                ? folder + relativeFile
                : folder + "/" + relativeFile;

            var local = DefinitionLocation.File(localFolder.FullName, reference.Category, reference.DefinitionId);

            tried.Add(remote);

            try
            {
                await fetch(remote, local, cancellationToken).ConfigureAwait(false);

                // Success is judged by the file existing, not by the fetch returning, since a
                // fetch may finish without writing anything.
                if (File.Exists(local))
                {
                    return;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                lastFailure = exception;
                DeleteQuietly(local);
            }

            localFolder = localFolder.Parent;
        }

        // Only the last failure is kept as the inner exception; earlier ones are dropped.
        throw DataDefinitionException.NotAtVersion($"'{itemPath}'", reference.DefinitionId, version, string.Join(" or ", tried), lastFailure);
    }

    /// <summary>
    /// The folders an item's file can be fetched from, nearest first: the folder that
    /// holds it, then each one above until the root.
    ///
    /// Accepts either separator, since item paths arrive in either depending on the
    /// host; a rooted path keeps its leading slash on every folder it yields.
    /// </summary>
    public static IEnumerable<string> FoldersAbove(string itemPath)
    {
        ArgumentNullException.ThrowIfNull(itemPath);

        var normalised = itemPath.Replace('\\', '/');
        // "/a/b/c" yields "/a/b", "/a" and "/", while "a/b/c" yields "a/b", "a" and "".
        var rooted = normalised.StartsWith('/') ? "/" : "";
        var segments = normalised.Split('/', StringSplitOptions.RemoveEmptyEntries);

        // The last segment is the item itself, so the count starts one short of it; an empty path
        // yields nothing and so goes straight to the throw.
        for (var count = segments.Length - 1; count >= 0; count--)
        {
            yield return rooted + string.Join('/', segments, 0, count);
        }
    }

    /// <summary>
    /// Removes a fetched copy that did not take, so the next folder's fetch is not mistaken for
    /// it. Best effort; the walk's own outcome is decided by <see cref="File.Exists"/> afterwards,
    /// not by this deletion.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/*
 * Streams component rows from the "components" collection as async sequences: every row ordered by
 * category, one category's rows ordered by name, or the rows whose file name appears in a given
 * list. Each overload reads its whole result into a list before yielding anything, then hands the
 * rows out one at a time.
 */
using EldeTia.Repository.Model;
using LiteDB;

namespace EldeTia.Repository.LiteDB;

public partial class LiteDbService
{
    public async IAsyncEnumerable<SqlComponent> GetComponents([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;          // silence CS1998
        // The query finishes before the first yield, so cancellation can only stop the hand-out,
        // never the read itself.
        List<SqlComponent> components = Database.GetCollection<SqlComponent>("components")
            .Query()          // Get list of ALL SqlComponent objects
            .OrderBy(x => x.Category)
            .ToList();
        foreach (var c in components)
        {
            // The token is checked before each row, so a cancelled caller gets
            // OperationCanceledException instead of the next row.
            cancellationToken.ThrowIfCancellationRequested();
            yield return c;
        }
    }

    public async IAsyncEnumerable<SqlComponent> GetComponents(string category, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;          // silence CS1998
        List<SqlComponent> components = Database.GetCollection<SqlComponent>("components")
            .Query()
            .Where(x => x.Category == category)
            .OrderBy(x => x.Name)
            .ToList();
        foreach (var c in components)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return c;
        }
    }

    /// <summary>
    /// Only FileName is compared, so same-named rows in any category, personal or not, all come
    /// back; an empty filter yields nothing.
    /// </summary>
    public async IAsyncEnumerable<SqlComponent> GetComponents(List<SqlComponent> componentFilter, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;          // silence CS1998
        // Look up only the specific components by their file names
        List<string> fileNames = [.. componentFilter.Select(c => c.FileName)];

        List<SqlComponent> components = Database.GetCollection<SqlComponent>("components")
            .Query()
            .Where(c => fileNames.Contains(c.FileName))
            .ToList();
        foreach (var c in components)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return c;
        }
    }
}

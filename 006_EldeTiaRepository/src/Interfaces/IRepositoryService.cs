/*
 * Declares a disposable store of SQL components and commit tasks: setup from a file path, lookups
 * by category, file name or filter, batch insert, update and delete, a version number, and commit
 * tasks keyed by commit.
 */
using EldeTia.Repository.Model;
namespace EldeTia.Repository.Interfaces
{
    /// <summary>
    /// Service for managing the LiteDB database access.
    /// </summary>
    public interface IRepositoryService:IDisposable
    {
        void Initialize(string filePath);
        SqlComponent GetComponent(string category,string fileName);
        IAsyncEnumerable<SqlComponent> GetComponents();
        IAsyncEnumerable<SqlComponent> GetComponents(string category);
        IAsyncEnumerable<SqlComponent> GetComponents(List<SqlComponent> componentFilter);
        IList<SqlComponent> GetComponentsByFileNames(List<string> paths);
        void InsertComponents(List<SqlComponent> components);
        void UpdateComponents(List<SqlComponent> components);
        void DeleteComponents(List<SqlComponent> components);
        int GetVersion();
        void UpsertCommitTask(CommitTask commitTask);
        /// <summary>
        /// Takes a commit identifier and gives back a string, not the CommitTask that the upsert
        /// takes.
        /// </summary>
        string GetCommitTask(string commit);
        void DeleteCommitTask(string commit);
    }
}

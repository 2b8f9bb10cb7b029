/*
 * Contract for a disposable store of components, looked up by category and file name, and of
 * per-commit task text; Initialize takes the storage path and, in RepositoryService, must run
 * before any other call.
 */
using EldeTia.Data.Model;
using System;
using System.Collections.Generic;

namespace EldeTia.Data.Interfaces
{
    public interface IRepositoryService : IDisposable
    {
        void Initialize(string filePath);

        Component GetComponent(string category, string fileName);

        IAsyncEnumerable<Component> GetComponents();

        IAsyncEnumerable<Component> GetComponents(string category);

        IAsyncEnumerable<Component> GetComponents(List<Component> componentFilter);

        IList<Component> GetComponentsByFileNames(List<string> paths);

        void InsertComponents(List<Component> components);

        void UpdateComponents(List<Component> components);

        void DeleteComponents(List<Component> components);

        int GetVersion();

        void UpsertCommitTask(CommitTask commitTask);

        /// <summary>
        /// Returns only the task text, not the CommitTask itself.
        /// </summary>
        string GetCommitTask(string commit);

        void DeleteCommitTask(string commit);
    }
}

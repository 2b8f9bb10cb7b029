/*
 * Declares a disposable component store. It is initialized from a file path, then serves single
 * and batched component reads, list-based inserts, updates and deletes, a version number, and
 * commit task records keyed by a commit string. Multi-component reads are async streams, while
 * lookups by file names and all writes are synchronous.
 */
using System;
using System.Collections.Generic;
using EldeTia.Repository.Model;
using EldeTia.Repository.Model.LiteDB;

namespace EldeTia.Repository.Interfaces;

/// <summary>
/// Component repository service: component retrieval and CRUD, version lookup and commit task storage.
/// </summary>
public interface IRepositoryService : IDisposable
{
    void                              Initialize(string filePath);
    SqlComponent                      GetComponent(string category, string fileName);
    IAsyncEnumerable<SqlComponent>    GetComponents();
    IAsyncEnumerable<SqlComponent>    GetComponents(string category);
    IAsyncEnumerable<SqlComponent>    GetComponents(List<SqlComponent> componentFilter);
    IList<SqlComponent>               GetComponentsByFileNames(List<string> paths);
    void                              InsertComponents(List<SqlComponent> components);
    void                              UpdateComponents(List<SqlComponent> components);
    void                              DeleteComponents(List<SqlComponent> components);
    int                               GetVersion();
    void                              UpsertCommitTask(CommitTask commitTask);
    /// <summary>
    /// The lookup is keyed by a commit string and returns a string, not the CommitTask object that
    /// UpsertCommitTask takes.
    /// </summary>
    string                            GetCommitTask(string commit);
    void                              DeleteCommitTask(string commit);
}

/*
 * Implements IRepositoryService over one LiteDB file. Initialize opens the database and indexes
 * the "components" and "tasks" collections. Every later call fetches a collection handle by name
 * from the shared _liteDatabase, so Initialize must come first or those calls fail on a null
 * reference. Component reads put their results into a list before wrapping it as an async
 * sequence, so enumerating the sequence does no further database work. Most public methods carry
 * MethodTimer's [Time], whose timings go to MethodTimeLogger, and Dispose closes the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EldeTia.Data.Interfaces;
using EldeTia.Data.Model;
using LiteDB;
using MethodTimer;
using System.Linq.Expressions;

namespace EldeTia.Data
{
    public class RepositoryService : IRepositoryService
    {
        /// <summary>
        /// Set only by Initialize; null until then and shared by every method.
        /// </summary>
        private LiteDatabase _liteDatabase;

        public void Initialize(string liteDatabasePath)
        {
            _liteDatabase = new LiteDatabase(liteDatabasePath);
            var components = _liteDatabase.GetCollection<Component>("components", BsonAutoId.ObjectId);
            // Category and FileName are indexed because the queries below filter on them.
            components.EnsureIndex(component => component.Category);
            components.EnsureIndex(component => component.FileName);
            // Unique index, so inserting a second component with an existing Id is rejected.
            components.EnsureIndex(component => component.Id, true);

            var commits = _liteDatabase.GetCollection<CommitTask>("tasks", BsonAutoId.ObjectId);
            commits.EnsureIndex(t => t.Id);
        }

        [Time]
        public IList<string> GetCategories()
        {
            // Groups the whole collection by Category and returns one entry per distinct value;
            // this method is not part of IRepositoryService.
            return _liteDatabase.GetCollection<Component>("components", BsonAutoId.ObjectId)
                .Query()
                .GroupBy("Category")
                .Select(x => x.Category)
                .ToArray();
        }

        [Time]
        public Component GetComponent(string category, string fileName)
        {
            var components = _liteDatabase.GetCollection<Component>("components", BsonAutoId.ObjectId);
            // Both the category and the file name are matched, and
            // the first match is returned or null.
            var query = components.Query()
                .Where(x => x.Category == category && x.FileName == fileName);
            return query.FirstOrDefault();
        }

        [Time]
        public IAsyncEnumerable<Component> GetComponents()
        {
            var components = _liteDatabase.GetCollection<Component>("components", BsonAutoId.ObjectId);
            // The whole collection is read into memory first and then sorted there by Category,
            // then Name, so every call loads every component.
            var query = components.Query().ToList().OrderBy(x => x.Category)
                .ThenBy(x => x.Name);
            return query.ToList().ToAsyncEnumerable();

        }

        [Time]
        public IAsyncEnumerable<Component> GetComponents(string category)
        {
            var components = _liteDatabase.GetCollection<Component>("components", BsonAutoId.ObjectId);
            var query = components.Query()
                .Where(x => x.Category == category).OrderBy(x => x.Category);
            return query.ToList().ToAsyncEnumerable();
        }

        [Time]
        public IAsyncEnumerable<Component> GetComponents(List<Component> componentFilter)
        {
            // Only the FileName of each filter entry is used, so components with that file name in
            // any category are returned; an empty filter yields an empty sequence.
            var fileNames = componentFilter.Select(c => c.FileName).ToList();
            var components = _liteDatabase.GetCollection<Component>("components", BsonAutoId.ObjectId);
            var query = components.Query()
                .Where(c => fileNames.Contains(c.FileName));
            var localEndpoints = query.ToList();

            return localEndpoints.ToAsyncEnumerable();
        }

        [Time]
        public IList<Component> GetComponentsByFileNames(List<string> fileNames)
        {
            var components = _liteDatabase.GetCollection<Component>("components", BsonAutoId.ObjectId);
            var query = components.Query()
                .Where(c => fileNames.Contains(c.FileName));
           
            return query.ToList();
        }

        [Time]
        public IAsyncEnumerable<Component> GetComponents(string category, List<Component> componentFilter)
        {
            // Same as the overload above but also limited to one category, so a file name must
            // match inside that category.
            var fileNames = componentFilter.Select(c => c.FileName).ToList();
            var components = _liteDatabase.GetCollection<Component>("components", BsonAutoId.ObjectId);
            var query = components.Query()
                .Where(c => c.Category == category && fileNames.Contains(c.FileName));
            var localEndpoints = query.ToList();

            return localEndpoints.ToAsyncEnumerable();
        }

        [Time]
        public void InsertComponents(List<Component> components)
        {
            var localComponents = _liteDatabase.GetCollection<Component>("components", BsonAutoId.ObjectId);
            // Documents are written in batches of 5000.
            localComponents.InsertBulk(components, 5000);
        }

        [Time]
        public void UpdateComponents(List<Component> components)
        {
            var uniqueComponents = _liteDatabase.GetCollection<Component>("components", BsonAutoId.ObjectId);
            // Upsert updates documents whose id already exists and inserts the rest, so unknown
            // components are added rather than skipped.
            uniqueComponents.Upsert(components);
        }

        [Time]
        public void UpsertCommitTask(CommitTask commitTask)
        {
            var tasks = _liteDatabase.GetCollection<CommitTask>("tasks", BsonAutoId.ObjectId);
            tasks.Upsert(commitTask);
        }

        [Time]
        public string GetCommitTask(string commit)
        {
            var allTasks = _liteDatabase.GetCollection<CommitTask>("tasks", BsonAutoId.ObjectId);
            var task = allTasks.FindById(commit);
            // A missing commit and a stored empty task both come back as an empty string.
            return task == null ? string.Empty : task.Task;
        }

        [Time]
        public void DeleteCommitTask(string commit)
        {
            var tasks = _liteDatabase.GetCollection<CommitTask>("tasks", BsonAutoId.ObjectId);
            // Delete returns false for an unknown commit; the result is ignored, so this is not
            // treated as an error.
            tasks.Delete(commit);
        }

        [Time]
        public void DeleteComponents(List<Component> components)
        {
            var dbComponents = _liteDatabase.GetCollection<Component>("components", LiteDB.BsonAutoId.ObjectId);
            dbComponents.DeleteMany(component => components.Contains(component));
        }

        public int GetVersion()
        {
            // Only the first document in "version" is read, and its Name is not checked.
            var componentVersion = _liteDatabase.GetCollection<Data.Model.Version>("version", BsonAutoId.ObjectId).Query().FirstOrDefault();
            if(componentVersion == null)
            {
                return 1; // the original version, which is not necessarily entirely accurate, but it allows us a starting point for after updates.
            }

            return componentVersion.Value;
        }

        public void Dispose()
        {
            // The null check makes disposing before Initialize a no-op.
            _liteDatabase?.Dispose();
        }
    }
}

/*
 * Finds .sql files in the top level of one directory, filters them by file name, and then, if
 * asked, passes the survivors to FileContentsSearcher. Large sets are split into chunks and
 * searched as parallel tasks whose results are merged under a lock.
 */
using EldeTia.Common.Extensions;
using EldeTia.Common.Threading;

namespace EldeTia.Common.Search;

public class FileSearcher
{
    private readonly FileSearchSettings _fileSearchSettings;

    public FileSearcher(FileSearchSettings fileSearchSettings)
    {
        ArgumentNullException.ThrowIfNull(fileSearchSettings);
        _fileSearchSettings = fileSearchSettings;
    }

    /// <summary>
    /// Returns an empty list when the directory does not exist, when no file names pass the filter,
    /// or, with content search off, the name-filtered paths themselves.
    /// </summary>
    public List<string> Search(string directory, CancellationToken cancellationToken)
    {
        if (Directory.Exists(directory))
        {
            var list = EnumerateFiles(directory, "*.sql", SearchOption.TopDirectoryOnly).ToList();

            var filteredListByFileNames = new List<string>();

            // The regex is tested against the file name only, not the full path.
            if (_fileSearchSettings.FileNamesRegex != null)
            {
                // Matching is unanchored, so a name passes if any pattern matches anywhere in it.
                filteredListByFileNames = list.Where(w => _fileSearchSettings.FileNamesRegex.CheckForRegexPatterns(Path.GetFileName(w))).ToList();
            }
            else
            {
                // This branch runs only when FileNamesRegex is null. ContainsKeyword then returns
                // true, so every listed file is kept.
                foreach (var file in list.Where(file => ContainsKeyword(Path.GetFileName(file))))
                {
                    filteredListByFileNames.Add(file);
                }
            }

            if (!_fileSearchSettings.SearchContents || !filteredListByFileNames.Any())
            {
                return filteredListByFileNames;
            }
        
            // Above 1000 files, the list is split with ChunkBy(1000). Each chunk runs on a
            // TaskFactory backed by a LimitedConcurrencyLevelTaskScheduler created with 10.
            if (filteredListByFileNames.Count > 1000)
            {
                var concurrentTasks = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(10));
                var results = new List<string>();
                var allTasks = new List<Task>();
            
                foreach (var chunk in filteredListByFileNames.ChunkBy(1000))
                {
                    allTasks.Add(concurrentTasks.StartNew(() =>
                    {
                        var searcher = new FileContentsSearcher(chunk, _fileSearchSettings);
                        var result = searcher.Search();
                        // Chunks finish in any order, so the merged results are not in file order.
                        lock (results)
                        {
                            foreach (var line in result)
                            {
                                results.Add(line);
                            }
                        }
                    }, cancellationToken));
                }
            
                // WaitAll rethrows a faulted or cancelled task as an AggregateException. The token
                // is only checked before a task starts.
                Task.WaitAll(allTasks.ToArray());
                return results;
            }
        
            var regularSearcher = new FileContentsSearcher(filteredListByFileNames, _fileSearchSettings);
            return regularSearcher.Search();
        }
    
        return new List<string>();
    }

    /// <summary>
    /// With AllDirectories, it recurses into subdirectories and keeps only files whose extension is
    /// in FileTypes. An UnauthorizedAccessException raised inside this try yields an empty
    /// sequence.
    /// </summary>
    private IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOpt)
    {
        try
        {
            var files = Enumerable.Empty<string>();

            if (searchOpt == SearchOption.AllDirectories)
            {
                files = from dir in Directory.EnumerateDirectories(path)

                    from file in EnumerateFiles(dir, searchPattern, searchOpt)

                    where EndsWithExtension(file)

                    select file;
            }

            // Get files at top directory
            return files.Concat(Directory.EnumerateFiles(path, searchPattern));
        }
        catch (UnauthorizedAccessException)
        {
            return Enumerable.Empty<string>();
        }
    }

    private bool ContainsKeyword(string fileName)
    {
        var keywords = _fileSearchSettings.FileNamesRegex;

        if (keywords != null)
        {
            // The name is lowercased before matching, so case-sensitive patterns containing
            // capitals will not match here.
            if (keywords.CheckForRegexPatterns(fileName.ToLower()))
            {
                return true;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Compares lowercased text: "A.SQL" becomes "a.sql", which ends with ".sql" and returns true.
    /// </summary>
    private bool EndsWithExtension(string path)
    {
        foreach (var ext in _fileSearchSettings.FileTypes)
        {
            // Case insensitve check of file ending
            if (path.ToLower().EndsWith(ext.ToLower()))
            {
                return true;
            }
        }

        return false;
    }
}

namespace EldeTia.Common.Search;

/// <summary>
/// Keeps the files whose contents match the settings' RegexSearcher, in the given order.
/// </summary>
public class FileContentsSearcher
{
    private readonly List<string> _files;
    private readonly FileSearchSettings _fileSearchSettings;

    public FileContentsSearcher(List<string> files, FileSearchSettings fileSearchSettings)
    {
        _files = files;
        _fileSearchSettings = fileSearchSettings;
    }

    public List<string> Search()
    {
        // With no content regex every file passes.
        if (_fileSearchSettings.RegexSearcher == null) return _files.ToList();

        return _files.Where(file => File.Exists(file) && _fileSearchSettings.RegexSearcher.CheckForRegexPatterns(File.ReadAllText(file))).ToList();
    }
}

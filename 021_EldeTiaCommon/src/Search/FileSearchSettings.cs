/*
 * Search options: a fixed .sql extension list, a content-scan flag, and two optional regexes.
 */
namespace EldeTia.Common.Search;

public class FileSearchSettings
{
    public string[] FileTypes { get; } = [".sql"];

    public bool SearchContents { get; set; }

    public RegexSearch? RegexSearcher { get; set; }

    public RegexSearch? FileNamesRegex { get; set; }
}

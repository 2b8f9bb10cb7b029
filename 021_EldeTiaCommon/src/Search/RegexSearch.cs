using System.Text.RegularExpressions;

namespace EldeTia.Common.Search;

/// <summary>
/// Compiles each keyword into its own Regex and reports whether any of them matches a string.
/// </summary>
public class RegexSearch
{
    private readonly List<string> _keywords;
    private readonly List<Regex> _regexes;
    private readonly bool _caseSensitive;

    public RegexSearch(string keyword, bool caseSensitive = false) : this(new List<string>() { keyword }, caseSensitive)
    {
    }

    public RegexSearch(List<string> keywords, bool caseSensitive = false)
    {
        _keywords = keywords;
        _caseSensitive = caseSensitive;
        _regexes = [];
        ConstructRegexes();
    }

    private void ConstructRegexes()
    {
        foreach (var keyword in _keywords)
        {
            if (_caseSensitive)
            {
                // Both variants use Singleline, so "." also matches newlines in multi-line
                // content. Each constructor call compiles every pattern again, and an invalid
                // pattern throws here.
                var regex = new Regex(keyword, RegexOptions.Compiled | RegexOptions.Singleline);
                _regexes.Add(regex);
            }
            else
            {
                var regex = new Regex(keyword, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
                _regexes.Add(regex);
            }
        }
    }

    /// <summary>
    /// Returns true at the first regex that matches anywhere in the input. An empty keyword list
    /// always gives false.
    /// </summary>
    public bool CheckForRegexPatterns(string word)
    {
        foreach (var regex in _regexes)
        {
            var result = regex.Match(word);
            if (result.Success)
            {
                return true;
            }
        }

        return false;
    }
}

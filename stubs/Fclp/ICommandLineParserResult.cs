// Stands in for Fclp.ICommandLineParserResult (FluentCommandLineParser package): what Parse found wrong or left over.
namespace Fclp;

public interface ICommandLineParserResult
{
    bool HasErrors { get; }

    string ErrorText { get; }

    /// <summary>Options given on the command line that match no set-up option, with their values.</summary>
    IEnumerable<KeyValuePair<string, string>> AdditionalOptionsFound { get; }
}

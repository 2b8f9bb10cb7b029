// Stands in for Fclp.ICommandLineParserResult (FluentCommandLineParser package).
namespace Fclp;

public interface ICommandLineParserResult
{
    bool HasErrors { get; }

    string ErrorText { get; }
}

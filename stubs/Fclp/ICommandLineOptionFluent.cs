// Stands in for Fclp.ICommandLineOptionFluent<T> (FluentCommandLineParser package): the fluent set-up of one option.
namespace Fclp;

public interface ICommandLineOptionFluent<T>
{
    /// <summary>Called with the parsed value, or with the default when the option is absent or does not parse.</summary>
    ICommandLineOptionFluent<T> Callback(Action<T> callback);

    ICommandLineOptionFluent<T> SetDefault(T value);
}

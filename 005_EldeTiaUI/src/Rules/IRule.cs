/*
 * A rule checked against a T that names its property and exposes an error object.
 */
namespace EldeTia.UI.Rules
{
    public interface IRule<T>
    {
        bool Apply(T obj);

        object Error { get; }

        string PropertyName { get; }
    }
}

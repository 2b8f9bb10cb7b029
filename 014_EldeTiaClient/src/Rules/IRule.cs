/*
 * Validation rule for T: Apply returns a bool, while Error and PropertyName describe the failure
 * and the property it belongs to.
 */
namespace EldeTia.Client.Rules;

public interface IRule<T>
{
    public bool Apply(T obj);
    public object Error { get; }
    public string PropertyName { get; }
}

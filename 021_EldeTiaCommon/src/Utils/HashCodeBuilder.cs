namespace EldeTia.Common.Utils;

/// <summary>
/// Combines the hash codes of the appended fields in order.
/// </summary>
public class HashCodeBuilder
{
    private HashCode _hashCode;

    public HashCodeBuilder Append(object? value)
    {
        _hashCode.Add(value);
        return this;
    }

    public int ToHashCode() => _hashCode.ToHashCode();
}

namespace EldeTia.Common.Utils;

/// <summary>
/// Compares field pairs in turn; the result is true only while every pair is equal.
/// </summary>
public class EqualsBuilder
{
    private bool _isEquals = true;

    public EqualsBuilder Append(object? lhs, object? rhs)
    {
        if (_isEquals) _isEquals = Equals(lhs, rhs);
        return this;
    }

    public bool IsEquals() => _isEquals;
}

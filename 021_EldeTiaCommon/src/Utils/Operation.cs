namespace EldeTia.Common.Utils;

/// <summary>
/// The kind of a diff operation.
/// </summary>
public enum Operation
{
    DELETE,
    INSERT,
    EQUAL
}

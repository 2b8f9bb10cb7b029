namespace EldeTia.Foundation.XmlHelper;

/// <summary>
/// An attribute the schema allows on an element: its name, data type and, for an enumeration,
/// the allowed values.
/// </summary>
public class XsdAttributeInformation
{
    public required string Name { get; init; }

    public required string DataType { get; init; }

    public List<string> EnumValues { get; } = [];
}

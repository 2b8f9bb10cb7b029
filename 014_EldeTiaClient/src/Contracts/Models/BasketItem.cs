/*
 * Represents one basket entry read from XML attributes. Equality and hashing use only Category and
 * FileName, so two entries that differ just in Comment count as the same item in sets and
 * dictionaries.
 */
using EldeTia.Common.Utils;
using System.Linq;
using System.Xml.Serialization;

namespace EldeTia.Client.Contracts.Models;

public sealed class BasketItem
{
    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        var result = obj as BasketItem;
        if (result is null)
        {
            return false;
        }

        // Comment is left out of the comparison, and it must also stay out of GetHashCode so that
        // equal items always produce equal hash codes.
        return new EqualsBuilder().Append(this.Category, result.Category)
                                  .Append(this.FileName, result.FileName)
                                  .IsEquals();
    }

    public override int GetHashCode()
    {
        return new HashCodeBuilder().Append(this.Category)
                                    .Append(this.FileName)
                                    .ToHashCode();
    }

    [XmlAttribute(AttributeName = "Category")]
    public string Category { get; set; } = string.Empty;
    [XmlAttribute(AttributeName = "FileName")]
    public string FileName { get; set; } = string.Empty;
    [XmlAttribute(AttributeName = "Comment")]
    public string Comment { get; set; } = string.Empty;
}

using System.ComponentModel;
using System.Reflection;

namespace EldeTia.Common.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// The display text of the value's Description attribute, or its name when it has none.
    /// </summary>
    public static string ToDescription(this Enum value)
    {
        var field = value.GetType().GetField(value.ToString());
        return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
    }

    public static string GetDescription(this Enum value) => value.ToDescription();
}

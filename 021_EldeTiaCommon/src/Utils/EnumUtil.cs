namespace EldeTia.Common.Utils;

public static class EnumUtil
{
    /// <summary>
    /// Parses a member name (any letter case) or number; anything else throws ArgumentException.
    /// </summary>
    public static T ParseEnum<T>(string value) where T : struct, Enum
    {
        return Enum.Parse<T>(value, ignoreCase: true);
    }
}

/*
 * Carries a category's icon colours as unsigned values; the background colours are required and
 * the foreground colours are optional.
 */
namespace EldeTia.Templates.Model;

public record CategoryIconConfig
{
    public required uint LightBackground { get; init; }
    public required uint DarkBackground { get; init; }
    public uint? LightForeground { get; init; }
    public uint? DarkForeground { get; init; }
}

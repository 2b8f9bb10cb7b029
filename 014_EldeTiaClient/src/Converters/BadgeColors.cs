using Avalonia.Media;

namespace EldeTia.Client.Converters;

/// <summary>
/// Badge palette shared by the badge converters.
/// </summary>
public static class BadgeColors
{
    /// <summary>
    /// RGB components in the 0 to 255 range. ForegroundFor compares against Yellow by value, so
    /// changing Yellow changes which badges get black text.
    /// </summary>
    public static readonly Color Green = Color.FromRgb(40, 167, 69);
    public static readonly Color Red = Color.FromRgb(220, 53, 69);
    public static readonly Color Yellow = Color.FromRgb(255, 193, 7);
    public static readonly Color Blue = Color.FromRgb(52, 144, 220);
    public static readonly Color Purple = Color.FromRgb(156, 39, 176);
    public static readonly Color Cyan = Color.FromRgb(23, 162, 184);
    public static readonly Color Gray = Color.FromRgb(108, 117, 125);
    public static readonly Color Orange = Color.FromRgb(255, 152, 0);
    public static readonly Color DarkPurple = Color.FromRgb(138, 43, 226);
    public static readonly Color LightGray = Color.FromRgb(158, 158, 158);

    /// <summary>
    /// Picks black text on yellow backgrounds and white text on all others.
    /// </summary>
    public static IBrush ForegroundFor(Color background) => background == Yellow ? Brushes.Black : Brushes.White;
}

/*
 * Draws 32×32 icons with SkiaSharp and hands them over as Avalonia bitmaps. Draw clears a
 * transparent surface, runs a painting callback, encodes the result as PNG and loads that into a
 * Bitmap. GenerateInitialsImage paints a rounded square with up to two letters, and
 * GenerateStarImage paints a five-pointed star. When no background is given, ColorFor hashes the
 * text to a hue, and ContrastFor then picks black or white text from the background's brightness.
 */
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace EldeTia.Client.Utils;

/// <summary>
/// Draws the small tab and menu icons: the initials of a name on a rounded square, or a star.
/// Without colours the background is derived from the text, so one name always gets one colour.
/// </summary>
public static class ImageHelper
{
    private const int Size = 32;

    public static Bitmap GenerateInitialsImage(string text, SKColor? background = null, SKColor? foreground = null)
    {
        var bg = background ?? ColorFor(text);
        return Draw(canvas =>
        {
            using var fill = new SKPaint { Color = bg, IsAntialias = true };
            canvas.DrawRoundRect(new SKRect(0, 0, Size, Size), 6, 6, fill);
            using var ink = new SKPaint { Color = foreground ?? ContrastFor(bg), IsAntialias = true, TextSize = 15, Typeface = SKTypeface.Default };
            var initials = Initials(text);
            var width = ink.MeasureText(initials);
            // x centres the measured text, e.g. a width of 18 gives (32 − 18) / 2 = 7; the
            // baseline at 16 + 5.5 = 21.5 roughly centres 15-pixel capitals vertically.
            canvas.DrawText(initials, (Size - width) / 2, Size / 2f + 5.5f, ink);
        });
    }

    public static Bitmap GenerateStarImage(string text)
    {
        var color = ColorFor(text);
        return Draw(canvas =>
        {
            using var path = new SKPath();
            for (var i = 0; i < 10; i++)
            {
                // Ten vertices alternate between an outer radius of 15 and an inner one of 6.4,
                // 36° apart, starting at −90° so the first point is at the top.
                var radius = i % 2 == 0 ? Size / 2f - 1 : Size / 5f;
                var angle = Math.PI / 5 * i - Math.PI / 2;
                var point = new SKPoint(Size / 2f + (float)(radius * Math.Cos(angle)), Size / 2f + (float)(radius * Math.Sin(angle)));
                if (i == 0) path.MoveTo(point); else path.LineTo(point);
            }
            path.Close();
            using var fill = new SKPaint { Color = color, IsAntialias = true };
            canvas.DrawPath(path, fill);
        });
    }

    private static Bitmap Draw(Action<SKCanvas> paint)
    {
        using var surface = SKSurface.Create(new SKImageInfo(Size, Size, SKColorType.Rgba8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Transparent);
        paint(surface.Canvas);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());
        return new Bitmap(stream);
    }

    private static string Initials(string text)
    {
        // "order_lines" gives "OL" and "customers" gives "CU"; a text holding only separators,
        // such as "--", gives "?".
        var words = text.Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
        return words.Length switch
        {
            0 => "?",
            1 => words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant(),
            _ => string.Concat(words[0][0], words[1][0]).ToUpperInvariant()
        };
    }

    private static SKColor ColorFor(string text)
    {
        // unchecked lets the hash wrap on overflow. The remainder can be negative, and Abs maps it
        // into 0–359, e.g. "a" gives 17 × 31 + 97 = 624, and 624 % 360 = 264.
        var hash = text.Aggregate(17, (h, c) => unchecked(h * 31 + c));
        return SKColor.FromHsl(Math.Abs(hash % 360), 55, 45);
    }

    /// <summary>
    /// Weighted brightness above 150 gets black text, e.g. white scores 255 and dark blue scores
    /// under 30, which gets white.
    /// </summary>
    private static SKColor ContrastFor(SKColor color) =>
        color.Red * 0.299 + color.Green * 0.587 + color.Blue * 0.114 > 150 ? SKColors.Black : SKColors.White;
}

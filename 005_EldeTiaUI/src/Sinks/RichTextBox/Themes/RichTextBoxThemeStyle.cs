/*
 * Roles a theme can style: text shades, value kinds such as string or number, and one role for
 * each log level from verbose to fatal.
 */
namespace EldeTia.UI.Sinks.RichTextBox.Themes
{
    public enum RichTextBoxThemeStyle
    {
        Text,
        SecondaryText,
        TertiaryText,
        Invalid,
        Null,
        Name,
        String,
        Number,
        Boolean,
        Scalar,
        LevelVerbose,
        LevelDebug,
        LevelInformation,
        LevelWarning,
        LevelError,
        LevelFatal
    }
}

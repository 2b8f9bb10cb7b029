/*
 * Style strings for one run of text: background, foreground and font weight.
 */
namespace EldeTia.UI.Sinks.RichTextBox.Themes
{
    public struct RichTextBoxConsoleThemeStyle
    {
        public string Background;
        public string Foreground;
        public string FontWeight;
    }
}

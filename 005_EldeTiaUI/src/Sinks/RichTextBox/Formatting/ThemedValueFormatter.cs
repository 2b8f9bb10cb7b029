/*
 * Base for visitors that write Serilog property values to a text writer using a RichTextBox theme.
 * Format packs the writer, format string and top-level flag into a fresh state and dispatches on
 * the value's kind. SwitchTheme yields a formatter bound to another theme.
 */
using System;
using System.IO;
using Serilog.Data;
using Serilog.Parsing;
using EldeTia.UI.Sinks.RichTextBox.Themes;
using Serilog.Events;
// ReSharper disable LoopCanBeConvertedToQuery
// ReSharper disable BuiltInTypeRefStyle

namespace EldeTia.UI.Sinks.RichTextBox.Formatting
{
    abstract class ThemedValueFormatter : LogEventPropertyValueVisitor<ThemedValueFormatterState, int>
    {
        readonly RichTextBoxTheme _theme;

        public abstract ThemedValueFormatter SwitchTheme(RichTextBoxTheme theme);

        protected ThemedValueFormatter(RichTextBoxTheme theme)
        {
            _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        }

        /// <summary>
        /// The invisible-character count is passed by reference so the theme can add to the
        /// caller's running total.
        /// </summary>
        protected StyleReset ApplyStyle(TextWriter output, RichTextBoxThemeStyle style, ref int invisibleCharacterCount)
        {
            return _theme.Apply(output, style, ref invisibleCharacterCount);
        }

        public int Format(LogEventPropertyValue value, TextWriter output, string format, bool literalTopLevel = false)
        {
            return Visit(new ThemedValueFormatterState { Output = output, Format = format, IsTopLevel = literalTopLevel }, value);
        }
    }
}

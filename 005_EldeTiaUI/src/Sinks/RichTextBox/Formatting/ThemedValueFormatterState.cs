/*
 * Per-visit state; Nest keeps only the writer, so nested values lose the format string and
 * top-level flag.
 */
using Serilog.Data;
using System.IO;

namespace EldeTia.UI.Sinks.RichTextBox.Formatting
{
    struct ThemedValueFormatterState
    {
        public TextWriter Output;

        public string Format;

        public bool IsTopLevel;

        public ThemedValueFormatterState Nest()
        {
            return new ThemedValueFormatterState { Output = Output };
        }
    }
}

using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using EldeTia.Common;

namespace EldeTia.Database.Helper;

/// <summary>
/// Reprints a data document's JSON in the <see cref="DataDocumentSerializer"/> layout &#8212; an object or
/// array holding only scalars stays on one line, while any other puts each member on a line of its own at
/// its depth.
/// </summary>
internal static class DataDocumentJsonFormatter
{
    private const string Indent = "  ";

    /// <summary>
    /// Writes property names with relaxed escaping, the escaping scalars are written with.
    /// </summary>
    private static readonly JsonSerializerOptions ScalarOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The escaping scalars are rewritten with.
    /// </summary>
    private static readonly JsonWriterOptions ScalarWriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Invalid UTF-8 throws instead of being replaced with U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// <paramref name="utf8Json"/>'s text, reprinted and followed by a line end.
    /// </summary>
    public static string Format(ReadOnlyMemory<byte> utf8Json)
    {
        // Malformed input throws JsonException here, before anything is written.
        using var document = JsonDocument.Parse(utf8Json);

        var formatted = new StringBuilder();
        using var scalars = new ScalarWriter();
        AppendElement(formatted, scalars, document.RootElement, 0);
        return formatted.Append(NewLine).ToString();
    }

    /// <summary>
    /// The line end the global settings ask for.
    /// </summary>
    private static string NewLine => GlobalSettings.Instance.UseUnixStyleLineEndings ? "\n" : Environment.NewLine;

    private static void AppendElement(StringBuilder builder, ScalarWriter scalars, JsonElement element, int depth)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                AppendObject(builder, scalars, element, depth);
                break;
            case JsonValueKind.Array:
                AppendArray(builder, scalars, element, depth);
                break;
            case JsonValueKind.Null:
                builder.Append("null");
                break;
            default:
                // Strings, numbers and booleans are rewritten through the writer so that their
                // escaping matches the property names.
                scalars.Append(builder, element);
                break;
        }
    }

    private static void AppendObject(StringBuilder builder, ScalarWriter scalars, JsonElement obj, int depth)
    {
        // An empty object and one holding only scalars each stay on one line.
        var empty = true;
        var plain = true;
        foreach (var property in obj.EnumerateObject())
        {
            empty = false;
            if (!IsPlain(property.Value))
            {
                plain = false;
                break;
            }
        }

        if (empty)
        {
            builder.Append("{}");
            return;
        }

        // A plain object is padded inside its braces, as in { "a": 1, "b": 2 }. A plain array is
        // not, as in [1, 2].
        builder.Append(plain ? "{ " : "{");
        var first = true;
        foreach (var property in obj.EnumerateObject())
        {
            AppendSeparator(builder, first, plain, depth + 1);
            first = false;

            // The name is quoted and escaped with the same relaxed encoder the scalars use.
            builder.Append(JsonSerializer.Serialize(property.Name, ScalarOptions)).Append(": ");
            AppendElement(builder, scalars, property.Value, depth + 1);
        }

        AppendClose(builder, '}', plain ? " " : null, depth);
    }

    private static void AppendArray(StringBuilder builder, ScalarWriter scalars, JsonElement array, int depth)
    {
        if (array.GetArrayLength() == 0)
        {
            builder.Append("[]");
            return;
        }

        var plain = true;
        foreach (var element in array.EnumerateArray())
        {
            if (!IsPlain(element))
            {
                plain = false;
                break;
            }
        }

        builder.Append('[');
        var first = true;
        foreach (var element in array.EnumerateArray())
        {
            AppendSeparator(builder, first, plain, depth + 1);
            first = false;
            AppendElement(builder, scalars, element, depth + 1);
        }

        // An empty array never reaches this point, so the padding never wraps nothing.
        AppendClose(builder, ']', plain ? string.Empty : null, depth);
    }

    /// <summary>
    /// The gap before a member: a comma after every one but the first, then either a space &#8212; the member
    /// stays where it was &#8212; or a line of its own at <paramref name="depth"/>.
    /// </summary>
    private static void AppendSeparator(StringBuilder builder, bool first, bool singleLine, int depth)
    {
        if (!first)
        {
            builder.Append(',');
        }

        if (singleLine)
        {
            // The first member gets no space here, because an object's "{ " already supplies one
            // and an array needs none.
            if (!first)
            {
                builder.Append(' ');
            }
        }
        else
        {
            // In a container that is not plain, every member goes on its own line, including the
            // scalars.
            AppendNewLine(builder, depth);
        }
    }

    /// <summary>
    /// The closing bracket: on a new line at the container's <paramref name="depth"/> when
    /// <paramref name="singleLinePadding"/> is null, else after that padding.
    /// </summary>
    private static void AppendClose(StringBuilder builder, char bracket, string? singleLinePadding, int depth)
    {
        if (singleLinePadding is null)
        {
            AppendNewLine(builder, depth);
        }
        else
        {
            builder.Append(singleLinePadding);
        }

        builder.Append(bracket);
    }

    private static void AppendNewLine(StringBuilder builder, int depth)
    {
        builder.Append(NewLine);
        // Each level of depth adds two spaces, so depth 3 gives six.
        for (var level = 0; level < depth; level++)
        {
            builder.Append(Indent);
        }
    }

    private static bool IsPlain(JsonElement element) => element.ValueKind is not JsonValueKind.Object and not JsonValueKind.Array;

    /// <summary>
    /// Rewrites scalars through a <see cref="Utf8JsonWriter"/> with
    /// <see cref="JavaScriptEncoder.UnsafeRelaxedJsonEscaping"/> and appends their text.
    /// </summary>
    private sealed class ScalarWriter : IDisposable
    {
        private readonly Utf8JsonWriter _writer;
        private readonly ArrayBufferWriter<byte> _buffer = new();
        private char[] _chars = new char[256];

        public ScalarWriter() => _writer = new Utf8JsonWriter(_buffer, ScalarWriterOptions);

        /// <summary>
        /// Appends <paramref name="value"/> as JSON, a string quoted, to <paramref name="builder"/>.
        /// </summary>
        public void Append(StringBuilder builder, JsonElement value)
        {
            // Both the buffer and the writer are reset for each scalar, because a Utf8JsonWriter
            // refuses a second top-level value without a reset.
            _buffer.ResetWrittenCount();
            _writer.Reset();
            value.WriteTo(_writer);
            // Flush moves the written bytes into the buffer before they are decoded.
            _writer.Flush();

            var written = _buffer.WrittenSpan;
            // This gives an upper bound of at least one char per byte plus one; for example, 100
            // bytes need at most 101 chars.
            var needed = StrictUtf8.GetMaxCharCount(written.Length);
            if (_chars.Length < needed)
            {
                // The char buffer only grows and is reused for every scalar.
                _chars = new char[needed];
            }

            var count = StrictUtf8.GetChars(written, _chars);
            builder.Append(_chars, 0, count);
        }

        public void Dispose() => _writer.Dispose();
    }
}

using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

using EldeTia.Common;

#nullable enable

namespace EldeTia.Database.Helper;

/// <summary>
/// Renders a document's JSON tree in the data document's house style: objects expanded
/// one member per line, arrays of scalars on one line, spaces in both.
/// </summary>
/// <remarks>
/// This is not <see cref="JsonSerializerOptions.WriteIndented"/> &#x2014; <c>WriteIndented</c>
/// breaks <i>every</i> member and element, so a row would take one line per cell. Here an
/// object or array holding only scalars is written on one line, and any other is expanded.
/// </remarks>
internal static class DataDocumentJsonFormatter
{
    private const string Indent = "  ";

    /// <summary>Matches the serializer's own scalar handling for everything but the line ending.</summary>
    private static readonly JsonSerializerOptions ScalarOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Format(JsonNode root)
    {
        ArgumentNullException.ThrowIfNull(root);

        var builder = new StringBuilder();
        AppendNode(builder, root, depth: 0);
        // The output always ends with one line ending.
        return builder.Append(NewLine).ToString();
    }

    /// <summary>The line ending: a line feed when Unix-style line endings are set, else the platform's.</summary>
    private static string NewLine
        => EldeTia.Common.GlobalSettings.Instance.UseUnixStyleLineEndings ? "\n" : Environment.NewLine;

    private static void AppendNode(StringBuilder builder, JsonNode? node, int depth)
    {
        switch (node)
        {
            case JsonObject obj:
                AppendObject(builder, obj, depth);
                break;
            case JsonArray array:
                AppendArray(builder, array, depth);
                break;
            case null:
                builder.Append("null");
                break;
            default:
                builder.Append(node.ToJsonString(ScalarOptions));
                break;
        }
    }

    private static void AppendObject(StringBuilder builder, JsonObject obj, int depth)
    {
        if (obj.Count == 0)
        {
            // Empty containers are always written inline, whatever their depth.
            builder.Append("{}");
            return;
        }

        // Scalar-only objects go on one line; anything else is expanded.
        bool singleLine = obj.All(member => IsPlain(member.Value));

        builder.Append(singleLine ? "{ " : "{");

        var first = true;
        foreach (KeyValuePair<string, JsonNode?> member in obj)
        {
            AppendSeparator(builder, first, singleLine, depth + 1);
            first = false;

            // Member names use the same encoder as values, so they are escaped the same way.
            builder.Append(JsonSerializer.Serialize(member.Key, ScalarOptions)).Append(": ");
            AppendNode(builder, member.Value, depth + 1);
        }

        AppendClose(builder, '}', singleLine ? " " : null, depth);
    }

    private static void AppendArray(StringBuilder builder, JsonArray array, int depth)
    {
        if (array.Count == 0)
        {
            builder.Append("[]");
            return;
        }

        // Scalar-only arrays go on one line; anything else is expanded.
        bool singleLine = array.All(IsPlain);

        builder.Append('[');

        var first = true;
        foreach (JsonNode? element in array)
        {
            AppendSeparator(builder, first, singleLine, depth + 1);
            first = false;

            AppendNode(builder, element, depth + 1);
        }

        // An empty string keeps the closing bracket tight against a one-line array. Null means the
        // array was expanded.
        AppendClose(builder, ']', singleLine ? string.Empty : null, depth);
    }

    /// <summary>The comma, then a space alongside the contents or a line down into them.</summary>
    private static void AppendSeparator(StringBuilder builder, bool first, bool singleLine, int depth)
    {
        if (!first)
        {
            builder.Append(',');
        }

        if (singleLine)
        {
            if (!first)
            {
                builder.Append(' ');
            }

            return;
        }

        // Each expanded member or element starts on a new line, indented one level deeper than its
        // container.
        AppendNewLine(builder, depth);
    }

    /// <param name="singleLinePadding">
    /// The closing bracket alongside the contents, when they were written on one line;
    /// expanded containers close on their own line at their own depth instead.
    /// </param>
    private static void AppendClose(StringBuilder builder, char bracket, string? singleLinePadding, int depth)
    {
        if (singleLinePadding is null)
        {
            // The closing bracket of an expanded container returns to the container's own depth.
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
        for (var level = 0; level < depth; level++)
        {
            builder.Append(Indent);
        }
    }

    /// <summary>
    /// A value that fits on one line: a scalar, or <see langword="null"/>.
    /// </summary>
    private static bool IsPlain(JsonNode? node) => node is null or JsonValue;
}

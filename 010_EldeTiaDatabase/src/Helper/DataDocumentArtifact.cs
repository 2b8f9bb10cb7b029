using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using EldeTia.Common.Logging;
using EldeTia.Database.Model;
using EldeTia.Database.Services;
using EldeTia.Database.Exceptions;
using Microsoft.Extensions.Logging;

namespace EldeTia.Database.Helper;

/// <summary>
/// Reads the data documents of an extraction.
/// </summary>
public static class DataDocumentArtifact
{
    /// <summary>The extension of a data document.</summary>
    public const string Extension = ".json";

    /// <summary>
    /// The extension of the script name a document is given when it states none.
    /// </summary>
    private const string ScriptExtension = ".sql";

    /// <summary>How much of a document <see cref="ReadName"/> looks at before it reads the whole file.</summary>
    private const int HeadLength = 65536;

    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>The single-line <c>"checksum"</c> property of a serialized document.</summary>
    private static readonly Regex ChecksumProperty = new(
        @"^  ""checksum"": \{[^{}]*\},?\r?\n",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// A document with its first checksum property removed, so that two documents can be compared by their
    /// content alone.
    /// </summary>
    /// <param name="content">A data document, as serialized (see
    /// <see cref="DataDocumentSerializer.Serialize"/>).</param>
    public static string WithoutChecksum(string content)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Only the first match is removed, and only a checksum written on one line at a two-space
        // indent with no object nested inside it. Its trailing comma and line end are removed with
        // it.
        return ChecksumProperty.Replace(content, string.Empty, 1);
    }

    /// <summary>
    /// The <see cref="DataDocument.Name"/> recorded in the document at <paramref name="path"/>, or
    /// <see langword="null"/> when the file does not exist, states no name or is not a document.
    /// </summary>
    public static string? ReadName(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        // The head of the file is usually enough to decide; when it is not, the whole document is read.
        var head = new byte[HeadLength];
        int read;
        using (var source = File.OpenRead(path))
        {
            // Reads until the buffer is full or the file ends. A file shorter than the head
            // returns fewer bytes instead of throwing.
            read = source.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }

        var text = head.AsSpan(0, read);
        // A UTF-8 byte order mark is skipped so that the reader's first token is the opening
        // brace.
        if (text.StartsWith("\uFEFF"u8))
        {
            text = text[3..];
        }

        // A short read means the head holds the entire file, so the scan can treat it as the final
        // block. For example, a 40,000-byte file is scanned whole, while a 100,000-byte file is
        // scanned as a partial block of 65,536 bytes.
        var headResult = FromHead(text, whole: read < head.Length);
        if (headResult is { } decided)
        {
            // A decided scan that found no template or definition gives null, even when it saw a
            // name.
            return decided.Found ? decided.Name : null;
        }

        // When the head cannot decide, the full read applies the same rule as Read: no template
        // gives null, and an empty name also gives null.
        var name = Read(path)?.Name;
        return name is { Length: > 0 } ? name : null;
    }

    /// <summary>
    /// The document's name, and whether it was found along with a template or a definition, decided from
    /// the scan of <paramref name="json"/> alone &#8212; or no answer, when the scan cannot decide and the
    /// document must be read whole.
    /// </summary>
    /// <remarks>
    /// Nested objects and arrays are skipped whole; the scan stops as soon as a non-empty name and a
    /// template or definition have been seen.
    /// </remarks>
    private static (string? Name, bool Found)? FromHead(ReadOnlySpan<byte> json, bool whole)
    {
        try
        {
            var reader = new Utf8JsonReader(json, isFinalBlock: whole, state: default);
            // Empty input, or a root that is not an object, is decided as not a document, so no
            // full read follows.
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return (null, false);
            }

            string? name = null;
            var sanctioned = false;
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    // The root object closed inside the scanned text, so the answer is final.
                    return (name, sanctioned && name is not null);
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return null; // A record does not read this way.
                }

                var property = reader.GetString() ?? string.Empty;
                // The value lies beyond the head, so the whole document has to be read.
                if (!reader.Read())
                {
                    return null;
                }

                // A later string "name" replaces an earlier one. A name that is not a string is
                // ignored.
                if (property == "name" && reader.TokenType == JsonTokenType.String)
                {
                    name = reader.GetString();
                }
                else if (property is "template" or "definition")
                {
                    // The property's presence is enough, whatever its value is.
                    sanctioned = true;
                }

                // Once both are known, the rest of the file is not scanned.
                if (name is { Length: > 0 } && sanctioned)
                {
                    return (name, true);
                }

                // In a partial block, TrySkip fails when the container runs past the head, which
                // leaves the answer undecided.
                if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray && !reader.TrySkip())
                {
                    return null;
                }
            }

            // The head ran out before the root object closed.
            return null;
        }
        catch (JsonException)
        {
            // Malformed JSON leaves the answer undecided, so Read decides, logs and returns null.
            return null;
        }
    }

    /// <summary>
    /// Whether <paramref name="path"/> names a data document &#8212; a JSON file.
    /// </summary>
    public static bool IsDataDocument(string path) =>
        !string.IsNullOrEmpty(path) && Path.GetExtension(path).Equals(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The data document at <paramref name="path"/>, or <see langword="null"/> when the file does not exist,
    /// carries no template or cannot be read.
    /// </summary>
    /// <exception cref="DataDefinitionException">
    /// The shared definition the document refers to could not be read; this is logged and rethrown. Every
    /// other failure is logged and returned as <see langword="null"/>.
    /// </exception>
    public static DataDocument? Read(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var document = DataDocumentSerializer.Deserialize(
                File.ReadAllText(path),
                FolderDefinitionSource.AboveDocument(path),
                path);

            // A document without a template is not a script and is left out.
            if (string.IsNullOrEmpty(document.Template))
            {
                return null;
            }

            // A name the document states is kept. Otherwise "orders.json" becomes "orders.sql".
            document.FileName ??= Path.ChangeExtension(Path.GetFileName(path), ScriptExtension);
            return document;
        }
        catch (DataDefinitionException ex)
        {
            Log.LogError(
                ex,
                "Data document '{Path}' points at shared definition {Definition} ({DefinitionPath}), which failed: {Failure}",
                path,
                ex.DefinitionId,
                ex.DefinitionPath ?? "not found",
                ex.Failure);
            // Rethrown so that a failing shared definition is not mistaken for a file that is
            // simply no document.
            throw;
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "Failed to read data document '{Path}'", path);
            return null;
        }
    }

    /// <summary>
    /// The <see cref="ScriptMetadata"/> of <paramref name="document"/> &#8212; its category, name, template,
    /// variables and target-database expression, and for a changeset document its work item.
    /// </summary>
    public static ScriptMetadata ToScriptMetadata(DataDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The variables are copied into a new dictionary, so adding or removing entries on the
        // metadata leaves the document's own dictionary unchanged.
        return new ScriptMetadata
        {
            Category = document.Category,
            Name = document.Name,
            Template = document.Template,
            Variables = new Dictionary<string, string>(document.Variables),
            TargetDatabaseExpression = document.TargetDatabaseExpression,

            // Only a changeset document carries a work item.
            WorkItem = document.Operation == DataDocumentOperation.Changeset ? document.Changeset?.WorkItem : null,
        };
    }
}

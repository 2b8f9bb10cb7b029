using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

using EldeTia.Common.Logging;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Model;
using EldeTia.Database.Services;

using Microsoft.Extensions.Logging;

#nullable enable

namespace EldeTia.Database.Helper;

/// <summary>
/// Locating and reading <b>data documents</b> &#x2014; the <c>.json</c> files that sit on disk
/// inside a package's root folder. A document is told apart from any other <c>.json</c>
/// already there by its shape rather than by schema version.
/// </summary>
public static class DataDocumentArtifact
{
    /// <summary>The extension a data document is written with.</summary>
    public const string Extension = ".json";

    /// <summary>The script extension in the same folder as a document.</summary>
    private const string ScriptExtension = ".sql";

    /// <summary>How much of a document's head <see cref="ReadName"/> scans.</summary>
    private const int HeadLength = 65536;

    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// A top-level <c>"checksum"</c> property at two-space indent, holding one object without
    /// nested braces, with its trailing comma and line break.
    /// </summary>
    private static readonly Regex ChecksumProperty = new(
        "^  \"checksum\": \\{[^{}]*\\},?\\r?\\n",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// The document text with its first recorded <c>"checksum"</c> property removed.
    /// </summary>
    public static string WithoutChecksum(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Only the first match is removed. The pattern needs exactly two spaces before the quote,
        // so a deeper "checksum" member is never removed. A checksum object that holds nested
        // braces does not match, and the text comes back unchanged.
        return ChecksumProperty.Replace(content, string.Empty, count: 1);
    }

    /// <summary>
    /// A document's logical name, reached by a route that does not deserialize the document
    /// or resolve its definition when the head of the file is enough.
    /// </summary>
    /// <param name="path">A <c>.json</c> file, as given.</param>
    /// <returns>
    /// The document's recorded name; <see langword="null"/> when the file is missing, is not a
    /// data document, or declares none.
    /// </returns>
    /// <remarks>
    /// <para>
    /// A document's head &#x2014; its first 64 KiB &#x2014; carries the name, unless <c>"name"</c>
    /// sits after <c>"rows"</c>, which only a hand-edit puts it. The head is scanned as a token
    /// stream in UTF-8, skipping nested objects and arrays, so a row's own <c>"name"</c> cell is
    /// never taken. The scan is advisory: a head it loses track of falls back to a full
    /// <see cref="Read"/>.
    /// </para>
    /// </remarks>
    public static string? ReadName(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var head = new byte[HeadLength];
        int length;
        using (var stream = File.OpenRead(path))
        {
            // With throwOnEndOfStream false, this fills the buffer or stops at end of file. A file
            // shorter than 64 KiB leaves length below HeadLength.
            length = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }

        var json = head.AsSpan(0, length);
        // The UTF-8 byte order mark is three bytes, and Utf8JsonReader rejects it as a token.
        if (json.StartsWith("\uFEFF"u8))
        {
            json = json[3..];
        }

        // The head counts as whole only when the file ended inside the buffer. A file of exactly
        // 65536 bytes is read as partial.
        var fromHead = FromHead(json, length < HeadLength);
        if (fromHead.HasValue)
        {
            // The head settled the question, so no full read happens, including when it settled
            // that this is not a data document.
            return fromHead.Value.Found ? fromHead.Value.Name : null;
        }

        // The head could not decide, so the full read decides, at its full cost.
        var document = Read(path);
        // An empty name counts as none on this route.
        return string.IsNullOrEmpty(document?.Name) ? null : document.Name;
    }

    /// <summary>
    /// The name read from a document's head, whether the head shows a data document; <see langword="null"/>
    /// when the head cannot settle it.
    /// </summary>
    private static (string? Name, bool Found)? FromHead(ReadOnlySpan<byte> json, bool whole)
    {
        try
        {
            // With isFinalBlock false, a token cut off at the end of the head makes Read return
            // false instead of throwing.
            var reader = new Utf8JsonReader(json, whole, state: default);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                // A file whose first token is not an object is settled as not a data document.
                return (null, Found: false);
            }

            string? name = null;
            var pastColumns = false;
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    // The top-level object closed within the head. It counts as a document only if
                    // "template" or "definition" was seen and a string "name" was read.
                    return (name, Found: pastColumns && name is not null);
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    // Any token other than a member name means the scan lost its place, so the
                    // full read decides.
                    return null;
                }

                var member = (reader.GetString() ?? string.Empty);
                // The head ended between a member name and its value.
                if (!reader.Read())
                {
                    return null;
                }

                if (member == "name" && reader.TokenType == JsonTokenType.String)
                {
                    name = reader.GetString();
                }
                else if (member is "template" or "definition")
                {
                    // Either member marks the data-document shape, whatever its value holds.
                    pastColumns = true;
                }

                // The scan stops as soon as both are known. The name must be non-empty to stop
                // early, so rows after it are never scanned.
                if (name is { Length: > 0 } && pastColumns)
                {
                    return (name, Found: true);
                }

                // Nested containers are skipped whole, so a "name" cell inside a row is never read
                // as the document's name.
                if ((reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                    && !reader.TrySkip())
                {
                    // TrySkip fails when the container runs past the end of a partial head.
                    return null;
                }
            }

            // Read ran out before the top-level object closed, so the head ended mid-document.
            return null;
        }
        catch (JsonException)
        {
            // Malformed JSON in the head is left to Read, which logs it and returns null.
            return null;
        }
    }

    #region Query methods

    /// <summary>Whether <paramref name="path"/> names a data document, by its extension alone.</summary>
    /// <remarks>
    /// The extension is not how a data document is told apart from other <c>.json</c> files
    /// &#x2014; <see cref="Read"/> decides that, by shape. What this settles is the case where
    /// there is not yet a file to ask.
    /// </remarks>
    public static bool IsDataDocument(string path)
        => !string.IsNullOrEmpty(path)
        && Path.GetExtension(path).Equals(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads and validates the data document at <paramref name="path"/>, or <see langword="null"/>
    /// if there is no file there or it is not one.
    /// </summary>
    public static DataDocument? Read(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // Shared definitions are looked up in the folders above the document.
            var document = DataDocumentSerializer.Deserialize(
                File.ReadAllText(path),
                FolderDefinitionSource.AboveDocument(path),
                path);

            // A document that names no template is not a data document.
            if (string.IsNullOrEmpty(document.Template))
            {
                return null;
            }

            // The script name defaults to the document's own file name with the script
            // extension; one already recorded is kept.
            document.FileName ??= Path.ChangeExtension(Path.GetFileName(path), ScriptExtension);

            return document;
        }
        catch (DataDefinitionException ex)
        {
            // Rethrown: a shared definition that would not load is a failure, not a
            // document that is not there.
            Log.LogError(ex, "Data document '{Path}' points at shared definition {Definition} ({DefinitionPath}), which failed: {Failure}", path, ex.DefinitionId, ex.DefinitionPath ?? "not found", ex.Failure);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure to read or deserialize counts as "not a data document" for the
            // caller.
            Log.LogError(ex, "Failed to read data document '{Path}'", path);
            return null;
        }
    }

    /// <summary>
    /// The <see cref="ScriptMetadata"/> a data document stands for: its category, name, template,
    /// variables and target database expression, and for a changeset its work item.
    /// </summary>
    public static ScriptMetadata ToScriptMetadata(DataDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        return new ScriptMetadata
        {
            Category = document.Category,
            Name = document.Name,
            Template = document.Template,
            Variables = new Dictionary<string, string>(document.Variables),
            TargetDatabaseExpression = document.TargetDatabaseExpression,
            WorkItem = document.Operation == DataDocumentOperation.Changeset
                ? document.Changeset?.WorkItem
                : null,
        };
    }

    #endregion
}

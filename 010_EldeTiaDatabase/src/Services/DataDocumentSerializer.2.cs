using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;

namespace EldeTia.Database.Services;

/// <summary>
/// Serializes a <see cref="DataDocument" />, and reads one back, in the
/// EldeTia data document form (EldeTiaDataDocument.schema.json). Rows and
/// changes are written in the tables' column order, so a file written for a
/// table reads back the same and diffs cleanly against itself.
/// </summary>
public static class DataDocumentSerializer
{
    /// <summary>The kind a definition file states, and the field a document names its definition in.</summary>
    private const string DefinitionKind = "definition";

    /// <summary>
    /// Null properties are left out of what is written, which is how the shared document omits the
    /// fields its definition carries.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Property names are read ignoring case, so a file with names in another case still reads.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Serializes the document as indented text, tables in column order.</summary>
    public static string Serialize(DataDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        return Format(ToFile(document));
    }

    /// <summary>
    /// Serializes the document's definition, and the document that names it in place of carrying
    /// it. The two texts are the document's two files; neither holds the other's content.
    ///
    /// Refused unless the document names a template and a category: a definition is filed under
    /// the category's folder, and its id is built from the template and the definition's content.
    /// </summary>
    /// <remarks>The caller has validated that the table rows fit the template (DataDocumentValidator).</remarks>
    public static SharedDocumentText SerializeShared(DataDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (string.IsNullOrWhiteSpace(document.Template))
        {
            throw new InvalidOperationException(
                $"'{document.Category}/{document.Name}' names no template, so it cannot share a definition");
        }

        if (string.IsNullOrWhiteSpace(document.Category))
        {
            throw new InvalidOperationException(
                $"'{document.Name}' names no category, so its shared definition has no folder");
        }

        var whole = ToFile(document);

        // A surface with a conditional lookup writes the format that carries it; the document and
        // its definition state the same format version.
        var formatVersion = UsesConditionalLookup(document.TemplateScript)
            ? DataDocument.CurrentFormatVersion
            : DataDocument.FirstSharingFormatVersion;

        var definition = new DefinitionFile
        {
            FormatVersion = formatVersion,
            Kind = DefinitionKind,
            Template = whole.Template,
            SourceVendor = whole.SourceVendor,
            LicensedTo = whole.LicensedTo,
            TargetDatabaseExpression = whole.TargetDatabaseExpression,
            DatabaseContextName = whole.DatabaseContextName,
            Tables = whole.Tables,
            LookupTables = whole.LookupTables
        };

        // The hash is taken while the definition's own hash is still unset, then recorded; Hash
        // withholds the recorded value anyway, so a reader recomputing it gets the same result.
        var hash = Hash(definition);
        definition.Hash = hash;

        // The id is built from the template and the hash, so editing any hashed field of the
        // definition gives it a new id and a new file name.
        var id = DefinitionLocation.Id(document.Template, hash);

        // The document beside the definition carries everything but the definition's content, the
        // reference standing in for it.
        whole.FormatVersion = formatVersion;
        // These fields are cleared only after the definition has copied them; clearing them sooner
        // would leave the definition empty. WriteOptions skips nulls, so they are left out of the
        // text entirely.
        whole.Definition = id;
        whole.Template = null;
        whole.SourceVendor = null;
        whole.LicensedTo = null;
        whole.TargetDatabaseExpression = null;
        whole.DatabaseContextName = null;
        whole.Tables = null;
        whole.LookupTables = null;

        return new SharedDocumentText(Format(whole), Format(definition), id, hash);
    }

    /// <summary>Reads a data document, a definition included, with no source to look a shared definition up in.</summary>
    public static DataDocument Deserialize(string json) => Deserialize(json, null);

    /// <summary>
    /// Reads a data document, a definition included.
    ///
    /// A document in the shared format names its definition, which is looked up on
    /// <paramref name="definitions" /> by the document's category and the definition id. The
    /// definition is read from the text found and carried as the document's own; its hash is held
    /// against the definition's content, and its id against the template it is filed under. A
    /// definition that no source answers for is refused, saying what was asked for and where was looked.
    /// </summary>
    /// <remarks>The caller relates the returned document back to its own source (DataSource.LinkTo).</remarks>
    public static DataDocument Deserialize(string json, IDefinitionSource? definitions, string? documentPath = null)
    {
        ArgumentNullException.ThrowIfNull(json);

        // The version is read from a parsed tree before any typed read, because each version is
        // read by a different path.
        var formatVersion = ReadFormatVersion(json);

        DataDocument data = formatVersion switch
        {
            1 => JsonSerializer.Deserialize<DataDocument>(json, ReadOptions)
                 ?? throw new InvalidDataException("The data document is empty"),

            2 => FromFile(ReadFile(json)),

            DataDocument.FirstSharingFormatVersion => IsDefinitionFile(json)
                ? new DataDocument { FormatVersion = formatVersion }
                : FromFile(WithDefinition(ReadFile(json), definitions, documentPath)),

            DataDocument.CurrentFormatVersion => IsDefinitionFile(json)
                ? new DataDocument { FormatVersion = formatVersion }
                : FromInlineOrSharedFile(ReadFile(json), definitions, documentPath),

            _ => throw new InvalidDataException(
                $"Data document format version {formatVersion} is not supported; " +
                $"this version of EldeTia reads versions 1 to {DataDocument.CurrentFormatVersion}")
        };

        return data;
    }

    /// <summary>
    /// The definition reference within a data document's own bytes, if its format version can
    /// share one; null for any other document. For the dependency index, which answers which
    /// definition a document rests on without carrying the definition itself: no file is read.
    /// </summary>
    public static DefinitionReference? ReadDefinitionReference(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // Every condition must hold, or the document is treated as naming no definition; this
        // never throws for a malformed reference, it only returns null. Parse still throws on text
        // that is not JSON.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("formatVersion", out var version) || !TryGetInt32(version, out var formatVersion)
            || !DataDocument.MayShareDefinition(formatVersion)
            || !root.TryGetProperty(DefinitionKind, out var definition) || definition.ValueKind != JsonValueKind.String
            || definition.GetString() is not { } id || !DefinitionLocation.IsValidId(id)
            || !root.TryGetProperty("category", out var category) || category.ValueKind != JsonValueKind.String
            || category.GetString() is not { Length: > 0 } folder)
        {
            return null;
        }

        return new DefinitionReference(folder, id);
    }

    /// <summary>
    /// The content hash of a definition text: the whole definition, with its own hash withheld,
    /// whatever the text says. For holding a file's own definition against its name's claim,
    /// writing none; one computation, so there is no second to drift.
    /// </summary>
    /// <param name="text">The definition file's bytes.</param>
    /// <param name="definitionId">The name the file is filed under, in any the forms that are read.</param>
    /// <param name="location">What is looked at, for the errors that say where it is.</param>
    /// <exception cref="DataDefinitionException">The text is unreadable, or its own hash is not its content's.</exception>
    public static string VerifyDefinition(string text, string definitionId, string location)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The text goes through every check ReadDefinition makes, including that its id matches
        // definitionId, before the hash is given back.
        return Hash(ReadDefinition(text, definitionId, location));
    }

    /// <summary>Whether the bytes are a definition file, read before the document readers claim them.</summary>
    private static bool IsDefinitionFile(string json)
    {
        using var document = JsonDocument.Parse(json);

        return document.RootElement.TryGetProperty("kind", out var kind)
               && kind.ValueKind == JsonValueKind.String
               && string.Equals(kind.GetString(), DefinitionKind, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The current format: a document with no definition reference is inline; one that names a
    /// definition has it looked up on the search chain.
    /// </summary>
    private static DataDocument FromInlineOrSharedFile(DocumentFile file, IDefinitionSource? definitions,
        string? documentPath) => FromFile(file.Definition is null
        ? file
        : WithDefinition(file, definitions, documentPath));

    /// <summary>Deserializes a document file, common to every format version being read.</summary>
    private static DocumentFile ReadFile(string json) =>
        JsonSerializer.Deserialize<DocumentFile>(json, ReadOptions)
        ?? throw new InvalidDataException("The data document is empty");

    /// <summary>Serializes a document or definition file through the data document formatter.</summary>
    private static string Format(object file) =>
        DataDocumentJsonFormatter.Format(JsonSerializer.SerializeToNode(file, file.GetType(), WriteOptions)
                                         ?? throw new InvalidOperationException("A data document serialized to nothing"));

    /// <summary>
    /// The content hash of a definition: the whole definition as it is formatted, with its own hash
    /// and its licensed-to withheld, so the definition's identity is the template's surface alone.
    /// The recorded values are put back afterwards.
    /// </summary>
    private static string Hash(DefinitionFile definition)
    {
        // The recorded hash is set aside because a hash cannot cover itself, and licensed-to
        // because it is per licensee; two files that differ only in these two fields hash the same
        // and so share one id.
        var recorded = definition.Hash;
        definition.Hash = null;

        var licensedTo = definition.LicensedTo;
        definition.LicensedTo = null;

        // The finally puts both values back even if formatting throws, so the caller's definition
        // object is never left with its hash or licensed-to cleared.
        try
        {
            // Hashed with LF line endings, whatever the formatter wrote.
            var content = Format(definition).Replace("\r\n", "\n", StringComparison.Ordinal);
            // The text is hashed as UTF-8 and written as 64 lower-case hex characters; comparisons
            // elsewhere ignore case, so an upper-case hash in a file still matches.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(content));
            return Convert.ToHexStringLower(bytes);
        }
        finally
        {
            definition.Hash = recorded;
            definition.LicensedTo = licensedTo;
        }
    }

    /// <summary>Carries the document file's definition, read from its own file, as the document's own.</summary>
    /// <remarks>
    /// The definition is looked up on the chain by the document's category and the definition id.
    /// Its own hash is checked against its content, and its id against the template it is filed under.
    /// </remarks>
    private static DocumentFile WithDefinition(DocumentFile file, IDefinitionSource? definitions, string? documentPath)
    {
        // The refusal names the file's path when it is known, and category/name when not.
        var asked = documentPath is not null
            ? $"'{documentPath}'"
            : $"'{file.Category}/{file.Name}'";

        if (string.IsNullOrWhiteSpace(file.Definition))
        {
            throw new InvalidDataException(
                $"The data document {asked} has format version {DataDocument.FirstSharingFormatVersion} " +
                "but names no shared definition");
        }

        var id = file.Definition;

        if (!DefinitionLocation.IsValidId(id))
        {
            throw new InvalidDataException(
                $"The data document {asked} names shared definition '{id}', which is not a definition id");
        }

        // A document that names its definition carries no copy of it: which one to believe is not a
        // question that can be answered, so it is refused rather than chosen.
        var redundant = new List<string>();

        if (file.Template is not null) redundant.Add("template");
        if (file.SourceVendor is not null) redundant.Add("sourceVendor");
        if (file.LicensedTo is not null) redundant.Add("licensedTo");
        if (file.TargetDatabaseExpression is not null) redundant.Add("targetDatabaseExpression");
        if (file.DatabaseContextName is not null) redundant.Add("databaseContextName");
        if (file.Tables is not null) redundant.Add("tables");
        if (file.LookupTables is not null) redundant.Add("lookupTables");

        if (redundant.Count > 0)
        {
            throw new InvalidDataException(
                $"The data document {asked} points at shared definition '{id}' but also carries {string.Join(", ", redundant)}, " +
                "which belong in the definition");
        }

        // The category is checked before the lookup because it names the folder the definition is
        // looked up in.
        if (string.IsNullOrWhiteSpace(file.Category))
        {
            throw new InvalidDataException(
                $"The data document {asked} points at shared definition '{id}' but names no category, " +
                "which its definition's folder is named after");
        }

        // The places looked in are collected, for the refusal when none answers.
        var consulted = new List<string>();
        // With no source given, located is null and the document is refused as missing, with an
        // empty list of places looked in.
        var located = definitions?.Find(file.Category, id, consulted);

        if (located is null)
        {
            throw DataDefinitionException.Missing(
                asked,
                id,
                DefinitionLocation.RelativeFile(file.Category, id),
                consulted);
        }

        var found = located;

        // The id checked is the one the document asked for, so a source that returns another
        // definition's text is refused there.
        var definition = ReadDefinition(found.Text, id, found.Location);

        // The definition's fields are copied into the document file, which is then read like an
        // inline document; the category, name, data and changes are the document's own.
        file.Template = definition.Template;
        file.SourceVendor = definition.SourceVendor;
        file.LicensedTo = definition.LicensedTo;
        file.TargetDatabaseExpression = definition.TargetDatabaseExpression;
        file.DatabaseContextName = definition.DatabaseContextName;
        file.Tables = definition.Tables;
        file.LookupTables = definition.LookupTables;

        return file;
    }

    /// <summary>
    /// Reads a definition text in any format version that may share a definition; the hash is
    /// checked against the content, and the content against the name the text is filed under, so
    /// what any source claims about the definition it carries is what the definition says about itself.
    /// </summary>
    /// <param name="text">The file's bytes.</param>
    /// <param name="definitionId">The name the file is filed under, in any the forms that are read.</param>
    /// <param name="location">What is looked at, for the errors that say where it is.</param>
    /// <exception cref="DataDefinitionException">
    /// The text is unreadable; names another definition than asked for; names a template its folder was
    /// not written for; or states a format version this version of EldeTia does not read.
    /// </exception>
    private static DefinitionFile ReadDefinition(string text, string definitionId, string location)
    {
        DefinitionFile? definition;

        try
        {
            // The format version is checked on the parsed tree first, so a file from an
            // unsupported version is refused by its version rather than by whatever the typed read
            // makes of fields it does not know.
            using (var document = JsonDocument.Parse(text))
            {
                var root = document.RootElement;

                if (root.ValueKind != JsonValueKind.Object)
                {
                    throw DataDefinitionException.Unreadable(definitionId, location, "it is not a JSON object");
                }

                if (!root.TryGetProperty("formatVersion", out var version) ||
                    !TryGetInt32(version, out var formatVersion))
                {
                    throw DataDefinitionException.Unreadable(definitionId, location, "it states no format version");
                }

                if (!DataDocument.MayShareDefinition(formatVersion))
                {
                    throw DataDefinitionException.UnsupportedVersion(
                        definitionId,
                        location,
                        formatVersion,
                        DataDocument.CurrentFormatVersion);
                }
            }

            // The text is parsed a second time for the typed read; a JsonException from either
            // parse is reported as unreadable, with its message kept.
            definition = JsonSerializer.Deserialize<DefinitionFile>(text, ReadOptions);
        }
        catch (JsonException error)
        {
            throw DataDefinitionException.Unreadable(definitionId, location, $"it is not valid JSON ({error.Message})", error);
        }

        if (definition is null)
        {
            throw DataDefinitionException.Unreadable(definitionId, location, "it is empty");
        }

        // Kind is matched ignoring case, as IsDefinitionFile does, so a definition file is
        // recognised the same way on both paths.
        if (!string.Equals(definition.Kind, DefinitionKind, StringComparison.OrdinalIgnoreCase))
        {
            throw DataDefinitionException.Unreadable(
                definitionId, location, $"its kind is '{definition.Kind}', not '{DefinitionKind}'");
        }

        // A template with an empty file name counts as none, since the id is built from the
        // template file.
        if (definition.Template is not { File: { Length: > 0 } })
        {
            throw DataDefinitionException.Unreadable(definitionId, location, "it names no template");
        }

        // The recorded hash is held against the content.
        var hash = Hash(definition);

        // The hash is compared before the id, so a file edited after it was written is reported as
        // a hash mismatch, not as a file filed under the wrong name.
        if (!string.Equals(definition.Hash, hash, StringComparison.OrdinalIgnoreCase))
        {
            throw DataDefinitionException.HashMismatch(definitionId, location);
        }

        // The file's own name is held against the template and hash it would be filed under, so an
        // edited or renamed file is refused as what it is.
        var filedAs = DefinitionLocation.Id(definition.Template.File, hash);

        if (!string.Equals(filedAs, definitionId, StringComparison.OrdinalIgnoreCase))
        {
            // Markers are case-agnostic, like the folders they are matched against.
            var hash8 = definitionId.LastIndexOf('.') is > 0 and var dot ? definitionId[..dot] : definitionId;

            throw string.Equals(hash8, DefinitionLocation.TemplateName(definition.Template.File), StringComparison.OrdinalIgnoreCase)
                ? DataDefinitionException.NotThisDefinition(definitionId, location, filedAs)
                : DataDefinitionException.WrongTemplate(definitionId, location, definition.Template.File);
        }

        return definition;
    }

    /// <summary>
    /// The format version stated by a document, before the document is known to be readable as
    /// that version; version 1, where a file predates the marker.
    /// </summary>
    private static int ReadFormatVersion(string json)
    {
        using var document = JsonDocument.Parse(json);

        if (document.RootElement.ValueKind is not JsonValueKind.Object)
        {
            throw new InvalidDataException("A data document must be a JSON object");
        }

        // A missing formatVersion, a non-number, or a number that does not fit an int all read as
        // version 1, so such a file goes to the version 1 reader rather than being refused here.
        return document.RootElement.TryGetProperty("formatVersion", out var version)
               && TryGetInt32(version, out var formatVersion)
            ? formatVersion
            : 1;
    }

    /// <summary>Reads a JSON integer that fits an <see cref="int" />, whatever its kind.</summary>
    private static bool TryGetInt32(JsonElement element, out int value)
    {
        value = 0;

        // Only a JSON number counts: a string such as "3" reads as false, and so does 2.5 or a
        // value beyond int's range.
        return element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value);
    }

    /// <summary>
    /// Whether any of a rule surface's conditional lookups is tested by a rule, at any depth;
    /// false for no surface at all. Only the conditional form carries a rule test, so its being
    /// there is what an inline schema needs the format that can hold one for.
    /// </summary>
    private static bool UsesConditionalLookup(JsonNode? node) => node switch
    {
        JsonObject obj => obj.Any(property =>
            property.Key == "when"
            && property.Value is not null
            || UsesConditionalLookup(property.Value)),

        JsonArray array => array.Any(UsesConditionalLookup),

        _ => false
    };

    /// <summary>Converts a document to its file form, its rows and changes ordered by the tables' columns.</summary>
    private static DocumentFile ToFile(DataDocument document)
    {
        // Only the conditional lookup form carries a rule test: a schema with one is the format
        // that can say what its readers otherwise would not hear.
        var formatVersion = UsesConditionalLookup(document.TemplateScript)
            ? DataDocument.CurrentFormatVersion
            : 2;

        var isChangeset = document.Operation is DataDocumentOperation.Changeset;

        var file = new DocumentFile
        {
            FormatVersion = formatVersion,
            Operation = document.Operation == DataDocumentOperation.Sync ? null : OperationName(document.Operation),
            Category = document.Category,
            Name = document.Name,
            Variables = document.Variables,
            Template = new DocumentFileTemplate
            {
                File = document.Template,
                Version = document.TemplateVersion,
                Fingerprint = document.StructuralFingerprint,
                Script = document.TemplateScript
            },
            SourceVendor = document.SourceVendor,
            LicensedTo = document.LicensedTo,
            TargetDatabaseExpression = document.TargetDatabaseExpression,
            DatabaseContextName = document.DatabaseContextName,
            Checksum = isChangeset ? null : ToChecksumBlock(document.Checksum),
            Changeset = isChangeset ? ToChangesetBlock(document) : null
        };

        // The definitions first, tables in their created order, their rows and changes after.
        file.Tables = document.Tables.Select(ToTableDefinition).ToList();
        // No lookups, or an empty list, write no lookupTables at all, and both read back as null.
        file.LookupTables = document.LookupSchemas is { Count: > 0 } lookups
            ? lookups.Select(ToLookupDefinition).ToList()
            : null;
        file.Data = isChangeset ? null : document.Tables.Select(ToTableData).ToList();
        file.Changes = isChangeset ? document.Tables.Select(ToTableChanges).ToList() : null;

        return file;
    }

    /// <summary>
    /// Partial is written only when true, so a full checksum writes no partial field.
    /// </summary>
    private static DocumentFileChecksum? ToChecksumBlock(DataDocumentChecksum? checksum) => checksum is null
        ? null
        : new DocumentFileChecksum { Algorithm = checksum.Algorithm, Rows = checksum.RowsHash, Data = checksum.Data, Partial = checksum.Partial ? true : null };

    private static DataDocumentChecksum? ReadChecksum(DocumentFileChecksum? checksum) => checksum is null
        ? null
        : new DataDocumentChecksum { Algorithm = checksum.Algorithm, RowsHash = checksum.Rows, Data = checksum.Data, Partial = checksum.Partial == true };

    private static DocumentFileChangeset ToChangesetBlock(DataDocument document)
    {
        // Writing a changeset with no changeset details fails here rather than writing a block
        // that ReadChangeset would refuse.
        var changeset = document.Changeset
                        ?? throw new InvalidOperationException(
                            $"The changeset for '{document.Category}/{document.Name}' does not name its work item");

        return new DocumentFileChangeset
        {
            WorkItem = changeset.WorkItem,
            Base = new DocumentFileBase { Kind = changeset.BaseKind, Version = changeset.BaseVersion },
            Captured = changeset.Captured
        };
    }

    private static DocumentFileChanges ToTableChanges(DataDocumentTable table)
    {
        // The columns listed in the file are the keys of table.Columns in their order; schema-only
        // columns are defined but carry no values.
        var columns = (table.Columns ?? new Dictionary<string, LogicalColumnType>()).Keys.ToList();
        var changes = table.Changes ?? new List<DataDocumentChange>();

        return new DocumentFileChanges
        {
            Id = table.Id,
            Table = table.Name,
            Columns = columns,
            Rows = changes.Select(change => new DocumentFileChange
            {
                Before = change.Before is null ? null : ToValues(change.Before, columns),
                After = change.After is null ? null : ToValues(change.After, columns)
            }).ToList(),
            XmlSubstitutions = table.XmlSubstitutions
        };
    }

    private static JsonArray ToValues(JsonObject row, List<string> columns) =>
        new(columns.Select(column => row.TryGetPropertyValue(column, out var value) ? value?.DeepClone() : null).ToArray());

    private static DocumentFileTable ToTableDefinition(DataDocumentTable table) => new()
    {
        Id = table.Id,
        Schema = table.Schema,
        Name = table.Name,
        Columns = new List<DocumentFileColumn>(
            (table.Columns ?? new Dictionary<string, LogicalColumnType>()).Select(column => new DocumentFileColumn
            {
                Name = column.Key,
                DataType = column.Value.DataType,
                Length = column.Value.Length,
                Precision = column.Value.Precision,
                Scale = column.Value.Scale,
                PrimaryKey = column.Value.PrimaryKey ? true : null,
                Kind = column.Value.Kind
            }).Concat((table.SchemaOnlyColumns ?? new List<DataDocumentSchemaColumn>()).Select(ToColumnDefinition)))
    };

    private static DocumentFileTable ToLookupDefinition(DataDocumentSchemaTable lookup) => new()
    {
        Schema = lookup.Schema,
        Name = lookup.Name,
        Columns = lookup.Columns.Select(ToColumnDefinition).ToList()
    };

    private static DocumentFileColumn ToColumnDefinition(DataDocumentSchemaColumn column) => new()
    {
        Name = column.Name,
        DataType = column.DataType,
        Length = column.Length > 0 ? column.Length : null,
        Precision = column.Precision > 0 ? column.Precision : null,
        Scale = column.Scale > 0 ? column.Scale : null,
        PrimaryKey = column.PrimaryKey ? true : null
    };

    /// <summary>A table's rows in column order.</summary>
    private static DocumentFileData ToTableData(DataDocumentTable table)
    {
        var columns = (table.Columns ?? new Dictionary<string, LogicalColumnType>()).Keys.ToList();

        return new DocumentFileData
        {
            Id = table.Id,
            Table = table.Name,
            Columns = columns,
            Rows = table.Rows.Select(row => ToValues(row, columns)).ToList(),
            XmlSubstitutions = table.XmlSubstitutions
        };
    }

    private static DataDocument FromFile(DocumentFile file)
    {
        var data = new DataDocument
        {
            FormatVersion = file.FormatVersion,
            Operation = ReadOperation(file.Operation),
            Template = file.Template?.File ?? string.Empty,
            TemplateVersion = file.Template?.Version ?? 0,
            StructuralFingerprint = file.Template?.Fingerprint,
            TemplateScript = file.Template?.Script,
            Category = file.Category,
            Name = file.Name,
            SourceVendor = file.SourceVendor,
            LicensedTo = file.LicensedTo,
            TargetDatabaseExpression = file.TargetDatabaseExpression,
            DatabaseContextName = file.DatabaseContextName,
            Checksum = ReadChecksum(file.Checksum),
            Variables = file.Variables ?? new Dictionary<string, string>(),
            LookupSchemas = file.LookupTables is { Count: > 0 } lookups
                ? lookups.Select(ToLookupSchema).ToList()
                : null
        };

        // The operation is read first, because it decides whether rows are read from data or from
        // changes.
        if (data.Operation is DataDocumentOperation.Changeset)
        {
            if (file.Data is not null)
            {
                throw new InvalidDataException("A changeset holds its rows as changes, not as data");
            }

            data.Changeset = ReadChangeset(file.Changeset);
        }
        else if (file.Changes is not null || file.Changeset is not null)
        {
            throw new InvalidDataException("Only a changeset holds changes or a changeset block");
        }

        // For a changeset the change sections stand in as data sections with no rows, so their ids
        // and columns go through the same duplicate and orphan checks as data does.
        var dataSections = data.Operation is DataDocumentOperation.Changeset
            ? (file.Changes ?? new List<DocumentFileChanges>()).Select(changes => new DocumentFileData
            {
                Id = changes.Id,
                Table = changes.Table,
                Columns = changes.Columns,
                XmlSubstitutions = changes.XmlSubstitutions
            })
            : file.Data ?? new List<DocumentFileData>();

        // Row sections (data, or a changeset's changes) find their table's definition below, by id.
        var changesByTable = new Dictionary<int, DocumentFileChanges>();

        foreach (var changes in file.Changes ?? new List<DocumentFileChanges>())
        {
            // TryAdd keeps the first section for an id; a second one is refused anyway by the data
            // check below, since every change section is also listed there.
            changesByTable.TryAdd(changes.Id, changes);
        }

        var dataByTable = new Dictionary<int, DocumentFileData>();

        foreach (var section in dataSections)
        {
            if (!dataByTable.TryAdd(section.Id, section))
            {
                throw new InvalidDataException($"The data document has more than one data entry for table id {section.Id}");
            }
        }

        var definedIds = new HashSet<int>();

        foreach (var table in file.Tables ?? new List<DocumentFileTable>())
        {
            // A table with no id is refused because row sections find their table by id.
            if (table.Id is not { } id)
            {
                throw new InvalidDataException($"Table '{Label(table.Schema, table.Name)}' has no id");
            }

            if (!definedIds.Add(id))
            {
                throw new InvalidDataException($"The data document defines table id {id} more than once");
            }

            var created = ToTable(table, id, dataByTable.GetValueOrDefault(id));

            if (data.Operation is DataDocumentOperation.Changeset)
            {
                created.Changes = ToChanges(created, changesByTable.GetValueOrDefault(id));
            }

            data.Tables.Add(created);
        }

        // A row section with no definition of its table.
        foreach (var orphaned in dataByTable.Keys.Where(id => !definedIds.Contains(id)))
        {
            throw new InvalidDataException($"The data document has data for table id {orphaned} but no definition of that table");
        }

        // The columns the template's surface leaves unscripted are stripped from the document read back.
        if (data.TemplateScript is { } surfaceScript
            && UnscriptedColumns.FromSurface(surfaceScript) is { } unscripted)
        {
            UnscriptedColumns.Strip(data, unscripted);
        }

        return data;
    }

    /// <summary>Reads one table section, its definition and its data.</summary>
    private static DataDocumentTable ToTable(DocumentFileTable definition, int id, DocumentFileData? data)
    {
        var label = Label(definition.Schema, definition.Name);
        var defined = new Dictionary<string, DocumentFileColumn>(StringComparer.Ordinal);

        foreach (var column in definition.Columns ?? new List<DocumentFileColumn>())
        {
            if (!defined.TryAdd(column.Name, column))
            {
                throw new InvalidDataException($"Table '{label}' defines column '{column.Name}' more than once");
            }
        }

        // With no data section, the columns read are those defined with a kind, in definition
        // order, so a table with no rows still keeps its kinded columns.
        var dataColumns = data?.Columns ?? (definition.Columns ?? new List<DocumentFileColumn>())
            .Where(c => c.Kind is not null)
            .Select(c => c.Name)
            .ToList();

        var table = new DataDocumentTable
        {
            Id = id,
            Schema = definition.Schema,
            Name = definition.Name,
            Columns = new Dictionary<string, LogicalColumnType>(),
            XmlSubstitutions = data?.XmlSubstitutions
        };

        foreach (var name in dataColumns)
        {
            // A column listed in the data must be defined and have a kind; a column defined
            // without a kind cannot hold values.
            if (!defined.TryGetValue(name, out var field) || field.Kind is not { } kind)
            {
                throw new InvalidDataException(
                    $"Table '{label}' has data for column '{name}' but no definition of it with a kind");
            }

            if (!table.Columns.TryAdd(name, new LogicalColumnType
            {
                Kind = kind,
                DataType = field.DataType,
                Length = field.Length,
                Precision = field.Precision,
                Scale = field.Scale,
                PrimaryKey = field.PrimaryKey == true
            }))
            {
                throw new InvalidDataException($"Table '{label}' lists column '{name}' more than once in its data");
            }
        }

        var schemaOnly = new List<DataDocumentSchemaColumn>();

        // Every other defined column must have no kind; such a column is kept as schema-only and
        // must state a data type.
        foreach (var column in definition.Columns ?? new List<DocumentFileColumn>())
        {
            if (!table.Columns.ContainsKey(column.Name))
            {
                if (column.Kind is not null)
                {
                    throw new InvalidDataException(
                        $"Table '{label}' defines column '{column.Name}' with a kind, but its data does not list the column");
                }

                schemaOnly.Add(ToSchemaColumn(column, label));
            }
        }

        // No schema-only columns read back as null, not as an empty list, matching what
        // ToTableDefinition writes for them.
        table.SchemaOnlyColumns = schemaOnly.Count > 0 ? schemaOnly : null;

        var rowNumber = 0;

        foreach (var values in data?.Rows ?? new List<JsonArray>())
        {
            table.Rows.Add(ToRow(values, dataColumns, label, $"row {++rowNumber}"));
        }

        return table;
    }

    /// <summary>Builds a row from the values its columns list; the counts must agree.</summary>
    private static JsonObject ToRow(JsonArray values, List<string> columns, string label, string rowLabel)
    {
        // The values are matched to columns by position, so a row with too few or too many values
        // is refused rather than padded or cut.
        if (values.Count != columns.Count)
        {
            throw new InvalidDataException(
                $"Table '{label}' {rowLabel} has {values.Count} values for {columns.Count} columns");
        }

        var row = new JsonObject();

        for (var index = 0; index < columns.Count; index++)
        {
            // Values are copied, since a JSON node can belong to only one parent.
            row[columns[index]] = values[index]?.DeepClone();
        }

        return row;
    }

    private static DataDocumentChangeset ReadChangeset(DocumentFileChangeset? block)
    {
        // A changeset must have a block naming a non-blank work item; with no base stated, its
        // base kind reads as "document".
        if (block is null || string.IsNullOrWhiteSpace(block.WorkItem))
        {
            throw new InvalidDataException("A changeset must name the work item it belongs to");
        }

        return new DataDocumentChangeset
        {
            WorkItem = block.WorkItem,
            BaseKind = block.Base?.Kind ?? "document",
            BaseVersion = block.Base?.Version,
            Captured = block.Captured
        };
    }

    /// <summary>Reads one table's row changes; an absent side is read as null.</summary>
    private static List<DataDocumentChange> ToChanges(DataDocumentTable table, DocumentFileChanges? changes)
    {
        var label = Label(table.Schema, table.Name);
        // Changes use the table's columns as read from its data section, so every before and after
        // must have one value per column.
        var columns = (table.Columns ?? new Dictionary<string, LogicalColumnType>()).Keys.ToList();
        var result = new List<DataDocumentChange>();
        var changeNumber = 0;

        foreach (var change in changes?.Rows ?? new List<DocumentFileChange>())
        {
            changeNumber++;

            // A change may have only a before (a removal) or only an after (an addition), but not
            // neither.
            if (change.Before is null && change.After is null)
            {
                throw new InvalidDataException($"Table '{label}' change {changeNumber} has neither a before nor an after");
            }

            result.Add(new DataDocumentChange
            {
                Before = change.Before is null ? null : ToRow(change.Before, columns, label, $"change {changeNumber} before"),
                After = change.After is null ? null : ToRow(change.After, columns, label, $"change {changeNumber} after")
            });
        }

        return result;
    }

    /// <summary>Reads a lookup table's definition into the document's conditional-lookup schemas.</summary>
    private static DataDocumentSchemaTable ToLookupSchema(DocumentFileTable lookup)
    {
        var label = Label(lookup.Schema, lookup.Name);

        return new DataDocumentSchemaTable
        {
            Schema = lookup.Schema,
            Name = lookup.Name,
            Columns = (lookup.Columns ?? new List<DocumentFileColumn>()).Select(column => ToSchemaColumn(column, label)).ToList()
        };
    }

    /// <summary>A column that has no kind, as its definition states it by a bare data type.</summary>
    private static DataDocumentSchemaColumn ToSchemaColumn(DocumentFileColumn column, string tableLabel)
    {
        // A column with no kind must have a data type, since that is the only thing that describes
        // it.
        if (string.IsNullOrEmpty(column.DataType))
        {
            throw new InvalidDataException(
                $"Table '{tableLabel}' defines column '{column.Name}' with neither a kind nor a data type");
        }

        return new DataDocumentSchemaColumn
        {
            Name = column.Name,
            DataType = column.DataType,
            Length = column.Length ?? 0,
            Precision = column.Precision ?? 0,
            Scale = column.Scale ?? 0,
            PrimaryKey = column.PrimaryKey == true
        };
    }

    /// <summary>A table's name as it appears in errors: schema-qualified when it has one.</summary>
    private static string Label(string? schema, string name) =>
        string.IsNullOrEmpty(schema) ? name : schema + "." + name;

    private static string OperationName(DataDocumentOperation operation) => operation.ToString().ToLowerInvariant();

    /// <summary>Reads the operation a document states; named by its lower-cased name, absent meaning a sync.</summary>
    private static DataDocumentOperation ReadOperation(string? operation)
    {
        if (operation is null)
        {
            return DataDocumentOperation.Sync;
        }

        foreach (var value in Enum.GetValues<DataDocumentOperation>())
        {
            // The name is matched ignoring case, so "Changeset" and "changeset" read the same;
            // absent means sync, but an empty string is refused as unknown.
            if (string.Equals(operation, OperationName(value), StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        throw new InvalidDataException(
            $"The data document states an unknown operation '{operation}'; " +
            $"expected one of: {string.Join(", ", Enum.GetValues<DataDocumentOperation>().Select(OperationName))}");
    }

    private sealed class DocumentFile
    {
        [JsonPropertyName("formatVersion")] public int FormatVersion { get; set; }

        [JsonPropertyName("operation")] public string? Operation { get; set; }

        [JsonPropertyName("category")] public string Category { get; set; } = string.Empty;

        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

        [JsonPropertyName("variables")] public Dictionary<string, string>? Variables { get; set; }

        [JsonPropertyName(DefinitionKind)] public string? Definition { get; set; }

        [JsonPropertyName("template")] public DocumentFileTemplate? Template { get; set; }

        [JsonPropertyName("sourceVendor")] public string? SourceVendor { get; set; }

        [JsonPropertyName("licensedTo")] public string? LicensedTo { get; set; }

        [JsonPropertyName("targetDatabaseExpression")] public string? TargetDatabaseExpression { get; set; }

        [JsonPropertyName("databaseContextName")] public string? DatabaseContextName { get; set; }

        [JsonPropertyName("checksum")] public DocumentFileChecksum? Checksum { get; set; }

        [JsonPropertyName("changeset")] public DocumentFileChangeset? Changeset { get; set; }

        [JsonPropertyName("tables")] public List<DocumentFileTable>? Tables { get; set; }

        [JsonPropertyName("lookupTables")] public List<DocumentFileTable>? LookupTables { get; set; }

        [JsonPropertyName("data")] public List<DocumentFileData>? Data { get; set; }

        [JsonPropertyName("changes")] public List<DocumentFileChanges>? Changes { get; set; }
    }

    private sealed class DocumentFileChecksum
    {
        [JsonPropertyName("algorithm")] public int Algorithm { get; set; }

        [JsonPropertyName("rows")] public string? Rows { get; set; }

        [JsonPropertyName("data")] public string? Data { get; set; }

        [JsonPropertyName("partial")] public bool? Partial { get; set; }
    }

    /// <summary>A shared definition file: the definition's content, its kind and its hash.</summary>
    private sealed class DefinitionFile
    {
        [JsonPropertyName("formatVersion")] public int FormatVersion { get; set; }
        [JsonPropertyName("kind")] public string Kind { get; set; } = null!;
        [JsonPropertyName("hash")] public string? Hash { get; set; }
        [JsonPropertyName("template")] public DocumentFileTemplate? Template { get; set; }
        [JsonPropertyName("sourceVendor")] public string? SourceVendor { get; set; }
        [JsonPropertyName("licensedTo")] public string? LicensedTo { get; set; }
        [JsonPropertyName("targetDatabaseExpression")] public string? TargetDatabaseExpression { get; set; }
        [JsonPropertyName("databaseContextName")] public string? DatabaseContextName { get; set; }
        [JsonPropertyName("tables")] public List<DocumentFileTable>? Tables { get; set; }
        [JsonPropertyName("lookupTables")] public List<DocumentFileTable>? LookupTables { get; set; }
    }

    private sealed class DocumentFileChangeset
    {
        [JsonPropertyName("workItem")] public string WorkItem { get; set; } = string.Empty;

        [JsonPropertyName("base")] public DocumentFileBase? Base { get; set; }

        [JsonPropertyName("captured")] public DateTimeOffset? Captured { get; set; }
    }

    private sealed class DocumentFileBase
    {
        [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;

        [JsonPropertyName("version")] public string? Version { get; set; }
    }

    private sealed class DocumentFileChanges
    {
        [JsonPropertyName("id")] public int Id { get; set; }

        [JsonPropertyName("table")] public string? Table { get; set; }

        [JsonPropertyName("columns")] public List<string>? Columns { get; set; }

        [JsonPropertyName("rows")] public List<DocumentFileChange>? Rows { get; set; }

        [JsonPropertyName("xmlSubstitutions")] public Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>? XmlSubstitutions { get; set; }
    }

    private sealed class DocumentFileChange
    {
        [JsonPropertyName("before")] public JsonArray? Before { get; set; }

        [JsonPropertyName("after")] public JsonArray? After { get; set; }
    }

    private sealed class DocumentFileTemplate
    {
        [JsonPropertyName("file")] public string File { get; set; } = string.Empty;

        [JsonPropertyName("version")] public int Version { get; set; }

        [JsonPropertyName("fingerprint")] public string? Fingerprint { get; set; }

        [JsonPropertyName("script")] public JsonObject? Script { get; set; }
    }

    private sealed class DocumentFileTable
    {
        [JsonPropertyName("id")] public int? Id { get; set; }

        [JsonPropertyName("schema")] public string? Schema { get; set; }

        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

        [JsonPropertyName("columns")] public List<DocumentFileColumn>? Columns { get; set; }
    }

    private sealed class DocumentFileColumn
    {
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

        [JsonPropertyName("dataType")] public string? DataType { get; set; }

        [JsonPropertyName("length")] public int? Length { get; set; }

        [JsonPropertyName("precision")] public int? Precision { get; set; }

        [JsonPropertyName("scale")] public int? Scale { get; set; }

        [JsonPropertyName("primaryKey")] public bool? PrimaryKey { get; set; }

        [JsonPropertyName("kind")] public LogicalTypeKind? Kind { get; set; }
    }

    private sealed class DocumentFileData
    {
        [JsonPropertyName("id")] public int Id { get; set; }

        [JsonPropertyName("table")] public string? Table { get; set; }

        [JsonPropertyName("columns")] public List<string>? Columns { get; set; }

        [JsonPropertyName("rows")] public List<JsonArray>? Rows { get; set; }

        [JsonPropertyName("xmlSubstitutions")] public Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>? XmlSubstitutions { get; set; }
    }
}

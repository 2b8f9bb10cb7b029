using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using EldeTia.Database.Exceptions;
using EldeTia.Database.Helper;
using EldeTia.Database.Model;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Services
{
    public static class DataDocumentSerializer
    {
        private const string DefinitionKind = "definition";

        /// <summary>How many verified definitions are held before the cache is emptied.</summary>
        private const int MaxVerifiedDefinitions = 256;

        /// <summary>
        /// The cache is keyed by id and the full definition text and holds the verified hash, so a
        /// changed byte or another id is a miss. It is shared across threads.
        /// </summary>
        private static readonly ConcurrentDictionary<(string, string), string> VerifiedDefinitions = new();

        /// <summary>
        /// Null properties are dropped, which is how optional flags, defaults and the shared
        /// document's nulled fields stay out of the text. The modifier writes table rows as arrays
        /// of values.
        /// </summary>
        private static readonly JsonSerializerOptions WriteOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers = { WriteRowsFromTheDocument }
            }
        };

        /// <summary>
        /// Reading matches property names ignoring case and binds rows to DocumentFileData.Rows,
        /// since these options carry no rows modifier.
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>Writes the format version 2 document text: the portable content and nothing that names the environment.</summary>
        public static string Serialize(DataDocument document)
        {
            ArgumentNullException.ThrowIfNull(document);

            return Format(ToFile(document));
        }

        /// <summary>Writes both texts format 3 needs: the document, pointing at a shared definition, and that definition.</summary>
        /// <param name="document">The data document.</param>
        /// <returns>The two texts and the definition file's id; throws when the document names no shared definition.</returns>
        public static SharedDocumentText SerializeShared(DataDocument document)
        {
            ArgumentNullException.ThrowIfNull(document);

            // The shared definition's id is built from the template name, so a document without
            // one cannot share a definition.
            if (string.IsNullOrWhiteSpace(document.Template))
                throw new InvalidOperationException($"'{document.Category}/{document.Name}' names no template, so it cannot share a definition");
            if (string.IsNullOrWhiteSpace(document.Category))
                throw new InvalidOperationException($"'{document.Name}' names no category, so its shared definition has no folder");

            DocumentFile whole = ToFile(document);
            // Version 4 is used only where the template script has a non-null "when" somewhere.
            // The definition and the document state the same version, and the version is part of
            // the hashed text.
            int version = UsesConditionalLookup(document.TemplateScript) ? DataDocument.CurrentFormatVersion : DataDocument.FirstSharingFormatVersion;
            DefinitionFile definition = new()
            {
                FormatVersion = version,
                Kind = DefinitionKind,
                Template = whole.Template,
                SourceVendor = whole.SourceVendor,
                LicensedTo = whole.LicensedTo,
                TargetDatabaseExpression = whole.TargetDatabaseExpression,
                DatabaseContextName = whole.DatabaseContextName,
                Tables = whole.Tables,
                LookupTables = whole.LookupTables
            };
            // This is hashed before Hash is set, and the stored hash and the id both come from
            // this one value.
            string hash = Hash(definition);

            definition.Hash = hash;
            // The id is built from the template and the hash, so any change to a hashed field
            // gives a new id and a new definition file.
            string id = DefinitionLocation.Id(document.Template, hash);

            // The shared document keeps only its own name, variables, checksum or changeset, and
            // data. Every field nulled here is dropped by WhenWritingNull, and these are the same
            // fields WithDefinition refuses to find beside a reference, so the two lists must
            // change together.
            whole.FormatVersion = version;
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

        /// <summary>Reads a data document of any format version this EldeTia reads;
        /// a format version 3 document names a shared definition, which cannot be read without its
        /// text, so it takes the overload that passes a source for definition text.</summary>
        public static DataDocument Deserialize(string json)
        {
            // Without a source, any document that names a shared definition fails as a missing
            // definition.
            return Deserialize(json, null);
        }

        /// <summary>Reads a data document, resolving a format version 3 document's shared definition through the given source.</summary>
        /// <param name="json">The data document text.</param>
        /// <param name="definitions">Source of definition text, read by relative path; a format version 3 document
        /// naming a definition still takes one that points at none, so a workspace's overlays reject the same documents.</param>
        /// <param name="documentPath">Path of the data document, relative to its workspace, used to say which document
        /// named a definition that could not be read; empty takes it from its own category and name.</param>
        public static DataDocument Deserialize(string json, IDefinitionSource definitions, string documentPath = null)
        {
            ArgumentNullException.ThrowIfNull(json);

            // The version is read on its own first, so an unknown version is refused before the
            // text is bound to any shape.
            int formatVersion = ReadFormatVersion(json);

            switch (formatVersion)
            {
                case 1:
                    {
                        // Version 1 binds straight to the model, with property names matched
                        // ignoring case.
                        return JsonSerializer.Deserialize<DataDocument>(json, ReadOptions)
                            ?? throw new InvalidDataException("The data document is empty");
                    }

                case 2:
                    {
                        return FromFile(ReadFile(json));
                    }

                case DataDocument.FirstSharingFormatVersion:
                    {
                        // A shared definition file states the same version numbers as a document.
                        // Read as a document, it yields an empty document holding only its
                        // version, so reading a folder that holds both does not fail on
                        // definitions.
                        return IsDefinitionFile(json)
                            ? new DataDocument { FormatVersion = formatVersion }
                            : FromFile(WithDefinition(ReadFile(json), definitions, documentPath));
                    }

                case DataDocument.CurrentFormatVersion:
                    {
                        return IsDefinitionFile(json)
                            ? new DataDocument { FormatVersion = formatVersion }
                            : FromInlineOrSharedFile(ReadFile(json), definitions, documentPath);
                    }

                default:
                    throw new InvalidDataException(
                        $"Data document format version {formatVersion} is not supported; " +
                        $"this version of EldeTia reads versions 1 to {DataDocument.CurrentFormatVersion}");
            }
        }

        /// <summary>Reads the shared definition a format version 3 document points at, without reading the whole document.</summary>
        /// <param name="json">The data document text.</param>
        /// <returns>The point naming the definition, or nothing where the document names none.</returns>
        public static DefinitionReference ReadDefinitionReference(string json)
        {
            ArgumentNullException.ThrowIfNull(json);

            using JsonDocument doc = JsonDocument.Parse(json);

            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            // Anything that is not a reference from a version that may share gives null rather
            // than an error; only text that is not JSON throws, from Parse.
            if (!doc.RootElement.TryGetProperty("formatVersion", out JsonElement version) ||
                !TryGetInt32(version, out int formatVersion) ||
                !DataDocument.MayShareDefinition(formatVersion))
                return null;

            if (!doc.RootElement.TryGetProperty("definition", out JsonElement element) ||
                element.ValueKind != JsonValueKind.String)
                return null;

            string id = element.GetString();

            if (id == null || !DefinitionLocation.IsValidId(id))
                return null;

            if (!doc.RootElement.TryGetProperty("category", out JsonElement categoryElement) ||
                categoryElement.ValueKind != JsonValueKind.String)
                return null;

            string category = categoryElement.GetString();

            if (category == null || category.Length == 0)
                return null;

            return new DefinitionReference(category, id);
        }

        /// <summary>Checks a definition's bytes against its hash and the definition it is filed under, returning the hash on success.</summary>
        /// <param name="text">The definition file text.</param>
        /// <param name="definitionId">Id of the definition.</param>
        /// <param name="location">Where the text was read from, used in any error.</param>
        public static string VerifyDefinition(string text, string definitionId, string location)
        {
            ArgumentNullException.ThrowIfNull(text);

            // A text already verified under this id returns its stored hash without being parsed.
            // Otherwise ReadDefinition runs every check and throws on any failure, and the hash
            // returned equals the one it checked.
            return VerifiedDefinitions.TryGetValue((definitionId, text), out string hash)
                ? hash
                : Hash(ReadDefinition(text, definitionId, location));
        }

        /// <summary>Reports whether the text is a definition file, read from its kind element without reading the whole file.</summary>
        private static bool IsDefinitionFile(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);

            // The kind is matched against the same word SerializeShared writes, ignoring case.
            return doc.RootElement.TryGetProperty("kind", out JsonElement element) &&
                element.ValueKind == JsonValueKind.String &&
                string.Equals(element.GetString(), "definition", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Returns a format version 4 document, resolving shared definition text where it points at one.</summary>
        private static DataDocument FromInlineOrSharedFile(DocumentFile file, IDefinitionSource definitions, string documentPath)
        {
            // Only a null name means an inline definition. An empty or blank name still goes to
            // WithDefinition, which refuses it.
            return file.Definition == null
                ? FromFile(file)
                : FromFile(WithDefinition(file, definitions, documentPath));
        }

        /// <summary>Deserializes the wire-shared document file.</summary>
        private static DocumentFile ReadFile(string json)
        {
            return JsonSerializer.Deserialize<DocumentFile>(json, ReadOptions)
                ?? throw new InvalidDataException("The data document is empty");
        }

        /// <summary>Formats a file with one table per line and without line comments, per the format-version-2 text rules.</summary>
        private static string Format(object file)
        {
            // Files are serialized by runtime type, so a DefinitionFile and a DocumentFile each
            // write their own properties.
            return DataDocumentJsonFormatter.Format(JsonSerializer.SerializeToUtf8Bytes(file, file.GetType(), WriteOptions));
        }

        /// <summary>Computes the hash of a definition's own bytes, its hash and licence elements reading empty while being computed.</summary>
        private static string Hash(DefinitionFile definition)
        {
            string hash = definition.Hash;
            string licence = definition.LicensedTo;

            // The hash and licence are cleared so neither feeds the hash: a definition cannot
            // contain its own hash, and documents that differ only in licensee get the same
            // definition id.
            definition.Hash = null;
            definition.LicensedTo = null;

            try
            {
                // Hashed from LF-normalized UTF-8, so the same text hashes alike wherever its bytes were produced or committed.
                string text = Format(definition).Replace("\r\n", "\n", StringComparison.Ordinal);

                // The hash is SHA-256 written as 64 lowercase hex digits. The check in
                // ReadDefinition ignores case, so a hash filed in upper case still matches.
                return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
            }
            finally
            {
                // These are restored in finally so the caller's definition is unchanged even when
                // formatting throws. SerializeShared writes both fields afterwards, and
                // WithDefinition merges the licence from the definition ReadDefinition returns.
                definition.Hash = hash;
                definition.LicensedTo = licence;
            }
        }

        /// <summary>Reads the shared definition a format version 3 file points at and fills it in, checking that nothing else is named alongside.</summary>
        /// <param name="file">The format version 3 file, naming a definition and carrying no template or content of its own.</param>
        /// <param name="definitions">Source of definition text, read by relative path.</param>
        /// <param name="documentPath">Path of the data document, used to say which document named the definition.</param>
        /// <returns>The file, with its definition merged in.</returns>
        private static DocumentFile WithDefinition(DocumentFile file, IDefinitionSource definitions, string documentPath)
        {
            // Errors name the document by its path when one is given, and by category/name
            // otherwise.
            string who = documentPath != null ? $"'{documentPath}'" : $"'{file.Category}/{file.Name}'";

            if (string.IsNullOrWhiteSpace(file.Definition))
                throw new InvalidDataException($"The data document {who} has format version {DataDocument.SharedDefinitionFormatVersion} but names no shared definition");

            string id = file.Definition;

            if (!DefinitionLocation.IsValidId(id))
                throw new InvalidDataException($"The data document {who} names shared definition '{id}', which is not a definition id");

            // Every definition field found beside the reference is collected, so one error names
            // them all. These are the fields SerializeShared nulls.
            List<string> stowaways = [];

            if (file.Template != null) stowaways.Add("template");
            if (file.SourceVendor != null) stowaways.Add("sourceVendor");
            if (file.LicensedTo != null) stowaways.Add("licensedTo");
            if (file.TargetDatabaseExpression != null) stowaways.Add("targetDatabaseExpression");
            if (file.DatabaseContextName != null) stowaways.Add("databaseContextName");
            if (file.Tables != null) stowaways.Add("tables");
            if (file.LookupTables != null) stowaways.Add("lookupTables");

            if (stowaways.Count > 0)
                throw new InvalidDataException($"The data document {who} points at shared definition '{id}' but also carries {string.Join(", ", stowaways)}, which belong in the definition");

            if (string.IsNullOrWhiteSpace(file.Category))
                throw new InvalidDataException($"The data document {who} points at shared definition '{id}' but names no category, which its definition's folder is named after");

            List<string> checked_ = [];
            // With no source, resolved stays null and the document fails as a missing definition.
            // checked_ gathers the places the source tried, for that error.
            DefinitionText resolved = definitions?.Find(file.Category, id, checked_);

            if (resolved == null)
                throw DataDefinitionException.Missing(who, id, DefinitionLocation.RelativeFile(file.Category, id), checked_);

            // The text is verified against the id before any field is merged, and errors name
            // where the source read it.
            DefinitionFile definition = ReadDefinition(resolved.Text, id, resolved.Location);

            // This fills exactly the fields found null above, so nothing the document carried is
            // overwritten.
            file.Template = definition.Template;
            file.SourceVendor = definition.SourceVendor;
            file.LicensedTo = definition.LicensedTo;
            file.TargetDatabaseExpression = definition.TargetDatabaseExpression;
            file.DatabaseContextName = definition.DatabaseContextName;
            file.Tables = definition.Tables;
            file.LookupTables = definition.LookupTables;

            return file;
        }

        /// <summary>Reads a definition file, checking its hash and that it is the definition it is filed under.</summary>
        /// <param name="text">The definition file text.</param>
        /// <param name="definitionId">Id of the definition, which its filename and its template's name each decode to.</param>
        /// <param name="location">Where the text was read from, used in any error.</param>
        /// <returns>The definition, verified.</returns>
        private static DefinitionFile ReadDefinition(string text, string definitionId, string location)
        {
            // Verified definitions are keyed by id and text: a text whose bytes are unchanged is hashed once.
            if (VerifiedDefinitions.ContainsKey((definitionId, text)))
                return JsonSerializer.Deserialize<DefinitionFile>(text, ReadOptions)
                    ?? throw new InvalidOperationException($"Verified definition '{definitionId}' read as nothing");

            DefinitionFile definition;

            try
            {
                // Only the root's shape and version are checked here. The parsed document is
                // disposed before the typed read below parses the text again.
                using (JsonDocument contents = JsonDocument.Parse(text))
                {
                    JsonElement root = contents.RootElement;

                    if (root.ValueKind != JsonValueKind.Object)
                        throw DataDefinitionException.Unreadable(definitionId, location, "it is not a JSON object");

                    if (!root.TryGetProperty("formatVersion", out JsonElement version) || !TryGetInt32(version, out int formatVersion))
                        throw DataDefinitionException.Unreadable(definitionId, location, "it states no format version");

                    if (!DataDocument.MayShareDefinition(formatVersion))
                        throw DataDefinitionException.UnsupportedVersion(definitionId, location, formatVersion, DataDocument.CurrentFormatVersion);
                }

                definition = JsonSerializer.Deserialize<DefinitionFile>(text, ReadOptions);
            }
            catch (JsonException error)
            {
                // This catches a JsonException from the shape check and from binding, such as a
                // value of the wrong type, and keeps it as the inner error.
                throw DataDefinitionException.Unreadable(definitionId, location, $"it is not valid JSON ({error.Message})", error);
            }

            if (definition == null)
                throw DataDefinitionException.Unreadable(definitionId, location, "it is empty");

            if (!string.Equals(definition.Kind, "definition", StringComparison.OrdinalIgnoreCase))
                throw DataDefinitionException.Unreadable(definitionId, location, $"its kind is '{definition.Kind}', not 'definition'");

            // The template file name is required because the id check below decodes the id from
            // it.
            if (definition.Template is not { File.Length: > 0 })
                throw DataDefinitionException.Unreadable(definitionId, location, "it names no template");

            string hash = Hash(definition);

            if (!string.Equals(definition.Hash, hash, StringComparison.OrdinalIgnoreCase))
                throw DataDefinitionException.HashMismatch(definitionId, location);

            // The id must decode from this file's own template and hash, so a valid definition
            // filed under another definition's id is refused.
            string decodedId = DefinitionLocation.Id(definition.Template.File, hash);

            if (!string.Equals(decodedId, definitionId, StringComparison.OrdinalIgnoreCase))
            {
                // The part before the last dot, where that dot is above position 0, is compared
                // with the template's name. For "a.b.c" that part is "a.b"; an id with no dot, or
                // only a leading dot, is compared whole. A match means the same template with
                // other content, otherwise another template.
                string template = definitionId.LastIndexOf('.') is > 0 and var dot ? definitionId[..dot] : definitionId;
                string templateKey = DefinitionLocation.TemplateName(definition.Template.File);

                throw string.Equals(template, templateKey, StringComparison.OrdinalIgnoreCase)
                    ? DataDefinitionException.NotThisDefinition(definitionId, location, decodedId)
                    : DataDefinitionException.WrongTemplate(definitionId, location, definition.Template.File);
            }

            // Once the cache holds 256 entries it is emptied whole rather than dropping one entry,
            // and later texts are then verified afresh. Each key holds a full definition text, so
            // this limit bounds what the cache keeps.
            if (VerifiedDefinitions.Count >= MaxVerifiedDefinitions)
                VerifiedDefinitions.Clear();

            VerifiedDefinitions[(definitionId, text)] = hash;

            return definition;
        }

        /// <summary>Reads the format version before the document body, holding unknown versions to a clear refusal.</summary>
        private static int ReadFormatVersion(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("A data document must be a JSON object");

            // The property name is matched exactly. Where it is absent, not a number, or not a
            // 32-bit integer, the document reads as version 1.
            return doc.RootElement.TryGetProperty("formatVersion", out JsonElement element) &&
                   TryGetInt32(element, out int value)
                ? value
                : 1;
        }

        /// <summary>Reads a JSON number as an integer, refusing text that only looks numeric.</summary>
        private static bool TryGetInt32(JsonElement element, out int value)
        {
            value = 0;

            // A string such as "3", a fraction, or a number beyond Int32 is refused. value is set
            // first because the && may skip TryGetInt32.
            return element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value);
        }

        /// <summary>
        /// This searches the whole script, objects and arrays at any depth, for a property named
        /// exactly "when" with a non-null value. A null script gives false.
        /// </summary>
        private static bool UsesConditionalLookup(JsonNode node)
        {
            return node switch
            {
                JsonObject obj => obj.Any(property => (property.Key == "when" && property.Value != null) || UsesConditionalLookup(property.Value)),
                JsonArray array => array.Any(UsesConditionalLookup),
                _ => false
            };
        }

        private static DocumentFile ToFile(DataDocument document)
        {
            bool changeset = document.Operation == DataDocumentOperation.Changeset;
            DocumentFile file = new()
            {
                FormatVersion = UsesConditionalLookup(document.TemplateScript) ? DataDocument.CurrentFormatVersion : 2,
                Operation = document.Operation == DataDocumentOperation.Sync ? null : OperationName(document.Operation),
                Reversal = document.Reversal ? true : null,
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
                Checksum = changeset ? null : ToChecksumBlock(document.Checksum),
                Changeset = changeset ? ToChangesetBlock(document) : null,
                Tables = document.Tables.Select(ToTableDefinition).ToList(),
                LookupTables = document.LookupSchemas is { Count: > 0 }
                    ? document.LookupSchemas.Select(ToLookupDefinition).ToList()
                    : null,
                Data = changeset ? null : document.Tables.Select(ToTableData).ToList(),
                Changes = changeset ? document.Tables.Select(ToTableChanges).ToList() : null
            };

            return file;
        }

        /// <summary>Writes the checksum block; null where the checksum says nothing.</summary>
        private static DocumentFileChecksum ToChecksumBlock(DataDocumentChecksum checksum)
        {
            return checksum == null
                ? null
                : new DocumentFileChecksum
                {
                    Algorithm = checksum.Algorithm,
                    Rows = checksum.RowsHash,
                    Data = checksum.Data,
                    Partial = checksum.Partial ? true : null
                };
        }

        /// <summary>Reads the checksum block; null where there is no checksum.</summary>
        private static DataDocumentChecksum ReadChecksum(DocumentFileChecksum checksum)
        {
            return checksum == null
                ? null
                : new DataDocumentChecksum
                {
                    Algorithm = checksum.Algorithm,
                    RowsHash = checksum.Rows,
                    Data = checksum.Data,
                    Partial = checksum.Partial ?? false
                };
        }

        /// <summary>Writes a changeset's own block: the work item, what the document bases on, and when it was captured.</summary>
        private static DocumentFileChangeset ToChangesetBlock(DataDocument document)
        {
            // A changeset document must carry its changeset; without one, nothing is written.
            DataDocumentChangeset changeset = document.Changeset
                ?? throw new InvalidOperationException($"The changeset for '{document.Category}/{document.Name}' does not name its work item");

            return new DocumentFileChangeset
            {
                WorkItem = changeset.WorkItem,
                Base = new DocumentFileBase { Kind = changeset.BaseKind, Version = changeset.BaseVersion },
                Captured = changeset.Captured
            };
        }

        /// <summary>Writes a table's captured changes, with one array of its columns read once and one array of values per change.</summary>
        private static DocumentFileChanges ToTableChanges(DataDocumentTable table)
        {
            // The columns written are the table's column keys, and ToChanges reads the values back
            // against that table's keys.
            List<string> columns = (table.Columns ?? []).Keys.ToList();

            return new DocumentFileChanges
            {
                Id = table.Id,
                Table = table.Name,
                Columns = columns,
                Rows = (table.Changes ?? [])
                    .Select(change => new DocumentFileChange
                    {
                        Before = change.Before == null ? null : ToValues(change.Before, columns),
                        After = change.After == null ? null : ToValues(change.After, columns)
                    })
                    .ToList(),
                XmlSubstitutions = table.XmlSubstitutions
            };
        }

        /// <summary>Reads a table's columns from a row as values in a changes block's order, missing columns reading null.</summary>
        private static JsonArray ToValues(JsonObject row, List<string> columns)
        {
            // DeepClone is needed because a JsonNode can have only one parent, and adding the
            // row's own node to this array would throw. A missing column reads null, keeping every
            // value in its column's slot.
            return new JsonArray(columns.Select(column => row.TryGetPropertyValue(column, out JsonNode value) ? value?.DeepClone() : null).ToArray());
        }

        private static DocumentFileTable ToTableDefinition(DataDocumentTable table)
        {
            DocumentFileTable definition = new()
            {
                Id = table.Id,
                Schema = table.Schema,
                Name = table.Name,
                Columns = []
            };

            definition.Columns.AddRange((table.Columns ?? []).Select(column => new DocumentFileColumn
            {
                Name = column.Key,
                DataType = column.Value.DataType,
                Length = column.Value.Length,
                Precision = column.Value.Precision,
                Scale = column.Value.Scale,
                PrimaryKey = column.Value.PrimaryKey ? true : null,
                Kind = column.Value.Kind
            }));
            // Schema-only columns are written without a kind, after the data columns. On reading,
            // whether a column has a kind is what tells the two apart.
            definition.Columns.AddRange((table.SchemaOnlyColumns ?? []).Select(ToColumnDefinition));

            return definition;
        }

        private static DocumentFileTable ToLookupDefinition(DataDocumentSchemaTable lookup)
        {
            return new DocumentFileTable
            {
                Schema = lookup.Schema,
                Name = lookup.Name,
                Columns = lookup.Columns.Select(ToColumnDefinition).ToList()
            };
        }

        /// <summary>Writes a schema-bearing column without a kind: only a target column names one.</summary>
        private static DocumentFileColumn ToColumnDefinition(DataDocumentSchemaColumn column)
        {
            return new DocumentFileColumn
            {
                Name = column.Name,
                DataType = column.DataType,
                Length = column.Length > 0 ? column.Length : null,
                Precision = column.Precision > 0 ? column.Precision : null,
                Scale = column.Scale > 0 ? column.Scale : null,
                PrimaryKey = column.PrimaryKey ? true : null
            };
        }

        private static DocumentFileData ToTableData(DataDocumentTable table)
        {
            List<string> columns = (table.Columns ?? []).Keys.ToList();

            return new DocumentFileData
            {
                Id = table.Id,
                Table = table.Name,
                Columns = columns,
                WrittenRows = new DocumentRows(table.Rows, columns),
                XmlSubstitutions = table.XmlSubstitutions
            };
        }

        /// <summary>Replaces the rows property of <c>DocumentFileData</c> with one written from the document's own rows as value arrays.</summary>
        /// <param name="typeInfo">The type being serialized, probed once per type.</param>
        private static void WriteRowsFromTheDocument(JsonTypeInfo typeInfo)
        {
            if (typeInfo.Type != typeof(DocumentFileData))
                return;

            for (int i = 0; i < typeInfo.Properties.Count; i++)
                if (typeInfo.Properties[i].Name != "rows")
                    continue;
                else
                {
                    // This swaps the "rows" property, matched by its JSON name, for one that reads
                    // WrittenRows through DocumentRowsConverter. The List<JsonArray> Rows property
                    // serves reading only, since ReadOptions carries no modifier.
                    JsonPropertyInfo rows = typeInfo.CreateJsonPropertyInfo(typeof(DocumentRows), "rows");

                    rows.Get = data => ((DocumentFileData)data).WrittenRows;
                    // A null WrittenRows leaves rows out of the text, as WhenWritingNull does for
                    // the other properties.
                    rows.ShouldSerialize = static (_, value) => value != null;
                    rows.CustomConverter = new DocumentRowsConverter();
                    typeInfo.Properties[i] = rows;

                    return;
                }

            // This is reached only when no property is named "rows". Renaming it therefore fails
            // on the first write, instead of Rows being null on write and left out of the text.
            throw new InvalidOperationException("A data document's table data has no rows to write");
        }

        private static DataDocument FromFile(DocumentFile file)
        {
            // A missing template reads as an empty file name and version 0, and missing variables
            // read as an empty map.
            DataDocument document = new()
            {
                FormatVersion = file.FormatVersion,
                Operation = ReadOperation(file.Operation),
                Reversal = file.Reversal ?? false,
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
                Variables = file.Variables ?? [],
                LookupSchemas = file.LookupTables is { Count: > 0 }
                    ? file.LookupTables.Select(ToLookupSchema).ToList()
                    : null
            };

            bool changeset = document.Operation == DataDocumentOperation.Changeset;

            if (changeset)
            {
                // Data and changes never mix. A changeset needs its block, since ReadChangeset
                // refuses a missing one, and any other operation must carry neither changes nor a
                // changeset block.
                if (file.Data != null)
                    throw new InvalidDataException("A changeset holds its rows as changes, not as data");

                document.Changeset = ReadChangeset(file.Changeset);
            }
            else if (file.Changes != null || file.Changeset != null)
            {
                throw new InvalidDataException("Only a changeset holds changes or a changeset block");
            }

            // A changeset's tables come from its changes entries, which carry columns and
            // substitutions but no rows, so ToTable builds their columns the same way as for data.
            // Their values are added by ToChanges.
            IEnumerable<DocumentFileData> dataEntries = changeset
                ? (file.Changes ?? []).Select(changes => new DocumentFileData
                {
                    Id = changes.Id,
                    Table = changes.Table,
                    Columns = changes.Columns,
                    XmlSubstitutions = changes.XmlSubstitutions
                })
                : file.Data ?? [];

            // Captured changes are keyed by table id; a later entry for the same id is passed over.
            Dictionary<int, DocumentFileChanges> changesById = [];

            foreach (DocumentFileChanges captured in file.Changes ?? [])
            {
                changesById.TryAdd(captured.Id, captured);
            }

            // A table's data travels under the table's id, which the definitions already carry, so neither repeats the other.
            Dictionary<int, DocumentFileData> dataById = [];

            // For a changeset these entries come from the same changes list, so a repeated table
            // id is refused here even though changesById kept the first.
            foreach (DocumentFileData data in dataEntries)
            {
                if (!dataById.TryAdd(data.Id, data))
                    throw new InvalidDataException($"The data document has more than one data entry for table id {data.Id}");
            }

            // Tables are matched by id, never by name or position, so renderings that differ in table order read alike.
            HashSet<int> definedIds = [];

            foreach (DocumentFileTable definition in file.Tables ?? [])
            {
                // Table ids are nullable in the file so a missing id is refused rather than read
                // as 0.
                if (definition.Id is not int id)
                    throw new InvalidDataException($"Table '{Label(definition.Schema, definition.Name)}' has no id");

                if (!definedIds.Add(id))
                    throw new InvalidDataException($"The data document defines table id {id} more than once");

                DataDocumentTable table = ToTable(definition, id, dataById.GetValueOrDefault(id));

                if (changeset)
                    table.Changes = ToChanges(table, changesById.GetValueOrDefault(id));

                document.Tables.Add(table);
            }

            // Rows keyed by tables with no definition have no columns to read their values against: a document defines what it carries.
            foreach (int dataId in dataById.Keys.Where(id => !definedIds.Contains(id)))
                throw new InvalidDataException($"The data document has data for table id {dataId} but no definition of that table");

            // This runs after every table is built, and only where a script was filed and it
            // yields a template.
            if (document.TemplateScript is { } surface)
            {
                DataTemplate classified = UnscriptedColumns.FromSurface(surface);

                if (classified != null)
                    UnscriptedColumns.Strip(document, classified);
            }

            return document;
        }

        private static DataDocumentTable ToTable(DocumentFileTable definition, int id, DocumentFileData data)
        {
            string tableLabel = Label(definition.Schema, definition.Name);
            // Names are compared ordinally, so columns that differ only in case are distinct.
            Dictionary<string, DocumentFileColumn> definedColumns = new(StringComparer.Ordinal);

            foreach (DocumentFileColumn column in definition.Columns ?? [])
            {
                if (!definedColumns.TryAdd(column.Name, column))
                    throw new InvalidDataException($"Table '{tableLabel}' defines column '{column.Name}' more than once");
            }

            // Without a data entry, or with one listing no columns, the columns are the
            // definition's kinded columns in definition order. The table then has those columns
            // and no rows.
            List<string> columnNames = data?.Columns ?? (definition.Columns ?? []).Where(c => c.Kind != null).Select(c => c.Name).ToList();

            DataDocumentTable table = new()
            {
                Id = id,
                Schema = definition.Schema,
                Name = definition.Name,
                Columns = [],
                XmlSubstitutions = data?.XmlSubstitutions
            };

            foreach (string columnName in columnNames)
            {
                // Every data column must be defined with a kind, and every kinded column must be
                // listed in the data (checked below). A kind marks exactly the columns whose
                // values are carried.
                if (!definedColumns.TryGetValue(columnName, out DocumentFileColumn column) || column.Kind is not { } kind)
                    throw new InvalidDataException($"Table '{tableLabel}' has data for column '{columnName}' but no definition of it with a kind");

                if (!table.Columns.TryAdd(columnName, new LogicalColumnType
                    {
                        Kind = kind,
                        DataType = column.DataType,
                        Length = column.Length,
                        Precision = column.Precision,
                        Scale = column.Scale,
                        PrimaryKey = column.PrimaryKey ?? false
                    }))
                    throw new InvalidDataException($"Table '{tableLabel}' lists column '{columnName}' more than once in its data");
            }

            List<DataDocumentSchemaColumn> schemaOnly = [];

            foreach (DocumentFileColumn column in definition.Columns ?? [])
            {
                if (table.Columns.ContainsKey(column.Name))
                    continue;

                if (column.Kind != null)
                    throw new InvalidDataException($"Table '{tableLabel}' defines column '{column.Name}' with a kind, but its data does not list the column");

                // A column without a kind is schema-only and must name a data type, which
                // ToSchemaColumn checks.
                schemaOnly.Add(ToSchemaColumn(column, tableLabel));
            }

            // An empty list is stored as null, so a table with no schema-only columns writes none.
            table.SchemaOnlyColumns = schemaOnly.Count > 0 ? schemaOnly : null;

            int rowNumber = 0;

            foreach (JsonArray values in data?.Rows ?? [])
            {
                rowNumber++;
                table.Rows.Add(ToRow(values, columnNames, tableLabel, $"row {rowNumber}"));
            }

            return table;
        }

        /// <summary>Reads a row's column values, which the file gives as an array in its data's own column order, back as an object.</summary>
        private static JsonObject ToRow(JsonArray values, List<string> columns, string label, string rowLabel)
        {
            // Values are positional, so a count mismatch would shift every later column and is
            // refused. Row numbers count from 1 in errors.
            if (values.Count != columns.Count)
                throw new InvalidDataException($"Table '{label}' {rowLabel} has {values.Count} values for {columns.Count} columns");

            JsonObject row = [];

            for (int i = 0; i < columns.Count; i++)
                row[columns[i]] = values[i]?.DeepClone();

            return row;
        }

        /// <summary>Reads a changeset's own block, refusing one that names nothing to apply against or to retire.</summary>
        private static DataDocumentChangeset ReadChangeset(DocumentFileChangeset block)
        {
            if (block == null || string.IsNullOrWhiteSpace(block.WorkItem))
                throw new InvalidDataException("A changeset must name the work item it belongs to");

            return new DataDocumentChangeset
            {
                WorkItem = block.WorkItem,
                BaseKind = block.Base?.Kind ?? DataDocumentChangeset.DocumentBase,
                BaseVersion = block.Base?.Version,
                Captured = block.Captured
            };
        }

        /// <summary>Reads a table's captured changes, each change's values an array in the table's columns order like a row above.</summary>
        private static List<DataDocumentChange> ToChanges(DataDocumentTable table, DocumentFileChanges changes)
        {
            string tableLabel = Label(table.Schema, table.Name);
            List<string> columnNames = (table.Columns ?? []).Keys.ToList();
            List<DataDocumentChange> result = [];
            int changeNumber = 0;

            foreach (DocumentFileChange captured in changes?.Rows ?? [])
            {
                changeNumber++;

                // A change with neither image is refused, and a table with no changes entry gets
                // an empty list.
                if (captured.Before == null && captured.After == null)
                    throw new InvalidDataException($"Table '{tableLabel}' change {changeNumber} has neither a before nor an after");

                result.Add(new DataDocumentChange
                {
                    Before = captured.Before == null ? null : ToRow(captured.Before, columnNames, tableLabel, $"change {changeNumber} before"),
                    After = captured.After == null ? null : ToRow(captured.After, columnNames, tableLabel, $"change {changeNumber} after")
                });
            }

            return result;
        }

        private static DataDocumentSchemaTable ToLookupSchema(DocumentFileTable lookup)
        {
            string label = Label(lookup.Schema, lookup.Name);

            return new DataDocumentSchemaTable
            {
                Schema = lookup.Schema,
                Name = lookup.Name,
                Columns = (lookup.Columns ?? []).Select(column => ToSchemaColumn(column, label)).ToList()
            };
        }

        private static DataDocumentSchemaColumn ToSchemaColumn(DocumentFileColumn column, string tableLabel)
        {
            if (string.IsNullOrEmpty(column.DataType))
                throw new InvalidDataException($"Table '{tableLabel}' defines column '{column.Name}' with neither a kind nor a data type");

            return new DataDocumentSchemaColumn
            {
                Name = column.Name,
                DataType = column.DataType,
                Length = column.Length ?? 0,
                Precision = column.Precision ?? 0,
                Scale = column.Scale ?? 0,
                PrimaryKey = column.PrimaryKey ?? false
            };
        }

        private static string Label(string schema, string name)
        {
            // For example, schema "dbo" and name "Orders" give "dbo.Orders", and no schema gives
            // "Orders".
            return string.IsNullOrEmpty(schema) ? name : $"{schema}.{name}";
        }

        private static string OperationName(DataDocumentOperation operation)
        {
            return operation.ToString().ToLowerInvariant();
        }

        private static DataDocumentOperation ReadOperation(string operation)
        {
            if (operation == null)
                return DataDocumentOperation.Sync;

            foreach (DataDocumentOperation candidate in Enum.GetValues<DataDocumentOperation>())
            {
                // The operation is matched ignoring case against the lowercased enum names, so
                // "Changeset" matches Changeset.
                if (string.Equals(operation, OperationName(candidate), StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }

            throw new InvalidDataException($"The data document states an unknown operation '{operation}'; expected one of: {string.Join(", ", Enum.GetValues<DataDocumentOperation>().Select(OperationName))}");
        }

        /// <summary>One data document file: its own name, variables and data, with the definition inline or named as a shared one.</summary>
        private sealed class DocumentFile
        {
            [JsonPropertyName("formatVersion")]
            public int FormatVersion { get; set; }

            [JsonPropertyName("operation")]
            public string Operation { get; set; }

            [JsonPropertyName("reversal")]
            public bool? Reversal { get; set; }

            /// <summary>
            /// Category and name default to empty, so a file without them reads "" rather than
            /// null.
            /// </summary>
            [JsonPropertyName("category")]
            public string Category { get; set; } = string.Empty;

            [JsonPropertyName("name")]
            public string Name { get; set; } = string.Empty;

            [JsonPropertyName("variables")]
            public Dictionary<string, string> Variables { get; set; }

            [JsonPropertyName("definition")]
            public string Definition { get; set; }

            [JsonPropertyName("template")]
            public DocumentFileTemplate Template { get; set; }

            [JsonPropertyName("sourceVendor")]
            public string SourceVendor { get; set; }

            [JsonPropertyName("licensedTo")]
            public string LicensedTo { get; set; }

            [JsonPropertyName("targetDatabaseExpression")]
            public string TargetDatabaseExpression { get; set; }

            [JsonPropertyName("databaseContextName")]
            public string DatabaseContextName { get; set; }

            [JsonPropertyName("checksum")]
            public DocumentFileChecksum Checksum { get; set; }

            [JsonPropertyName("changeset")]
            public DocumentFileChangeset Changeset { get; set; }

            [JsonPropertyName("tables")]
            public List<DocumentFileTable> Tables { get; set; }

            [JsonPropertyName("lookupTables")]
            public List<DocumentFileTable> LookupTables { get; set; }

            [JsonPropertyName("data")]
            public List<DocumentFileData> Data { get; set; }

            [JsonPropertyName("changes")]
            public List<DocumentFileChanges> Changes { get; set; }
        }

        /// <summary>The file shape's checksum block: one object holding the scheme and the two hashes, the partial mark only when set.</summary>
        private sealed class DocumentFileChecksum
        {
            [JsonPropertyName("algorithm")]
            public int Algorithm { get; set; }

            [JsonPropertyName("rows")]
            public string Rows { get; set; }

            [JsonPropertyName("data")]
            public string Data { get; set; }

            [JsonPropertyName("partial")]
            public bool? Partial { get; set; }
        }

        /// <summary>One shared definition's file: the template's portable description and every table's definition, read once for each document sharing it.</summary>
        private sealed class DefinitionFile
        {
            [JsonPropertyName("formatVersion")]
            public int FormatVersion { get; set; }

            /// <summary>Always "definition": separates this file from a data document, which no directory or suffix can here.</summary>
            [JsonPropertyName("kind")]
            public string Kind { get; set; }

            /// <summary>Hash of the other fields exactly as filed, which is part of the definition's id.</summary>
            [JsonPropertyName("hash")]
            public string Hash { get; set; }

            [JsonPropertyName("template")]
            public DocumentFileTemplate Template { get; set; }

            [JsonPropertyName("sourceVendor")]
            public string SourceVendor { get; set; }

            [JsonPropertyName("licensedTo")]
            public string LicensedTo { get; set; }

            [JsonPropertyName("targetDatabaseExpression")]
            public string TargetDatabaseExpression { get; set; }

            [JsonPropertyName("databaseContextName")]
            public string DatabaseContextName { get; set; }

            [JsonPropertyName("tables")]
            public List<DocumentFileTable> Tables { get; set; }

            [JsonPropertyName("lookupTables")]
            public List<DocumentFileTable> LookupTables { get; set; }
        }

        /// <summary>The file shape's changeset block: the work item, what the export bases on, and the instant a pending one began.</summary>
        private sealed class DocumentFileChangeset
        {
            [JsonPropertyName("workItem")]
            public string WorkItem { get; set; } = string.Empty;

            [JsonPropertyName("base")]
            public DocumentFileBase Base { get; set; }

            [JsonPropertyName("captured")]
            public DateTimeOffset? Captured { get; set; }
        }

        /// <summary>The file shape of what the export's base document named: its template's version or its own name.</summary>
        private sealed class DocumentFileBase
        {
            [JsonPropertyName("kind")]
            public string Kind { get; set; } = string.Empty;

            [JsonPropertyName("version")]
            public string Version { get; set; }
        }

        /// <summary>One table's captured changes: column names once, then only each changed row's values in that array's order.</summary>
        private sealed class DocumentFileChanges
        {
            [JsonPropertyName("id")]
            public int Id { get; set; }

            [JsonPropertyName("table")]
            public string Table { get; set; }

            [JsonPropertyName("columns")]
            public List<string> Columns { get; set; }

            [JsonPropertyName("rows")]
            public List<DocumentFileChange> Rows { get; set; }

            [JsonPropertyName("xmlSubstitutions")]
            public Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>> XmlSubstitutions { get; set; }
        }

        /// <summary>One captured row change's two images in the changes block's columns order; either may be absent for one side of an insert or a delete.</summary>
        private sealed class DocumentFileChange
        {
            [JsonPropertyName("before")]
            public JsonArray Before { get; set; }

            [JsonPropertyName("after")]
            public JsonArray After { get; set; }
        }

        /// <summary>The file shape of the template's hash of its structural records, and its verbatim form where it filed one.</summary>
        private sealed class DocumentFileTemplate
        {
            [JsonPropertyName("file")]
            public string File { get; set; } = string.Empty;

            [JsonPropertyName("version")]
            public int Version { get; set; }

            [JsonPropertyName("fingerprint")]
            public string Fingerprint { get; set; }

            /// <summary>The template structure verbatim; null where the document filed none.</summary>
            [JsonPropertyName("script")]
            public JsonObject Script { get; set; }
        }

        private sealed class DocumentFileTable
        {
            /// <summary>
            /// The id is nullable so FromFile can tell a missing id from 0; lookup tables are
            /// written without one.
            /// </summary>
            [JsonPropertyName("id")]
            public int? Id { get; set; }

            [JsonPropertyName("schema")]
            public string Schema { get; set; }

            [JsonPropertyName("name")]
            public string Name { get; set; } = string.Empty;

            [JsonPropertyName("columns")]
            public List<DocumentFileColumn> Columns { get; set; }
        }

        private sealed class DocumentFileColumn
        {
            [JsonPropertyName("name")]
            public string Name { get; set; } = string.Empty;

            [JsonPropertyName("dataType")]
            public string DataType { get; set; }

            [JsonPropertyName("length")]
            public int? Length { get; set; }

            [JsonPropertyName("precision")]
            public int? Precision { get; set; }

            [JsonPropertyName("scale")]
            public int? Scale { get; set; }

            [JsonPropertyName("primaryKey")]
            public bool? PrimaryKey { get; set; }

            /// <summary>The column's logical kind, set only on a column whose values the table's data carries.</summary>
            [JsonPropertyName("kind")]
            public LogicalTypeKind? Kind { get; set; }
        }

        /// <summary>One table's rows: column names once, then each row's values in that array's order.</summary>
        private sealed class DocumentFileData
        {
            /// <summary>
            /// The id is not nullable, so a data or changes entry without one reads as 0. It then
            /// matches the table with id 0, or is refused as having no definition.
            /// </summary>
            [JsonPropertyName("id")]
            public int Id { get; set; }

            [JsonPropertyName("table")]
            public string Table { get; set; }

            [JsonPropertyName("columns")]
            public List<string> Columns { get; set; }

            [JsonPropertyName("xmlSubstitutions")]
            public Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>> XmlSubstitutions { get; set; }

            /// <summary>
            /// The serializer ignores this property itself; the rows modifier writes it under
            /// "rows".
            /// </summary>
            [JsonIgnore]
            public DocumentRows WrittenRows { get; init; }

            /// <summary>Read back as arrays of values in this <c>columns</c> order.</summary>
            [JsonPropertyName("rows")]
            public List<JsonArray> Rows { get; set; }
        }

        /// <summary>Rows written as arrays of values, each column's value null where the row carries none.</summary>
        private sealed class DocumentRows(IReadOnlyList<JsonObject> rows, IReadOnlyList<string> columns)
        {
            public IReadOnlyList<JsonObject> Rows { get; } = rows;

            public IReadOnlyList<string> Columns { get; } = columns;
        }

        /// <summary>Writes each document row's values as an array in its columns' order, null where a value is missing; reading is not supported.</summary>
        private sealed class DocumentRowsConverter : JsonConverter<DocumentRows>
        {
            public override DocumentRows Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Only WriteOptions attach this converter; reading binds rows to List<JsonArray>.
                throw new NotSupportedException("A document's rows are read as arrays of values");
            }

            public override void Write(Utf8JsonWriter writer, DocumentRows value, JsonSerializerOptions options)
            {
                writer.WriteStartArray();

                foreach (JsonObject row in value.Rows)
                {
                    writer.WriteStartArray();

                    foreach (string column in value.Columns)
                    {
                        // A missing or null value writes JSON null, so every array keeps one slot
                        // per column and ToRow's count check holds on reading.
                        if (row.TryGetPropertyValue(column, out JsonNode node) && node != null)
                            node.WriteTo(writer, options);
                        else
                            writer.WriteNullValue();
                    }

                    writer.WriteEndArray();
                }

                writer.WriteEndArray();
            }
        }
    }
}

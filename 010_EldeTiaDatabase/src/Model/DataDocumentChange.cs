/*
 * Records one change as optional before and after JSON objects; Kind is derived from which side is
 * null, and both null yields Insert.
 */
using System.Text.Json.Nodes;

namespace EldeTia.Database.Model;

public sealed class DataDocumentChange
{
    public JsonObject? Before { get; set; }

    public JsonObject? After { get; set; }

    public DataDocumentChangeKind Kind => Before is null
        ? DataDocumentChangeKind.Insert
        : After is null
            ? DataDocumentChangeKind.Delete
            : DataDocumentChangeKind.Update;
}

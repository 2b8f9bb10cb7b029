using System.Text.Json.Nodes;

namespace EldeTia.Database.Model;

/// <summary>One table of a data document: its definition, its rows and, in a changeset, its changes.</summary>
public sealed class DataDocumentTable
{
    public int Id { get; set; }

    public string? Schema { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>The columns the rows carry, in row order, keyed by name.</summary>
    public Dictionary<string, LogicalColumnType> Columns { get; set; } = [];

    /// <summary>Columns the table defines whose values the rows do not carry; null where there are none.</summary>
    public List<DataDocumentSchemaColumn>? SchemaOnlyColumns { get; set; }

    public List<JsonObject> Rows { get; set; } = [];

    /// <summary>A changeset's captured row changes; null outside a changeset.</summary>
    public List<DataDocumentChange>? Changes { get; set; }

    /// <summary>XML token substitutions: table, column, hash key, then the criteria that selected the row.</summary>
    public Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>? XmlSubstitutions { get; set; }
}

using System.Data;
using EldeTia.Templates.Database;

namespace EldeTia.Database.Model;

/// <summary>One template table's rows as a scripter read them.</summary>
public sealed class CapturedTable(int id, string schema, string name, DataTable data)
{
    public int Id { get; } = id;

    public string Schema { get; } = schema;

    public string Name { get; } = name;

    public DataTable Data { get; } = data;

    /// <summary>The database definition the rows came from.</summary>
    public DatabaseTable? ResolvedTable { get; set; }

    public Dictionary<string, Dictionary<string, Dictionary<string, List<DataDocumentSubstitutionKey>>>>? XmlSubstitutions { get; set; }
}

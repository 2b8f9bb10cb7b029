using System.Data;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Database.DataScripter.Interfaces;

/// <summary>
/// Runtime query sink handed to <see cref="IScript"/>.
/// </summary>
public interface IRowDataSource
{
    /// <summary>
    /// Pulls the table's rows. <paramref name="excludeData"/> requests the table without its data.
    /// </summary>
    DataTable GetTableData(TableDefinition table, ISqlComponent component, bool excludeData);

    /// <summary>
    /// Executes a parameterless SELECT against the source database.
    /// </summary>
    DataTable ExecuteQuery(string sql);

    /// <summary>
    /// Executes a scalar query against the source database, returning the value as a string.
    /// </summary>
    string ExecuteScalarString(string sql);

    /// <summary>
    /// Executes a SQL statement at build time against the source database.
    /// </summary>
    void ExecuteBuildTimeStatement(string sql);

    /// <summary>
    /// Name the source server is licensed to. Null by default.
    /// </summary>
    string LicensedTo => null;

    /// <summary>
    /// Batched XML-column substitution lookup for a single table.
    /// Result shape: <c>dict[xmlColumnName][pkKeyString] = XmlSubstitutionResult</c>. Null by default.
    /// </summary>
    Dictionary<string, Dictionary<string, XmlSubstitutionResult>> GetXmlSubstitutions(TableDefinition table)
        => null;

    /// <summary>
    /// Change-set staging sink. Null by default.
    /// </summary>
    public ChangesetStaging Changeset => null;
}

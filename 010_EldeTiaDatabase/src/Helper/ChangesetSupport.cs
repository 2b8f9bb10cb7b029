using EldeTia.Common;
using EldeTia.Templates;
using EldeTia.Templates.Model;

namespace EldeTia.Database.Helper;

/// <summary>
/// The compatibility rule for changesets, stated in the open so the code driving a
/// changeset and the code answering a browser about one cannot drift apart.
/// </summary>
public static class ChangesetSupport
{
    /// <summary>
    /// Why a template cannot drive a changeset, in any order.
    /// </summary>
    /// <remarks>
    /// An empty list means the template is changeset-compatible.
    /// </remarks>
    public static IReadOnlyList<string> Refusals(IEldeTiaTemplate template, DatabaseVendor vendor)
    {
        var reasons = new List<string>();
        // A template with neither FileName nor Name is called "The template" in every reason.
        var name = template.FileName ?? template.Name ?? "The template";

        // An object component gets this one reason only, since the remaining checks need a
        // DataTemplate.
        if (template is not DataTemplate data)
        {
            // A changeset is a data document; an object component has nothing for one to stage.
            reasons.Add($"{name} is an object component; changesets are for data components only");
            return reasons;
        }

        // The checks below never return early, so a caller sees every reason at once.
        if (data.DeployMode is not DeployMode.Changeset)
            reasons.Add($"{name} does not opt in to changesets; set DeployMode=\"changeset\"");

        if (data.OutputFormat is not OutputFormat.Json)
            reasons.Add($"{name} must set OutputFormat=\"json\": a changeset is a data document");

        // The Version rule applies to SQL Server alone; other vendors pass with any Version.
        if (vendor is DatabaseVendor.Microsoft && data.Version is not 2)
            reasons.Add($"{name} must set Version=\"2\" for SQL Server: a Version 1 script deletes inside " +
                "the MERGE, so there is no list of keys for a changeset to delete");

        // BruteForce resolves a row against the parent's staged rows, which a changeset
        // carrying only its own rows does not stage.
        foreach (var table in data.Tables.Where(t => t.JoinTables.Any(j => j.BruteForce)))
        {
            reasons.Add($"{name} joins table '{table.TableName}' to its parent with BruteForce, which " +
                "resolves against the parent's staged rows; a changeset stages only its own rows");
        }

        // A key column that also keeps a value beside a lookup holds a different value in
        // each environment, so it cannot identify a row a changeset applies everywhere.
        foreach (var table in data.Tables)
        {
            // Each offending key column adds its own reason, so one table can add several.
            foreach (var key in table.Columns.Where(c =>
                         (c.PrimaryKey || c.AlternativeKey) && ChangesetRowIdentity.KeepsValueBesideLookup(c)))
            {
                reasons.Add($"{name} keys table '{table.TableName}' on '{key.Name}', which keeps its " +
                    "own value beside a lookup: a looked-up row holds a different value in each " +
                    "environment, so the key cannot identify it");
            }
        }

        return reasons;
    }
}

using EldeTia.Database.DataScripter;

namespace EldeTia.SqlServer.Scripting;

/// <summary>
/// Configuration options for <see cref="MicrosoftDataScript"/>; a flat,
/// concrete type.
/// </summary>
public class MicrosoftDataScriptOptions
{
    /// <summary>Deletes all rows in the destination that don't exist in the source.  Checks the entire table based on the key.</summary>
    public bool MergeDelete;

    /// <summary>Generate the delete section instead of the merge section.</summary>
    public bool DeleteMode;

    /// <summary>Exclude data from the script.  Used for scripting just DDL changes.</summary>
    public bool ExcludeData;

    /// <summary>Sets this to a rollback script (inverse of the main operations).</summary>
    public bool IsRollbackScript;

    public ChangesetStaging Changeset;

    public int XmlColumns;

    /// <summary>
    /// Lookups ignore case, so names differing only in letter case count as one entry; the set is
    /// never null.
    /// </summary>
    public HashSet<string> NotFoundVariables { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys compare ordinally, so keys differing only in letter case are kept as separate entries.
    /// </summary>
    public Dictionary<string, string> GeneratorVariables { get; } = new(StringComparer.Ordinal);
}

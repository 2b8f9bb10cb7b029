using EldeTia.Templates.Services;

namespace EldeTia.Database.Model;

/// <summary>
/// Values of one component's column that match no row of its lookup tables, so the extract
/// cannot carry them.
/// </summary>
public sealed record LostLookupValue(
    string Table,
    string Column,
    IReadOnlyList<string> LookupTables,
    long Rows,
    IReadOnlyList<string> Values,
    int DistinctValues,
    LostLookupFate Fate);

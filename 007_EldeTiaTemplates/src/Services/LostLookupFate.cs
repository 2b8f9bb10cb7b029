using EldeTia.Templates.Database;
using EldeTia.Templates.Model;

namespace EldeTia.Templates.Services;

/// <summary>What a column whose staging drops it leaves for the lookups that query it.</summary>
/// <param name="Outcome">What a miss on any of those lookups does.</param>
/// <param name="Assign">The branch's value, when <see cref="Outcome"/> is <see cref="LostLookupOutcome.WritesAssign"/>.</param>
/// <param name="AssignedValue">
/// <paramref name="Assign"/> held at the lookup's own type, or <see langword="null"/> when it does not
/// hold to form at all.
/// </param>
public sealed record LostLookupFate(LostLookupOutcome Outcome, string? Assign = null, string? AssignedValue = null);

/// <summary>
/// The columns a pipeline's deployment script drops after staging, and what a miss on
/// their lookups does.
/// </summary>
public static class LostLookupRule
{
    /// <summary>
    /// How many of the values a lost lookup leaves are shown.
    /// </summary>
    public const int ValuesShown = 5;

    /// <summary>Whether <paramref name="column"/> is one the staging drops after every source has been read.</summary>
    public static bool Applies(ColumnDefinition column)
    {
        ArgumentNullException.ThrowIfNull(column);

        // A Generator of null or "" both count as none. A column with no lookup that has criteria
        // never applies.
        return column is { Transient: true, Include: true, Generator: null or "" }
            && Lookups(column).Count > 0;
    }

    /// <summary>
    /// The columns a pipeline's deployment script drops, which is to say
    /// those it writes as a <c>NULL</c> at every row.
    /// </summary>
    public static IReadOnlyList<ColumnDefinition> Columns(TableDefinition table)
    {
        ArgumentNullException.ThrowIfNull(table);

        return [.. table.ColumnDefinitions.Where(Applies)];
    }

    /// <summary>The lookups of <paramref name="column"/> that have criteria.</summary>
    public static IReadOnlyList<Lookup> Lookups(ColumnDefinition column)
    {
        ArgumentNullException.ThrowIfNull(column);

        // Lookups is read only when HasLookup is set.
        if (!column.HasLookup)
            return [];

        return [.. column.Lookups.Where(lookup => lookup.Criterias.Count > 0)];
    }

    /// <summary>
    /// What a miss on any of <paramref name="column"/>'s <see cref="Lookups"/> does to its value, where
    /// the staging that would have archived it has dropped it.
    /// </summary>
    /// <remarks>
    /// The first <c>&lt;WhenNotFound&gt;</c> that names a fate wins, since each lookup joins on its
    /// own and is read independently.
    /// </remarks>
    public static LostLookupFate Fate(ColumnDefinition column)
    {
        ArgumentNullException.ThrowIfNull(column);

        // Unlike Lookups, this walks every lookup in declared order, with or without criteria.
        foreach (var lookup in column.HasLookup ? column.Lookups : [])
        {
            if (lookup.WhenNotFound is not { } whenNotFound)
                continue;

            // An Error stops the load only when it ignores no values and the lookup is not
            // nullable. Otherwise the same lookup can still decide through its Assign below.
            if (whenNotFound.Action == ValidationTypeEnum.Error
                && whenNotFound.IgnoreValues.Count == 0
                && !lookup.Nullable)
            {
                return new LostLookupFate(LostLookupOutcome.Stops, null, null);
            }

            // A whitespace-only Assign names no fate. The trimmed text is kept alongside its typed
            // value, which can be null.
            if (!string.IsNullOrWhiteSpace(whenNotFound.Assign))
            {
                return new LostLookupFate(
                    LostLookupOutcome.WritesAssign,
                    whenNotFound.Assign.Trim(),
                    LookupCondition.AssignedValue(lookup, whenNotFound));
            }
        }

        // When no lookup names a fate, the dropped column is written NULL. That includes a lookup
        // whose WhenNotFound neither stops nor assigns.
        return new LostLookupFate(LostLookupOutcome.WritesNull, null, null);
    }
}

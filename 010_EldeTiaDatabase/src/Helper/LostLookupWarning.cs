using System.Data;
using System.Globalization;
using EldeTia.Templates.Database;
using EldeTia.Database.Model;
using EldeTia.Templates.Model;
using EldeTia.Templates.Services;

namespace EldeTia.Database.Helper;

/// <summary>
/// Builds the warning that a lookup check leaves behind when it finds that a
/// value in the target table points at no row of its lookup table.
/// </summary>
public static class LostLookupWarning
{
    /// <summary>
    /// How many characters of a value are shown before it is cut off.
    /// </summary>
    public const int ValueLengthShown = 60;

    /// <summary>
    /// What saves a value from being lost.
    /// </summary>
    private const string Remedy =
        "To keep a value that means the same in every database, such as -1 for none, " +
        "set Transient=\"false\" on the column. That keeps every value that finds no " +
        "row, including the id of a row since deleted.";

    /// <summary>
    /// Reads one lost value per component column out of a result.
    /// </summary>
    /// <param name="table">The table the result belongs to.</param>
    /// <param name="columns">The columns the query asked for, in result order.</param>
    /// <param name="reader">A reader over a result whose first four columns are
    /// each component's index, value, row count and distinct value count.</param>
    /// <returns>One value per component, in component order.</returns>
    public static IReadOnlyList<LostLookupValue> Read( TableDefinition table, IReadOnlyList<ColumnDefinition> columns, IDataReader reader )
    {
        // Read takes no ownership of the reader: it is read to the end but never closed or
        // disposed here.
        ArgumentNullException.ThrowIfNull( table );
        ArgumentNullException.ThrowIfNull( columns );
        ArgumentNullException.ThrowIfNull( reader );

        // Keyed by index so a result arriving in any order still reports in it.
        var collected = new SortedDictionary<int, (long Rows, int Distinct, List<string> Values)>();

        while (reader.Read())
        {
            // Convert accepts whatever integer type the provider returns for the index, not only
            // Int32.
            int index = Convert.ToInt32( reader.GetValue( 0 ), CultureInfo.InvariantCulture );

            // Row and distinct counts are taken from the first row seen for an index. Later rows
            // for that index only add a value, so every row of one component must carry the same
            // counts.
            if (!collected.TryGetValue( index, out (long Rows, int Distinct, List<string> Values) found ))
            {
                found = (Convert.ToInt64( reader.GetValue( 2 ), CultureInfo.InvariantCulture ), Convert.ToInt32( reader.GetValue( 3 ), CultureInfo.InvariantCulture ), []);
                collected[index] = found;
            }

            // A database null comes through as an empty string, not as a skipped value.
            found.Values.Add( Convert.ToString( reader.GetValue( 1 ), CultureInfo.InvariantCulture ) ?? string.Empty );
        }

        var lostValues = new List<LostLookupValue>();

        // Indices outside the column list are dropped without error. No component with an index at
        // or past columns.Count is ever reported.
        lostValues.AddRange( collected
            .Where( v => v.Key >= 0 && v.Key < columns.Count )
            .Select( v =>
            {
                ColumnDefinition column = columns[v.Key];

                // Lookup table names are de-duplicated ignoring case, so two lookups into one
                // table name it once.
                return new LostLookupValue( table.Name, column.Name, [.. LostLookupRule.Lookups( column ).Select( LookupTable ).Distinct( StringComparer.OrdinalIgnoreCase )], v.Value.Rows, v.Value.Values, v.Value.Distinct, LostLookupRule.Fate( column ) );
            }) );

        return [.. lostValues];
    }

    /// <summary>
    /// The table a lookup reads from: the linked definition's name where there
    /// is one, otherwise the written table.
    /// </summary>
    private static string LookupTable( Lookup lookup )
    {
        string? linked = lookup.LookupTableDefinition?.Name;

        // An empty linked name counts as no link and falls back to the written table.
        return linked is { Length: > 0 } ? linked : lookup.Table;
    }

    /// <summary>
    /// Turns values that found no row into the warning, one line per component,
    /// each naming its target and what the target will be left holding.
    /// </summary>
    /// <param name="found">Values that found no row in a lookup table, each
    /// naming the lookup tables it was read from.</param>
    public static string Message( IReadOnlyList<LostLookupValue> found )
    {
        ArgumentNullException.ThrowIfNull( found );

        return string.Join( Environment.NewLine, found.Select( Line ) );
    }

    /// <summary>
    /// The warning for one component.
    /// </summary>
    public static string Line( LostLookupValue found )
    {
        ArgumentNullException.ThrowIfNull( found );

        // Singular wording depends on the row count. Past one row, the value/values and
        // match/matches agreement follows the distinct count instead.
        bool single = found.Rows == 1;
        string values = string.Join( ", ", found.Values.Take( LostLookupRule.ValuesShown ).Select( Shown ) );
        // The result may hold fewer values than were distinct. For example, 12 distinct with 7
        // returned shows 5 and adds "and 7 more".
        int omitted = found.DistinctValues - Math.Min( found.Values.Count, LostLookupRule.ValuesShown );
        if (omitted > 0) values += " and " + omitted.ToString( CultureInfo.InvariantCulture ) + " more";

        string how = single
            ? "1 row holds a value (" + values + ") that matches"
            : found.Rows.ToString( CultureInfo.InvariantCulture ) + " rows hold " +
              (found.DistinctValues == 1 ? "a value" : "values") + " (" + values + ") that " +
              (found.DistinctValues == 1 ? "matches" : "match");

        return found.Table + "." + found.Column + ": " + how + " no row in " + Tables( found.LookupTables ) + ". " + Consequence( found.Fate, single ) + " " + Remedy;
    }

    /// <summary>
    /// The line that replaces the checks a database could not run, so the extract
    /// carries the reason those checks are absent instead of simply not having
    /// them.
    /// </summary>
    /// <param name="reason">Why the database could not run the checks.</param>
    public static string CouldNotCheck( string reason )
    {
        ArgumentNullException.ThrowIfNull( reason );

        // A multi-line reason is flattened so the extract keeps it on one line.
        return "Could not check for lookup values the extract cannot carry: " + OnOneLine( reason ).Trim();
    }

    /// <summary>
    /// One value, cut down so a long one does not bury the rest of its line.
    /// Control characters become spaces first.
    /// </summary>
    private static string Shown( string value )
    {
        string clean = OnOneLine( value );

        // A 75-character value shows its first 60 characters followed by "...".
        return clean.Length <= ValueLengthShown ? clean : clean.Substring( 0, ValueLengthShown ) + "...";
    }

    private static string OnOneLine( string text )
    {
        // Each control character, tabs and newlines included, is replaced one for one. The length
        // never changes, so string.Create can fill the span exactly.
        return string.Create( text.Length, text, static ( span, source ) =>
        {
            for (int i = 0; i < source.Length; i++)
            {
                span[i] = char.IsControl( source[i] ) ? ' ' : source[i];
            }
        } );
    }

    /// <summary>
    /// The summary underneath the lines, one line per target, table, column and
    /// what happens to the column.
    /// </summary>
    /// <param name="components">Each component's target and the values that found
    /// no row.</param>
    public static IReadOnlyList<string> Summary( IEnumerable<(string Target, IReadOnlyList<LostLookupValue> Values)> components )
    {
        ArgumentNullException.ThrowIfNull( components );

        // Grouped on the target and what happens to it, so two lookups on the same
        // column with differing outcomes never share a line.
        var summary = new List<string>();

        // Fate is part of the key, so one column with differing outcomes yields separate lines.
        foreach (IGrouping<(string Target, string Table, string Column, LostLookupFate Fate), (string Target, LostLookupValue Value)> affected in components
            .SelectMany( component => component.Values.Select( found => (component.Target, Value: found) ) )
            .GroupBy( item => (item.Target, item.Value.Table, item.Value.Column, item.Value.Fate) )
            .OrderBy( group => group.Key.Target, StringComparer.OrdinalIgnoreCase )
            .ThenBy( group => group.Key.Table, StringComparer.OrdinalIgnoreCase )
            .ThenBy( group => group.Key.Column, StringComparer.OrdinalIgnoreCase ))
        {
            // Each item in a group comes from one component's list, so this counts components.
            int componentCount = affected.Count();
            long rows = affected.Sum( item => item.Value.Rows );

            // Distinct on the values themselves, because the same value lost by
            // many components otherwise repeats until it crowds out the rest.
            List<string> values = [.. affected.SelectMany( item => item.Value.Values ).Select( Shown ).Distinct( StringComparer.Ordinal ).Order( StringComparer.Ordinal )];

            // Values were de-duplicated after Shown cut them, so two long values sharing their
            // first 60 characters count once. A component holding more distinct values than it
            // returned also marks the list as capped.
            bool capped = values.Count > LostLookupRule.ValuesShown || affected.Any( item => item.Value.DistinctValues > item.Value.Values.Count );

            string shown = string.Join( ", ", values.Take( LostLookupRule.ValuesShown ) ) + (capped ? " and others" : string.Empty);

            // A single value only reads as singular when nothing beyond it was hidden.
            bool single = values.Count == 1 && !capped;

            // The verb agreement follows single, but the consequence's tense follows the summed
            // row count.
            string how = Count( componentCount, "component" ) + (componentCount == 1 ? " holds" : " hold") + " " + Count( rows, "row" ) + " in " +
                affected.Key.Table + "." + affected.Key.Column + " whose " +
                (single ? "value" : "values") + " (" + shown + ") " + (single ? "matches" : "match") + " no row in " + Tables( [.. affected.SelectMany( item => item.Value.LookupTables ).Distinct( StringComparer.OrdinalIgnoreCase )] ) + ". " +
                Consequence( affected.Key.Fate, rows == 1 ) + " " + Remedy;

            summary.Add( affected.Key.Target + ": " + how );
        }

        return summary;
    }

    private static string Count( long count, string noun )
    {
        return count.ToString( CultureInfo.InvariantCulture ) + " " + noun + (count == 1 ? string.Empty : "s");
    }

    /// <summary>
    /// Names the lookup tables a value may match in, joined for a sentence.
    /// </summary>
    private static string Tables( IReadOnlyList<string> tables )
    {
        // For example, ["A","B","C"] gives "A, B or C", and an empty list gives "its lookup
        // table".
        return tables.Count switch
        {
            0 => "its lookup table",
            1 => tables[0],
            _ => string.Join( ", ", tables.Take( tables.Count - 1 ) ) + " or " + tables[^1]
        };
    }

    /// <summary>
    /// What the target will be left holding, in the tense of whether one value or
    /// several were lost.
    /// </summary>
    private static string Consequence( LostLookupFate fate, bool one )
    {
        string value = one ? "It is extracted as empty" : "They are extracted as empty";
        string held = one ? "the target's value" : "the target's values";

        // Any outcome other than the two named ones is worded as overwriting with NULL.
        return fate.Outcome switch
        {
            LostLookupOutcome.WritesAssign
                => value + ", and deploying will overwrite " + held + " with the lookup's Assign (" + fate.Assign + ").",

            LostLookupOutcome.Stops
                => value + ", and deploying will stop with a \"Lookups Not Found\" error.",

            _ => value + ", and deploying will overwrite " + held + " with NULL."
        };
    }
}

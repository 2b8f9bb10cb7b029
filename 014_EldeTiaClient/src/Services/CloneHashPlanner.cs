using System.Text.RegularExpressions;
using EldeTia.Repository.Model;

namespace EldeTia.Client.Services;

/// <summary>
/// Pure planner for "Clone Feature" hash updates. Scans a SQL script for
/// Lookback-pattern hash entries (<c>-- hash : where col = 'val'</c>), matches
/// each entry's criteria against the source-to-target renames, and emits a
/// <see cref="HashPlan"/> of which hashes need live discovery and which stay
/// unchanged on the target. It holds <b>no DB and no UI state</b>: live discovery
/// is performed by the caller.
/// </summary>
internal static class CloneHashPlanner
{
    /// <summary>
    /// Matches a Lookback-pattern hash entry: <c>-- &lt;HASH&gt; : &lt;criteria&gt;</c>
    /// where the hash is 32 uppercase hex chars and the criteria is the rest of the line.
    /// </summary>
    private static readonly Regex HashEntryRegex = new Regex(
        @"--\s+(?<hash>[A-F0-9]{32})\s*:\s*(?<criteria>.+)$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Parses one criteria pair: <c>column = 'value'</c>. Naturally handles the
    /// <c>and</c> / <c>, </c> separators by matching each pair independently; the
    /// value allows the escaped quote <c>''</c>.
    /// </summary>
    private static readonly Regex CriteriaPairRegex = new Regex(
        @"(?<col>\w+)\s*=\s*'(?<val>(?:[^']|'')*)'",
        RegexOptions.Compiled);

    /// <summary>
    /// Scans <paramref name="scriptText"/> for hash entries and classifies each distinct
    /// hash: one that a spec can remap becomes a <see cref="HashDiscoveryJob"/>, any other
    /// becomes an <see cref="UnchangedHash"/>. Entries without parsable criteria are skipped.
    /// </summary>
    public static HashPlan Plan(string scriptText, IReadOnlyList<RenameMap> specs)
    {
        var jobs = new List<HashDiscoveryJob>();
        var unchanged = new List<UnchangedHash>();
        // A null or empty script yields an empty plan without reading specs.
        if (string.IsNullOrEmpty(scriptText))
            return new HashPlan(jobs, unchanged);

        // Only uppercase hex hashes match HashEntryRegex, so ordinal comparison is enough for
        // duplicate detection.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in HashEntryRegex.Matches(scriptText))
        {
            var hash = match.Groups["hash"].Value;
            // The first entry for a hash decides its plan. Later entries with the same hash are
            // skipped even when their criteria differ, so the same hash never lands in both lists.
            if (!seen.Add(hash)) continue;

            var criteriaText = match.Groups["criteria"].Value.Trim();
            var criteria = ParseCriteria(criteriaText);
            // An entry with no column = 'value' pair goes into neither list, and its hash still
            // counts as seen.
            if (criteria.Count == 0) continue;

            // With no specs, every entry with parsable criteria is kept unchanged and no job is
            // produced.
            if (specs.Count == 0)
            {
                unchanged.Add(new UnchangedHash(hash, criteriaText));
                continue;
            }

            List<string>? remapped = null;
            RenameMap? owningSpec = null;
            // Specs are tried in list order and the first that remaps wins, so reordering specs
            // can change which OwningSpec a job carries.
            foreach (var spec in specs)
            {
                if (spec.TryRemapCriteria(criteria, out var candidate))
                {
                    remapped = candidate;
                    owningSpec = spec;
                    break;
                }
            }

            // Both are set together on the only success path, so this is the no-spec-matched case.
            if (remapped == null || owningSpec == null)
            {
                unchanged.Add(new UnchangedHash(hash, criteriaText));
                continue;
            }

            var newCriteria = new HashCriterion[criteria.Count];
            // remapped has one cell per criterion in the same order. Step 1 needs equal counts,
            // and steps 2 to 4 add exactly one cell per criterion. That lets column names pair
            // with new values by index.
            for (var i = 0; i < criteria.Count; i++)
                newCriteria[i] = new HashCriterion(criteria[i].Key, remapped[i]);
            jobs.Add(new HashDiscoveryJob(hash, newCriteria, owningSpec));
        }

        return new HashPlan(jobs, unchanged);
    }

    /// <summary>Splits criteria text into (column, quote-decoded value) pairs.</summary>
    private static List<KeyValuePair<string, string>> ParseCriteria(string criteriaText)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        foreach (Match match in CriteriaPairRegex.Matches(criteriaText))
        {
            // Quotes are decoded only after the regex has found the value's bounds. For example,
            // 'O''Brien' becomes O'Brien, and matching later compares against the decoded form.
            var value = match.Groups["val"].Value.Replace("''", "'");
            pairs.Add(new KeyValuePair<string, string>(match.Groups["col"].Value, value));
        }
        return pairs;
    }

    /// <summary>
    /// One hash whose criteria change on the target and whose new hash needs live discovery.
    /// </summary>
    public sealed record HashDiscoveryJob(string OldHash, IReadOnlyList<HashCriterion> Criteria,
                                          RenameMap OwningSpec);

    /// <summary>One parsed criterion: column + quote-decoded (<c>''</c> -&gt; <c>'</c>) value.</summary>
    public sealed record HashCriterion(string Column, string Value);

    /// <summary>The planner's result: hashes needing discovery and hashes left as they are.</summary>
    public sealed record HashPlan(IReadOnlyList<HashDiscoveryJob> Jobs, IReadOnlyList<UnchangedHash> Unchanged);

    /// <summary>One hash whose criteria could not be remapped — no server round-trip.</summary>
    public sealed record UnchangedHash(string Hash, string CriteriaText);

    /// <summary>
    /// A source-to-target rename: the name <c>OldNameTokens -&gt; NewNameTokens</c>
    /// (whole new name, or per-token for a recognised composite) plus the committed
    /// column renames. <see cref="TryRemapCriteria"/> matches an entry's criteria
    /// against the name first, then criterion by criterion.
    /// </summary>
    public sealed class RenameMap
    {
        /// <summary>Characters a composite name's tokens are split on.</summary>
        public static readonly char[] CompositeSeparators = { ' ', '_', '/', '.', '-' };

        public RenameMap(SqlComponent source, string newCategory, string newName,
                         IReadOnlyDictionary<string, string> newVariables,
                         IReadOnlyList<(string Bucket, string OldValue, string NewValue)>? columnRenames = null)
        {
            Source = source;
            NewCategory = newCategory;
            NewName = newName;
            NewVariables = newVariables;
            // Null renames become empty, so ResolveTokens falls back to tokens derived from the
            // name.
            ColumnRenames = columnRenames ?? Array.Empty<(string, string, string)>();

            (OldNameTokens, NewNameTokens) = ResolveTokens(source.Name, newName, ColumnRenames);
        }

        /// <summary>The source component being cloned (its Name/Variables are the "old" namespace).</summary>
        public SqlComponent Source { get; }

        /// <summary>The target category.</summary>
        public string NewCategory { get; }

        /// <summary>The target name.</summary>
        public string NewName { get; }

        /// <summary>Source variable key -&gt; target variable value.</summary>
        public IReadOnlyDictionary<string, string> NewVariables { get; }

        /// <summary>
        /// Tokens of the OLD name as they appear in hash criteria — the committed column
        /// renames' old values, else the source name split on a recognised
        /// <see cref="CompositeSeparators"/> separator, else the whole name.
        /// </summary>
        public IReadOnlyList<string> OldNameTokens { get; }

        /// <summary>The new tokens at the same positions as <see cref="OldNameTokens"/>.</summary>
        public IReadOnlyList<string> NewNameTokens { get; }

        /// <summary>The committed column renames this map was built from: (Bucket, OldValue, NewValue).</summary>
        public IReadOnlyList<(string Bucket, string OldValue, string NewValue)> ColumnRenames { get; }

        private static (IReadOnlyList<string> Old, IReadOnlyList<string> New) ResolveTokens(
            string oldName, string newName,
            IReadOnlyList<(string Bucket, string OldValue, string NewValue)> columnRenames)
        {
            // Committed column renames win: old token N is renames[N].OldValue,
            // new token N is renames[N].NewValue.
            if (columnRenames.Count > 0)
            {
                // Token N follows rename N, so the order of columnRenames must match the order of
                // criteria in generated entries.
                var oldTokens = new string[columnRenames.Count];
                var newTokens = new string[columnRenames.Count];
                for (var i = 0; i < columnRenames.Count; i++)
                {
                    oldTokens[i] = columnRenames[i].OldValue;
                    newTokens[i] = columnRenames[i].NewValue;
                }
                // Old and new token arrays always have the same length, which step 1 of
                // TryRemapCriteria relies on.
                return (oldTokens, newTokens);
            }

            // No column renames committed — fall back to name-derived tokens, only when
            // both names split into the same number of tokens on the same separator.
            foreach (var separator in CompositeSeparators)
            {
                // Separators are tried in CompositeSeparators order, and the first that splits
                // both names evenly wins. "A_B" to "C_D" gives tokens [A, B] and [C, D]. "A_B" to
                // "C" splits unevenly on every separator, so it falls through to the whole names.
                var oldNameTokens = oldName.Split(separator);
                var newNameTokens = newName.Split(separator);
                // Old names that don't contain this separator give one token and are rejected
                // here, so a plain name never counts as a composite.
                if (oldNameTokens.Length > 1 && oldNameTokens.Length == newNameTokens.Length)
                    return (oldNameTokens, newNameTokens);
            }
            return (new[] { oldName }, new[] { newName });
        }

        /// <summary>
        /// Produces the target criteria cells by: (1) an exact positional match of all values
        /// to <see cref="OldNameTokens"/>, yielding <see cref="NewNameTokens"/>; otherwise per
        /// criterion (2) a (bucket, oldValue) match against the committed column renames;
        /// (3) an old-variable match via Source.Variables→NewVariables; (4) a pass-through
        /// when the value is a known source Variables value. Returns false if some criterion
        /// can't be mapped or if no criterion changed.
        /// </summary>
        public bool TryRemapCriteria(IReadOnlyList<KeyValuePair<string, string>> criteria,
                                     out List<string> remapped)
        {
            remapped = null;
            if (criteria.Count == 0) return false;

            // 1) Exact-name match: a generated entry's criteria IS the name, token-for-token
            // positionally.
            if (criteria.Count == OldNameTokens.Count)
            {
                var nameMatches = true;
                for (var i = 0; i < criteria.Count; i++)
                {
                    // Values are compared ordinally and columns are ignored here; only position
                    // and exact value count.
                    if (!string.Equals(criteria[i].Value, OldNameTokens[i], StringComparison.Ordinal))
                    { nameMatches = false; break; }
                }
                if (nameMatches)
                {
                    // This is a fresh list, so callers may change it without touching
                    // NewNameTokens.
                    remapped = NewNameTokens.ToList();
                    return true;
                }
            }

            // 2-4) Mixed / pass-through: each criterion independently.
            var row = new List<string>(criteria.Count);
            // This is set only when a cell actually differs. A rename whose new value equals the
            // old one counts as a match but not as a change.
            var anythingChanged = false;
            foreach (var (col, val) in criteria)
            {
                var cell = val;
                var resolved = false;

                // 2) Column-rename match.
                foreach (var (bucket, oldValue, newValue) in ColumnRenames)
                {
                    // The bucket matches the column name ignoring case, but the old value must
                    // match exactly.
                    if (!string.Equals(bucket, col, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(oldValue, val, StringComparison.Ordinal)) continue;
                    cell = newValue;
                    resolved = true;
                    if (!string.Equals(cell, val, StringComparison.Ordinal))
                        anythingChanged = true;
                    break;
                }
                if (resolved) { row.Add(cell); continue; }

                // 3) Old-variable match.
                foreach (var (key, newVar) in NewVariables)
                {
                    // Keys in NewVariables that the source lacks are ignored rather than treated
                    // as additions.
                    if (!Source.Variables.TryGetValue(key, out var oldVar)) continue;
                    if (!string.Equals(oldVar, val, StringComparison.Ordinal)) continue;
                    cell = newVar;
                    resolved = true;
                    if (!string.Equals(cell, val, StringComparison.Ordinal))
                        anythingChanged = true;
                    break;
                }
                if (resolved) { row.Add(cell); continue; }

                // 4) Pass-through ONLY when the value is a known source Variables value.
                if (Source.Variables.ContainsValue(val))
                {
                    resolved = true;   // pass-through unchanged — not anythingChanged
                }

                // One criterion that no step explains rejects the whole entry, which then stays
                // unchanged in the plan.
                if (!resolved) return false;
                row.Add(cell);
            }

            // Unchanged criteria must not yield a discovery job — treat as unmappable.
            if (!anythingChanged) return false;

            remapped = row;
            return true;
        }
    }
}

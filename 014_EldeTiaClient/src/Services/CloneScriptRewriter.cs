using System.Text;
using System.Text.RegularExpressions;

namespace EldeTia.Client.Services;

/// <summary>
/// Token-substitution for the orchestrator's clone loop. Walks a
/// TableDataSeedScript (and SchemaScript) and replaces every occurrence of
/// the source key's value with the destination key's value -- inside
/// SQL-style quoted string literals, as standalone tokens, inside comments,
/// or scoped to a single column of an INSERT row.
///
/// Pure string transform, no project state. Substitutions whose from/to
/// tokens are equal are skipped.
/// </summary>
internal static class CloneScriptRewriter
{
    /// <summary>
    /// Matches the INSERT INTO header up to and including the opening paren of the column list. The
    /// table name may be double-quoted, bracketed or a bare word (optionally prefixed with @), with
    /// any number of dot-separated parts, so INSERT INTO [dbo].[Users] ( matches. Because the match
    /// always ends on that '(', callers can index it directly.
    /// </summary>
    private static readonly Regex InsertHeaderRegex = new(
        @"INSERT\s+INTO\s+(?:""[^""]+""|\[[^\]]+\]|@?\w+)(?:\s*\.\s*(?:""[^""]+""|\[[^\]]+\]|\w+))*\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Find comment spans in a SQL string. Returns half-open ranges over
    /// the string body, including the leading <c>--</c> or <c>/* */</c>
    /// markers.
    ///
    /// State machine: tracks whether the cursor is currently inside a
    /// single-quoted SQL literal so an apostrophe inside a literal can't
    /// masquerade as a comment start. Handles SQL Server's '' escape for
    /// literal quotes inside a string.
    /// </summary>
    private static IEnumerable<(int Start, int End)> EnumerateCommentRanges(string text)
    {
        var inQuote = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];

            // Any apostrophe, including one inside a comment that is being skipped, toggles
            // literal state here only when it is reached outside a comment span. Comment bodies
            // are consumed by the inner loops below and never reach this branch.
            if (ch == '\'')
            {
                // SQL Server escapes literal quotes by doubling them: 'O''Brien'.
                // When the cursor is sitting on the second of two adjacent quotes
                // while inside a literal, skip it without flipping the state.
                if (inQuote && i + 1 < text.Length && text[i + 1] == '\'')
                    i++;
                else
                    inQuote = !inQuote;
                // The quote character itself is never part of a comment, so no further checks
                // apply to it.
                continue;
            }

            if (inQuote)
                continue;

            // Line comment: -- ... (through end of line, not including the newline).
            if (ch == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                var start = i;
                i += 2;
                while (i < text.Length && text[i] != '\r' && text[i] != '\n')
                    i++;
                // The range is half-open. End points at the CR/LF or at text.Length, so the line
                // break stays outside the span and survives any rewrite of the slice.
                yield return (start, i);
                // Reset so the newline (or end-of-text) is re-examined as
                // ordinary content on the next loop iteration.
                i--;
                // After the i-- above, the for-increment lands back on the newline, so the scan
                // resumes exactly where the comment ended.
                continue;
            }

            // Block comment: /* ... */. SQL Server allows nested block comments
            // in T-SQL but we keep it simple -- a single /* opener and the next
            // */ closer.
            if (ch == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                var start = i;
                i += 2;
                while (i + 1 < text.Length && !(text[i] == '*' && text[i + 1] == '/'))
                    i++;
                if (i + 1 < text.Length)
                    i += 2; // skip past the closing */
                yield return (start, i);
                // Compensates for the loop's i++, the same as in the line-comment branch.
                i--;
            }
        }
    }

    /// <summary>One substitution to apply.</summary>
    /// <param name="OldValue">Source value to find.</param>
    /// <param name="NewValue">Destination value to write in its place.</param>
    /// <param name="AlsoInComments">If true, also scan comment spans
    /// (<c>--</c> line and <c>/* ... */</c> block) and substitute raw
    /// (no-quote) tokens there, so stale comment anchors don't survive the
    /// rewrite and produce misleading references in the cloned DB.</param>
    /// <param name="RawMatch">If true, find the raw <paramref name="OldValue"/>
    /// as a standalone token anywhere in the script (no quote required,
    /// bounded by non-word characters) and replace it with
    /// <paramref name="NewValue"/>.</param>
    /// <param name="ColumnName">If set, scope <paramref name="OldValue"/>
    /// matching to the single-quoted values in an <c>INSERT INTO
    /// [schema.]table (cols...) VALUES (v1, v2, ...)</c> row where
    /// <c>cols[i]</c> equals this name and <c>v_i</c> equals
    /// <paramref name="OldValue"/>. Column matching is case-insensitive;
    /// bracket / quote / backtick identifier wrapping on the script's
    /// columns is stripped before comparison. When null the quoted /
    /// RawMatch / comment rules apply unchanged.</param>
    public sealed record Substitution(
        string OldValue,
        string NewValue,
        bool AlsoInComments = false,
        bool RawMatch = false,
        string? ColumnName = null);

    /// <summary>Match counts for one substitution.</summary>
    public sealed record SubstitutionResult(
        Substitution Substitution,
        int QuotedMatches,
        int RawMatches,
        int CommentMatches)
    {
        /// <summary>
        /// Column-scoped hits are counted under QuotedMatches, so a column substitution reports its
        /// hits there and not in a separate field.
        /// </summary>
        public int TotalMatches => QuotedMatches + RawMatches + CommentMatches;
    }

    /// <summary>Rewritten script text plus per-substitution match counts.</summary>
    public sealed record RewriteResult(
        string Text,
        IReadOnlyList<SubstitutionResult> Counts);

    /// <summary>
    /// Apply substitutions to <paramref name="scriptText"/> and return the
    /// rewritten text. <see cref="RewriteWithCounts"/> additionally records
    /// how many occurrences the rewriter matched per substitution, split by
    /// quoted (including column-scoped) / raw / comment.
    /// </summary>
    public static string Rewrite(string scriptText, IReadOnlyList<Substitution> substitutions)
        => RewriteWithCounts(scriptText, substitutions).Text;

    public static RewriteResult RewriteWithCounts(
        string scriptText, IReadOnlyList<Substitution> substitutions)
    {
        var counts = new List<SubstitutionResult>();

        // Null or empty text, or no substitutions, returns the input unchanged with an empty count
        // list.
        if (string.IsNullOrEmpty(scriptText) || substitutions.Count == 0)
            return new RewriteResult(scriptText, counts);

        // Apply longer-OldValue substitutions first to avoid swapping a
        // shorter token inside a longer one we already replaced. The common
        // case is "Events" vs "EventsX" pairs; without ordering, replacing
        // Events first then EventsX (which now reads as "<dest>X") produces
        // unintended values. Sorting by length desc guarantees the longer
        // match claims its slice of the text first.
        var ordered = substitutions
            .Where(s => !string.IsNullOrEmpty(s.OldValue) && s.OldValue != s.NewValue)
            .OrderByDescending(s => s.OldValue.Length)
            .ToList();

        // Every substitution was empty or a no-op. Such entries get no SubstitutionResult at all,
        // rather than a zero row.
        if (ordered.Count == 0)
            return new RewriteResult(scriptText, counts);

        // Keys are records, which compare by value. Two identical Substitution entries therefore
        // share one counter.
        var quoted = new Dictionary<Substitution, int>();
        var raw = new Dictionary<Substitution, int>();
        var comment = new Dictionary<Substitution, int>();

        // Column-scoped substitutions run BEFORE any global pass. The pass
        // walks INSERT INTO ... VALUES (...) statements, pairs columns with
        // values positionally, and rewrites only the value at a column whose
        // name matches the caller-supplied ColumnName. Its matches are
        // counted into the quoted counters.
        var columnScoped = ordered.Where(s => !string.IsNullOrEmpty(s.ColumnName)).ToList();

        var working = scriptText;

        // Runs first so the global quoted pass cannot rewrite the targeted value before it is
        // inspected. Later passes see the already-rewritten text.
        if (columnScoped.Count > 0)
            working = ApplyColumnScoped(working, columnScoped, quoted);

        // Use a single StringBuilder for the quoted pass so the
        // literal-substitution count is observable.
        var sb = new StringBuilder(working);

        // Quoted (SQLIFY) substitutions: one joint pass over all of them.
        // Column-scoped substitutions were already processed; raw-match
        // substitutions are processed in the alternation joint pass.
        var quotedSubs = new Dictionary<string, Substitution>(StringComparer.Ordinal);
        foreach (var s in ordered.Where(s => !s.RawMatch && string.IsNullOrEmpty(s.ColumnName)))
        {
            // Surround the OldValue with apostrophes: 'oldvalue'. We assume
            // the orchestrator only stores user-readable scalars in the
            // from/to fields and not pre-quoted SQL.
            var oldLiteral = ToSqlLiteral(s.OldValue);
            // Counted during the single replacement pass, which is ordinal and non-overlapping,
            // so an inserted NewValue is never matched again.
            quotedSubs.TryAdd(oldLiteral, s);
        }
        if (quotedSubs.Count > 0)
        {
            var quotedPattern = string.Join("|",
                quotedSubs.Keys.OrderByDescending(k => k.Length).Select(k => Regex.Escape(k)));
            sb = new StringBuilder(Regex.Replace(sb.ToString(), quotedPattern, m =>
            {
                var s = quotedSubs[m.Value];
                quoted[s] = quoted.GetValueOrDefault(s) + 1;
                return ToSqlLiteral(s.NewValue);
            }));
        }

        // Raw-match substitutions. Rather than N sequential plain-Replace
        // passes (each requiring a ToString() materialization), collect all
        // raw-match subs and scan once with an alternation regex. Each
        // Match.Value is the exact literal matched -- we dispatch to the right
        // Substitution via a case-sensitive dictionary. Same longest-first
        // ordering so "Events" doesn't mask "EventsX" or vice versa.
        var raws = ordered.Where(s => s.RawMatch && string.IsNullOrEmpty(s.ColumnName)).ToList();
        // Selects RawMatch entries without a ColumnName. Column entries were handled by the
        // column-scoped pass and excluded from the quoted loop above.
        if (raws.Count > 0)
            sb = new StringBuilder(ApplyAlternation(sb.ToString(), raws, raw));

        // Materialize once after the SQLIFY + raw-match passes; all subsequent
        // comment processing operates on this string.
        var mid = sb.ToString();

        // A substitution can have several flags at once. Comment matching is additive to the
        // quoted or raw passes, which have already run over comment text as well.
        var withCommentSubs = ordered.Where(s => s.AlsoInComments).ToList();
        string final;
        if (withCommentSubs.Count == 0)
        {
            final = mid;
        }
        else
        {
            // Walk comment ranges and substitute raw tokens within each one.
            // Apply one joint alternation pass per comment span rather than
            // one pass per substitution per span, then rebuild the string
            // in-place. Process ranges right-to-left so earlier indices
            // stay valid as the substring shrinks/grows after each swap.
            var ranges = EnumerateCommentRanges(mid).OrderByDescending(r => r.Start).ToList();
            var midSb = new StringBuilder(mid);

            foreach (var (start, end) in ranges)
            {
                var slice = midSb.ToString(start, end - start);
                var rewritten = ApplyAlternation(slice, withCommentSubs, comment);
                // Skips the remove/insert when no token in the span changed.
                if (!ReferenceEquals(slice, rewritten) && slice != rewritten)
                {
                    midSb.Remove(start, end - start);
                    midSb.Insert(start, rewritten);
                }
            }

            final = midSb.ToString();
        }

        // Results follow the longest-OldValue-first order, not the caller's input order.
        // Filtered-out entries are absent.
        foreach (var s in ordered)
        {
            counts.Add(new SubstitutionResult(
                Substitution: s,
                QuotedMatches: quoted.GetValueOrDefault(s),
                RawMatches: raw.GetValueOrDefault(s),
                CommentMatches: comment.GetValueOrDefault(s)));
        }

        return new RewriteResult(final, counts);
    }

    /// <summary>
    /// Joint regex pass over <paramref name="text"/> that replaces every
    /// occurrence (with non-word-char boundaries) of any substitution's
    /// OldValue with that substitution's NewValue. Counts of per-sub
    /// matches are added into the supplied <paramref name="counts"/>
    /// dictionary. Longest-OldValue-first ordering in the alternation
    /// makes overlapping (A inside B) resolution deterministic.
    /// </summary>
    private static string ApplyAlternation(
        string text,
        IReadOnlyList<Substitution> substitutions,
        Dictionary<Substitution, int> counts)
    {
        // Nothing to match, or nothing to match against, leaves the text as it was.
        if (substitutions.Count == 0 || string.IsNullOrEmpty(text))
            return text;

        // Capture substitutions in a dictionary keyed by OldValue for O(1)
        // replacement-time lookup. The alternation pattern is built with
        // longest-first ordering; that ordering is what prevents a shorter
        // token from clobbering a longer token that contains it. (Regex
        // alternation tries alternatives left to right at each match
        // position, so the longest alternative that matches at the cursor
        // wins.)
        var byOldValue = new Dictionary<string, Substitution>(StringComparer.Ordinal);
        // When several substitutions share an OldValue, TryAdd keeps the first. Only that one is
        // applied and counted; the others stay at zero.
        foreach (var s in substitutions)
            byOldValue.TryAdd(s.OldValue, s);

        var ordered = byOldValue.Values
            .OrderByDescending(s => s.OldValue.Length)
            .ToList();

        // Regex.Escape makes dots, brackets and the like in OldValue match literally.
        var alt = string.Join("|", ordered.Select(s => Regex.Escape(s.OldValue)));

        // (?<!\w)(?:alts)(?!\w) -- non-word-char boundaries so a sub's
        // OldValue inside an identifier (e.g. "Events" inside "Events2")
        // is skipped.
        var pattern = @"(?<!\w)(?:" + alt + @")(?!\w)";

        return Regex.Replace(text, pattern, m =>
        {
            // The match text is one of the escaped OldValues and is looked up ordinally, so a miss
            // returns the text untouched.
            if (!byOldValue.TryGetValue(m.Value, out var s))
                return m.Value;
            counts[s] = counts.GetValueOrDefault(s) + 1;
            return s.NewValue;
        });
    }

    private static int CountOccurrences(StringBuilder haystack, string needle)
    {
        // (StringBuilder, string) overload materializes once into a string
        // and delegates to the string-only overload.
        if (string.IsNullOrEmpty(needle))
            return 0;

        // Materializes the builder so IndexOf can run on a plain string.
        return CountOccurrences(haystack.ToString(), needle);
    }

    private static int CountOccurrences(string haystack, string needle)
    {
        if (string.IsNullOrEmpty(needle))
            return 0;

        var count = 0;
        var pos = 0;
        // Resumes after the whole needle, so occurrences never overlap. For example, 'aa' in
        // "'aa'aa'" counts once.
        while ((pos = haystack.IndexOf(needle, pos, StringComparison.Ordinal)) >= 0)
        {
            count++;
            pos += needle.Length;
        }

        return count;
    }

    /// <summary>
    /// O'Brien becomes 'O''Brien'. This has the same form that ApplyColumnScoped unescapes before
    /// comparing.
    /// </summary>
    private static string ToSqlLiteral(string raw)
    {
        // SQL Server doubles up quotes inside string literals as an escape.
        return "'" + raw.Replace("'", "''") + "'";
    }

    /// <summary>
    /// Scope a substitution's <c>OldValue</c> to the value at a specific
    /// column inside <c>INSERT INTO ... (cols...) VALUES (vals...)</c>
    /// statements. The <c>INSERT INTO</c> scanner is deliberately a fast-
    /// path heuristic (no full T-SQL parser), but combined with positional
    /// column / value pairing it is tight enough to safely target a single
    /// value in a known row.
    /// </summary>
    private static string ApplyColumnScoped(
        string text,
        IReadOnlyList<Substitution> substitutions,
        Dictionary<Substitution, int> counts)
    {
        if (substitutions.Count == 0 || string.IsNullOrEmpty(text))
            return text;

        // Group substitutions by column name (case-insensitive). The caller
        // may pass the same column for multiple OldValue -> NewValue swaps.
        var byColumn = substitutions
            .GroupBy(s => s.ColumnName!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Enumerate every row in every INSERT statement in the script.
        // Each row yields a list of (normalizedColumnName, valueStart, valueEnd)
        // candidates. We collect them into a flat list, sort descending by
        // valueStart so the in-place replacement below does not invalidate
        // the offsets of earlier rows when a NewValue is longer or shorter
        // than its OldValue.
        var candidates = EnumerateInsertColumnValues(text)
            .Where(p => byColumn.ContainsKey(p.Column))
            .OrderByDescending(p => p.ValueStart)
            .ToList();

        if (candidates.Count == 0)
            return text;

        var sb = new StringBuilder(text);
        foreach (var (column, valueStart, valueEnd) in candidates)
        {
            // Walk right from valueStart; the candidate is only considered
            // when the first non-whitespace character of the value is a
            // single quote.
            var quoteStart = -1;
            // quoteStart ends as -1 when the value is blank and -2 when it starts with anything
            // other than an apostrophe, such as N'..', a number or NULL. Both cases are skipped.
            for (var i = valueStart; i < valueEnd; i++)
            {
                if (sb[i] == '\'') { quoteStart = i; break; }
                if (!char.IsWhiteSpace(sb[i])) { quoteStart = -2; break; }
            }
            if (quoteStart < 0)
                continue;

            var literalClose = FindLiteralClose(sb, quoteStart);
            // The literal must close inside this value's span. Otherwise, for example with 'a' +
            // 'b', the quoted text would not be the whole value.
            if (literalClose < 0 || literalClose >= valueEnd)
                continue;

            // Extract the raw inner content (collapse SQL Server '' quote
            // escape to a single apostrophe so the comparison matches the
            // caller's plain-text OldValue).
            var inner = sb.ToString(quoteStart + 1, literalClose - quoteStart - 1)
                          .Replace("''", "'");

            // Walk every Substitution that targets this column. byColumn[column]
            // is non-empty by construction (GroupBy on populated input). If
            // multiple substitutions in the same column share an OldValue
            // only the first is applied.
            foreach (var s in byColumn[column])
            {
                if (!string.Equals(inner, s.OldValue, StringComparison.Ordinal))
                    continue;

                var replacement = ToSqlLiteral(s.NewValue);
                // Removes both apostrophes as well as the content, because the replacement carries
                // its own quotes.
                sb.Remove(quoteStart, literalClose - quoteStart + 1);
                sb.Insert(quoteStart, replacement);
                // Counts one per matched row value. A single statement with many rows can add many
                // hits.
                counts[s] = counts.GetValueOrDefault(s) + 1;
                break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Find every <c>INSERT INTO [schema.]table (col1, col2, ...)</c> header
    /// in <paramref name="text"/>, walk to the next <c>VALUES (row)</c>
    /// list, and yield one <c>(Column, ValueStart, ValueEnd)</c> tuple per
    /// value position. Columns are normalized (brackets, double-quotes,
    /// backticks stripped) for case-insensitive comparison by callers.
    ///
    /// Skips an <c>INSERT ... SELECT FROM</c> form because the column /
    /// value pairing doesn't survive a SELECT projection.
    /// </summary>
    private static IEnumerable<(string Column, int ValueStart, int ValueEnd)> EnumerateInsertColumnValues(
        string text)
    {
        if (string.IsNullOrEmpty(text))
            yield break;

        foreach (Match m in InsertHeaderRegex.Matches(text))
        {
            // m.Length-1 indexes the '(' inside the match; record it as
            // the open paren of the column list. The regex is built to end
            // exactly at that paren so this is unambiguous.
            var parenOpen = m.Index + m.Length - 1;
            var parenClose = FindMatchingParen(text, parenOpen);
            if (parenClose < 0)
                continue;

            // Columns are normalized here so that [Name], "Name" and `Name` all compare as Name.
            var columns = SplitTopLevelRanges(text, parenOpen + 1, parenClose)
                .Select(r => StripBrackets(text[r.Start..r.End].Trim()))
                .ToList();

            if (columns.Count == 0)
                continue;

            // Walk past whitespace to find the VALUES keyword that opens the
            // row list. Skip if this is the INSERT INTO ... SELECT FROM ... form.
            var pos = SkipWhitespace(text, parenClose + 1);
            // Anything other than VALUES right after the column list, such as SELECT or DEFAULT,
            // yields no candidates for this header.
            if (pos < 0 || !StartsWithKeyword(text, pos, "VALUES"))
                continue;

            // Yield every row's values paired with its column header.
            for (var i = pos + "VALUES".Length; i < text.Length; i++)
            {
                i = SkipWhitespace(text, i);
                if (i < 0 || i >= text.Length || text[i] != '(')
                    break;
                var rowOpen = i;
                var rowClose = FindMatchingParen(text, rowOpen);
                if (rowClose < 0)
                    break;
                var values = SplitTopLevelRanges(text, rowOpen + 1, rowClose);
                // Pairing is positional. A row with a different number of top-level values is
                // skipped because its values cannot be assigned to columns.
                if (values.Count == columns.Count)
                {
                    for (var v = 0; v < columns.Count; v++)
                        yield return (columns[v], values[v].Start, values[v].End);
                }
                // else: column/value count mismatch; skip this row but keep going.

                i = rowClose + 1;
                i = SkipWhitespace(text, i);
                // The row list ends at the first non-comma after a row, such as ';', GO or the
                // next statement.
                if (i < 0 || i >= text.Length || text[i] != ',')
                    break;
            }
        }
    }

    private static List<(int Start, int End)> SplitTopLevelRanges(string text, int start, int end)
    {
        // Split [start, end) on commas at paren-depth 0 and outside string
        // literals. Returns spans for each element, including the leading
        // whitespace + apostrophes inside the literal. Caller trims as
        // needed. End is exclusive and points at the closing paren / EOF.
        var result = new List<(int Start, int End)>();
        var depth = 0;
        var inString = false;
        var elemStart = start;

        for (var i = start; i < end; i++)
        {
            var ch = text[i];

            // Apostrophes toggle literal state so commas inside 'a, b' do not split values.
            if (ch == '\'')
            {
                if (inString && i + 1 < end && text[i + 1] == '\'')
                {
                    i++; // skip the second quote of the doubled-quote escape
                    continue;
                }
                inString = !inString;
                continue;
            }

            if (inString)
                continue;

            if (ch == '(')
                depth++;
            else if (ch == ')')
                depth--;
            else if (ch == ',' && depth == 0)
            {
                result.Add((elemStart, i));
                elemStart = i + 1;
            }
        }

        // An empty list "()" yields no elements, so the header is skipped. A trailing comma adds
        // no empty final element.
        if (elemStart < end)
            result.Add((elemStart, end));

        return result;
    }

    private static int FindMatchingParen(string text, int openIdx)
    {
        // Returns the index of the ')' that closes the '(' at openIdx.
        // Skips parens inside SQL string literals (with '' escape handled)
        // so VALUES ('a (test) b', 1) still resolves cleanly.
        var depth = 0;
        var inString = false;
        for (var i = openIdx; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch == '\'')
            {
                if (inString && i + 1 < text.Length && text[i + 1] == '\'')
                {
                    i++;
                    continue;
                }
                inString = !inString;
                continue;
            }
            if (inString)
                continue;
            if (ch == '(')
                depth++;
            else if (ch == ')')
            {
                depth--;
                // Reaching depth 0 means the paren at openIdx is closed. The first iteration
                // always raises depth to 1 because openIdx is a '('.
                if (depth == 0)
                    return i;
            }
        }
        // Unbalanced input reports -1 and the statement or row is skipped.
        return -1;
    }

    private static int FindLiteralClose(StringBuilder sb, int literalOpen)
    {
        // Returns the index of the closing single-quote of the literal that
        // opens at literalOpen, or -1 on malformed input (unterminated).
        for (var i = literalOpen + 1; i < sb.Length; i++)
        {
            if (sb[i] != '\'')
                continue;
            if (i + 1 < sb.Length && sb[i + 1] == '\'')
            {
                // Steps over the second apostrophe, so 'it''s' closes only at the final quote.
                i++; // doubled-quote escape; the second quote stays inside the literal
                continue;
            }
            return i;
        }
        return -1;
    }

    private static int SkipWhitespace(string text, int from)
    {
        while (from < text.Length && char.IsWhiteSpace(text[from]))
            from++;
        return from;
    }

    private static bool StartsWithKeyword(string text, int from, string keyword)
    {
        if (from + keyword.Length > text.Length) return false;
        for (var k = 0; k < keyword.Length; k++)
        {
            // The keyword argument must be upper case. Text case is normalized, so values, Values
            // and VALUES all match.
            if (char.ToUpperInvariant(text[from + k]) != keyword[k])
                return false;
        }
        // Require the keyword to end at a non-identifier boundary.
        if (from + keyword.Length < text.Length && char.IsLetterOrDigit(text[from + keyword.Length]))
            return false;
        return true;
    }

    private static string StripBrackets(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return raw;
        // Strips wrapping characters from each end independently. For example, [Name] becomes Name
        // and "Name" becomes Name.
        return raw.Trim().TrimStart('[', '"', '`').TrimEnd(']', '"', '`');
    }
}

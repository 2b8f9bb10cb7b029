/*
 * Resolves configured database-name expressions against the connection's database name, and
 * separately substitutes ${...} markers in strings. Resolve scans the expression, copies literal
 * text and turns $$ into '$'. Each $( ... ) token is cut out with FindMatchingParen and handed to
 * ResolveToken. ResolveToken splits the token on top-level '|' with SplitTopLevel, checks that the
 * first segment is the ConnectionDatabase source, and runs the remaining segments through
 * ApplyTransform in order. Every failure is returned as a FluentResults Result rather than thrown,
 * and the first failure ends the whole resolution.
 */
using System;
using FluentResults;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EldeTia.Common.Utils;

namespace EldeTia.Common.Utils
{
    /// <summary>
    /// Resolves database name expressions and substitutes variable markers in strings.
    /// </summary>
    public static class DatabaseNameResolver
    {
        /// <summary>
        /// The only source name a token may start with; ResolveToken compares it ignoring case.
        /// </summary>
        private const string ConnectionDatabaseSource = "ConnectionDatabase";

        /// <summary>
        /// Substitutes variable markers as literal strings.
        /// </summary>
        /// <param name="expression">The string containing variable markers that should be substituted.</param>
        /// <param name="variables">The variables must be a dictionary of string markers to their substitutions.</param>
        public static string SubstituteVariables(string expression, IReadOnlyDictionary<string, string> variables)
        {
            // Null, blank or variable-free input is returned exactly as given, which may be null.
            if (string.IsNullOrWhiteSpace(expression) || variables == null || variables.Count == 0)
                return expression;

            var result = expression;
            foreach (var kvp in variables)
            {
                var token = kvp.Key;
                // Keys of length two or less are skipped before the prefix and suffix checks; the
                // shortest key that can pass is "${}".
                if (token == null || token.Length <= 2)
                    continue;
                // Only keys written in the full ${name} form are substituted; bare names are
                // ignored.
                if (!token.StartsWith("${", StringComparison.Ordinal) || !token.EndsWith("}", StringComparison.Ordinal))
                    continue;
                // A null value removes the marker. Replacements run in dictionary order, so a
                // later key also replaces matching text inserted by an earlier value.
                result = result.Replace(token, kvp.Value ?? string.Empty, StringComparison.Ordinal);
            }
            return result;
        }

        /// <summary>
        /// Resolves database expressions that may contain variables or transforms into a string.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <param name="connectionDatabase">The connection database result.</param>
        public static Result<string> Resolve(string expression, string connectionDatabase)
        {
            // A blank expression means "use the connection database as is"; that value is returned
            // untrimmed and without the empty-name check below.
            if (string.IsNullOrWhiteSpace(expression))
                return Result.Ok(connectionDatabase);

            var builder = new StringBuilder();
            var index = 0;

            while (index < expression.Length)
            {
                var character = expression[index];

                // A '$' that is the last character, or is followed by anything other than '$' or
                // '(', falls through and is copied literally.
                if (character == '$' && index + 1 < expression.Length)
                {
                    // "$$" is the escape for a literal dollar sign, for example "a$$b" gives
                    // "a$b".
                    if (expression[index + 1] == '$')
                    {
                        builder.Append('$');
                        index += 2;
                        continue;
                    }

                    if (expression[index + 1] == '(')
                    {
                        // The search starts on the '(' itself, so the depth count reaches 1 there
                        // and the first return happens at its matching ')'.
                        var close = FindMatchingParen(expression, index + 1);
                        if (close < 0)
                            return Result.Fail($"Unterminated token in database expression '{expression}'");

                        // Takes the text strictly between "$(" and the closing ')', for example
                        // "ConnectionDatabase|upper()".
                        var tokenContent = expression.Substring(index + 2, close - index - 2);
                        var resolved = ResolveToken(tokenContent, connectionDatabase, expression);
                        if (resolved.IsFailed)
                            return resolved;

                        builder.Append(resolved.Value);
                        index = close + 1;
                        continue;
                    }
                }

                builder.Append(character);
                index++;
            }

            // The final name is trimmed and must not be empty. For example
            // "$(ConnectionDatabase|replace(app,''))" with "app" replaces "app" by "" and fails
            // here.
            var result = builder.ToString().Trim();
            if (result.Length == 0)
                return Result.Fail($"Database expression '{expression}' resolved to an empty name");

            return Result.Ok(result);
        }

        // Regex is executed against configuration-supplied patterns; bound backtracking so a
        // pathological pattern cannot stall the process.
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

        // $(source|transform[|transform...]) with source=ConnectionDatabase, transforms:
        // replace(find,repl) regex(pattern,repl) part(delimiter,index) upper() lower()
        private static Result<string> ResolveToken(string token, string connectionDatabase, string expression)
        {
            // '|' inside parentheses or quotes does not split, so a regex argument such as
            // regex('a|b',x) stays in one segment.
            var segments = SplitTopLevel(token, '|');
            if (segments.Count == 0 || string.IsNullOrWhiteSpace(segments[0]))
                return Result.Fail($"Empty token in database expression '{expression}'");

            var source = segments[0].Trim();
            if (!source.Equals(ConnectionDatabaseSource, StringComparison.OrdinalIgnoreCase))
                return Result.Fail($"Unknown source '{source}' in database expression '{expression}'; expected '{ConnectionDatabaseSource}'");

            // Transforms apply left to right, each to the previous output. With "app_prod",
            // "|part(_,-1)|upper()" gives "prod" and then "PROD".
            var value = connectionDatabase;
            for (int i = 1; i < segments.Count; i++)
            {
                var transformed = ApplyTransform(segments[i].Trim(), value, expression);
                if (transformed.IsFailed)
                    return transformed;
                value = transformed.Value;
            }

            return Result.Ok(value);
        }

        private static Result<string> ApplyTransform(string transform, string value, string expression)
        {
            if (transform.Length == 0)
                return Result.Fail($"Empty transform in database expression '{expression}'");

            // A transform written without parentheses, such as "upper", keeps the whole text as
            // its name and gets no arguments.
            string name = transform;
            var args = new List<string>();
            var open = transform.IndexOf('(');
            if (open >= 0)
            {
                if (!transform.EndsWith(')'))
                    return Result.Fail($"Malformed transform '{transform}' in database expression '{expression}'");
                name = transform.Substring(0, open).Trim();
                // Arguments are everything between the first '(' and the final ')', so nested
                // parentheses stay inside the argument text.
                var argText = transform.Substring(open + 1, transform.Length - open - 2);
                // Arguments are trimmed before unquoting, so surrounding spaces are kept only when
                // written inside quotes, as in ' x '.
                args = SplitTopLevel(argText, ',').Select(a => Unquote(a.Trim())).ToList();
            }

            switch (name.ToLowerInvariant())
            {
                case "replace":
                    if (args.Count != 2 || args[0].Length == 0)
                        return Result.Fail($"Transform 'replace' in '{expression}' requires two arguments: replace(find,repl)");
                    // The search text is matched ignoring case, so replace(PROD,test) also changes
                    // "prod".
                    return Result.Ok(value.Replace(args[0], args[1], StringComparison.OrdinalIgnoreCase));

                case "regex":
                    if (args.Count != 2 || args[0].Length == 0)
                        return Result.Fail($"Transform 'regex' in '{expression}' requires two arguments: regex(pattern,repl)");
                    try
                    {
                        // The pattern comes from configuration, so an invalid pattern or a timeout
                        // is turned into a failed Result rather than thrown.
                        return Result.Ok(Regex.Replace(value, args[0], args[1], RegexOptions.None, RegexTimeout));
                    }
                    catch (ArgumentException ex)
                    {
                        return Result.Fail($"Invalid regex pattern '{args[0]}' in database expression '{expression}': {ex.Message}");
                    }
                    catch (RegexMatchTimeoutException)
                    {
                        return Result.Fail($"Regex pattern '{args[0]}' in database expression '{expression}' timed out");
                    }

                case "part":
                    if (args.Count != 2 || args[0].Length == 0 || !int.TryParse(args[1], out int index))
                        return Result.Fail($"Transform 'part' in '{expression}' requires two arguments: part(delimiter,index)");
                    // The delimiter is a whole string, and empty pieces are kept, so "a__b" split
                    // on "_" has three parts.
                    var parts = value.Split(args[0], StringSplitOptions.None);
                    // Negative indexes count from the end. With three parts, -1 becomes 3 + -1 =
                    // 2, the last part.
                    var actual = index < 0 ? parts.Length + index : index;
                    if (actual < 0 || actual >= parts.Length)
                        return Result.Fail($"Transform 'part({args[0]},{index})' in '{expression}' is out of range: '{value}' has {parts.Length} part(s)");
                    return Result.Ok(parts[actual]);

                case "upper":
                    if (args.Count != 0)
                        return Result.Fail($"Transform 'upper' in '{expression}' takes no arguments");
                    return Result.Ok(value.ToUpperInvariant());

                case "lower":
                    if (args.Count != 0)
                        return Result.Fail($"Transform 'lower' in '{expression}' takes no arguments");
                    return Result.Ok(value.ToLowerInvariant());

                default:
                    return Result.Fail($"Unknown transform '{name}' in database expression '{expression}'");
            }
        }

        // Strips surrounding single quotes; ''-escaped single quotes collapse to one quote.
        private static string Unquote(string arg)
        {
            // Only an argument wrapped in single quotes on both ends is unquoted. For example
            // 'it''s' becomes it's.
            if (arg.Length >= 2 && arg[0] == '\'' && arg[^1] == '\'')
                return arg.Substring(1, arg.Length - 2).Replace("''", "'", StringComparison.Ordinal);
            return arg;
        }

        // Finds the ')' that closes the paren at openIndex, skipping quoted text and nested parens.
        private static int FindMatchingParen(string text, int openIndex)
        {
            int depth = 0;
            bool inQuotes = false;
            for (int i = openIndex; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'')
                {
                    // Every quote toggles the state, so the doubled '' escape toggles twice and
                    // leaves the quoted state unchanged.
                    inQuotes = !inQuotes;
                    continue;
                }
                if (inQuotes)
                    continue;
                if (c == '(')
                    depth++;
                else if (c == ')')
                {
                    depth--;
                    if (depth == 0)
                        return i;
                }
            }
            // -1 signals that no closing parenthesis was found, and Resolve reports this as an
            // unterminated token.
            return -1;
        }

        // Splits on a separator outside quotes and parens; quoted sections keep their quotes.
        private static List<string> SplitTopLevel(string text, char separator)
        {
            var parts = new List<string>();
            int depth = 0;
            // Braces are tracked separately from parentheses, so a separator inside {...} does not
            // split. Their depth is clamped at zero.
            int braceDepth = 0;
            bool inQuotes = false;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'')
                {
                    inQuotes = !inQuotes;
                    continue;
                }
                if (inQuotes)
                    continue;
                if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (c == '{')
                    braceDepth++;
                else if (c == '}')
                    braceDepth = Math.Max(0, braceDepth - 1);
                else if (c == separator && depth == 0 && braceDepth == 0)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // The last piece is always added, so empty text yields one empty entry, and "a|"
            // yields "a" and "", which ApplyTransform rejects as an empty transform.
            parts.Add(text.Substring(start));
            return parts;
        }
    }
}

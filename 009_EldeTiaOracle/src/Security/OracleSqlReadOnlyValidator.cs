using System;
using System.Collections.Generic;

namespace EldeTia.Oracle.Security;

/// <summary>
/// Deterministic, self-contained read-only validator for Oracle SQL.
/// Tokenizes the query and permits only a single SELECT (or WITH...SELECT) statement
/// that references no prohibited keyword or object name.
/// </summary>
public static class OracleSqlReadOnlyValidator
{
    /// <summary>
    /// Every string literal becomes this one token, so words inside literals never reach the
    /// prohibition lists. Only unquoted tokens are skipped as placeholders, so a quoted identifier
    /// spelled _STR_ is still checked.
    /// </summary>
    private const string StringPlaceholder = "_STR_";

    /// <summary>
    /// Returns null when the query is accepted, otherwise a readable reason. Each literal, comment
    /// and terminator rule in the tokenizer affects which words reach the prohibition lists.
    /// </summary>
    public static string? Validate(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return "SQL query is required.";

        var tokens = Tokenize(sql);
        var statements = SegmentStatements(tokens);

        if (statements.Count == 0)
            return "SQL query is required.";

        if (statements.Count > 1)
            return "Multiple SQL statements are not allowed. Submit a single SELECT query.";

        // At this point there is exactly one non-empty statement.
        return ValidateStatement(statements[0]);
    }

    // ------------------------------------------------------------------
    // Tokenizer
    // ------------------------------------------------------------------

    private enum TokenType { Word, Number, Punctuation, StatementTerminator }

    private readonly record struct Token(TokenType Type, string Value, bool Quoted = false);

    /// <summary>Strips comments and string literals, collecting meaningful tokens.</summary>
    private static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        int i = 0;
        int len = sql.Length;

        while (i < len)
        {
            char c = sql[i];

            // Whitespace — skip.
            if (char.IsWhiteSpace(c)) { i++; continue; }

            // Line comment: --
            if (c == '-' && i + 1 < len && sql[i + 1] == '-')
            {
                // The newline itself is left for the whitespace branch to consume.
                i += 2;
                while (i < len && sql[i] != '\n' && sql[i] != '\r') i++;
                continue;
            }

            // Block comment: /* ... */
            if (c == '/' && i + 1 < len && sql[i + 1] == '*')
            {
                // An unterminated block comment swallows the rest of the input.
                i += 2;
                while (i + 1 < len && !(sql[i] == '*' && sql[i + 1] == '/')) i++;
                if (i + 1 < len) i += 2; else i = len;
                continue;
            }

            // Q-quoted string: Q'[...]' or Q'{...}' or Q'(...)' or Q'<...>' or Q'char...' (Nq'..' with unicode prefix).
            if ((c == 'n' || c == 'N') && i + 2 < len
                && (sql[i + 1] == 'q' || sql[i + 1] == 'Q') && sql[i + 2] == '\'')
            {
                // All literal prefixes must be tested before IsWordStart, otherwise q'[x]' would
                // tokenize as the word "q" followed by a plain string.
                i = SkipQQuote(sql, i + 3);
                tokens.Add(new Token(TokenType.Word, StringPlaceholder));
                continue;
            }
            if ((c == 'q' || c == 'Q') && i + 1 < len && sql[i + 1] == '\'')
            {
                i = SkipQQuote(sql, i + 2);
                tokens.Add(new Token(TokenType.Word, StringPlaceholder));
                continue;
            }

            // Unicode literal: N'...' — treated as a string placeholder.
            if ((c == 'n' || c == 'N') && i + 1 < len && sql[i + 1] == '\'')
            {
                i = SkipString(sql, i + 2);
                tokens.Add(new Token(TokenType.Word, StringPlaceholder));
                continue;
            }

            // String literal: '...' — handles ''doubled'' continuation.
            if (c == '\'')
            {
                // An unterminated literal runs to the end of the input, so everything after it is
                // hidden from the scan.
                i = SkipString(sql, i + 1);
                tokens.Add(new Token(TokenType.Word, StringPlaceholder));
                continue;
            }

            // Quoted identifier: "..."
            if (c == '"')
            {
                i = ReadQuotedIdentifier(sql, i + 1, tokens);
                continue;
            }

            // Statement terminator.
            if (c == ';')
            {
                tokens.Add(new Token(TokenType.StatementTerminator, ";"));
                i++;
                continue;
            }

            // Bare-slash terminator: a standalone "/" line (ignoring whitespace) ends a block.
            if (c == '/' && IsSlashTerminator(sql, i))
            {
                // Division such as "a / b" falls through to punctuation, because IsSlashTerminator
                // requires the slash to be alone on its line.
                tokens.Add(new Token(TokenType.StatementTerminator, "/"));
                i++;
                continue;
            }

            // Identifier or keyword.
            if (IsWordStart(c))
            {
                int start = i;
                while (i < len && IsWordPart(sql[i])) i++;
                // Dots are punctuation, so "sys.dbms_x" yields separate words and each part is
                // checked on its own.
                tokens.Add(new Token(TokenType.Word, sql.Substring(start, i - start)));
                continue;
            }

            // Numeric literal.
            if (char.IsDigit(c))
            {
                int start = i;
                while (i < len && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                tokens.Add(new Token(TokenType.Number, sql.Substring(start, i - start)));
                continue;
            }

            // Everything else is punctuation (operators, parens, commas, dots).
            tokens.Add(new Token(TokenType.Punctuation, c.ToString()));
            i++;
        }

        return tokens;
    }

    /// <summary>Reads a double-quoted identifier starting after the opening quote. Adds a token and returns the index after the close.</summary>
    private static int ReadQuotedIdentifier(string sql, int start, List<Token> tokens)
    {
        // The identifier ends at the next double quote. If it is unterminated, the rest of the
        // input becomes the identifier.
        int j = start;
        while (j < sql.Length && sql[j] != '"') j++;
        tokens.Add(new Token(TokenType.Word, sql.Substring(start, j - start), Quoted: true));
        return j < sql.Length ? j + 1 : j;
    }

    /// <summary>Skips a single-quoted string. Returns the index past the closing quote.</summary>
    private static int SkipString(string sql, int start)
    {
        int i = start;
        while (i < sql.Length)
        {
            if (sql[i] == '\'')
            {
                // A doubled quote stays inside the literal. For 'it''s', scanning continues past
                // "''" and stops after the final quote.
                if (i + 1 < sql.Length && sql[i + 1] == '\'') { i += 2; continue; }
                return i + 1;
            }
            i++;
        }
        return sql.Length;
    }

    /// <summary>Skips an Oracle q-quoted string. start is the delimiter char after q'.</summary>
    private static int SkipQQuote(string sql, int start)
    {
        if (start >= sql.Length) return sql.Length;
        // Bracket openers close with their partner. Any other character closes with itself, e.g.
        // q'!a'b!' ends after "!'".
        char delim = sql[start] switch
        {
            '[' => ']', '{' => '}', '(' => ')', '<' => '>', _ => sql[start]
        };
        for (int i = start + 1; i + 1 < sql.Length; i++)
        {
            if (sql[i] == delim && sql[i + 1] == '\'')
                return i + 2;
        }
        return sql.Length;
    }

    /// <summary>A "/" line is a SQL*Plus block terminator only when whitespace-only before it on the line.</summary>
    private static bool IsSlashTerminator(string sql, int i)
    {
        // Only whitespace may precede the slash on its line.
        int p = i - 1;
        while (p >= 0 && (sql[p] == ' ' || sql[p] == '\t')) p--;
        // A slash at the very start of the input (p < 0) also qualifies.
        if (p >= 0 && sql[p] != '\n' && sql[p] != '\r') return false;

        // Only whitespace may follow the slash on its line.
        int q = i + 1;
        while (q < sql.Length && (sql[q] == ' ' || sql[q] == '\t')) q++;
        if (q < sql.Length && sql[q] != '\n' && sql[q] != '\r') return false;

        return true;
    }

    private static bool IsWordStart(char c) => char.IsLetter(c) || c == '_' || c == '@' || c == '#' || c == '$';

    private static bool IsWordPart(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';

    // ------------------------------------------------------------------
    // Statement segmentation
    // ------------------------------------------------------------------

    /// <summary>Slices the token stream into statements at ";" and "/" terminators.</summary>
    private static List<List<Token>> SegmentStatements(List<Token> tokens)
    {
        var result = new List<List<Token>>();
        var current = new List<Token>();

        foreach (var token in tokens)
        {
            if (token.Type == TokenType.StatementTerminator)
            {
                // Empty statements are dropped, so "SELECT 1;;" or a trailing "/" still counts as
                // one statement. Input of only terminators or comments yields none.
                if (current.Count > 0)
                {
                    result.Add(current);
                    current = new List<Token>();
                }
            }
            else
            {
                current.Add(token);
            }
        }

        if (current.Count > 0)
            result.Add(current);

        return result;
    }

    // ------------------------------------------------------------------
    // Per-statement validation
    // ------------------------------------------------------------------

    private static string? ValidateStatement(List<Token> stmt)
    {
        if (stmt.Count == 0)
            return "SQL query is required.";

        var first = stmt[0];

        // Opening keyword must be a bare SELECT or WITH.
        if (first.Type != TokenType.Word || first.Quoted || (!Eq(first.Value, "SELECT") && !Eq(first.Value, "WITH")))
        {
            // A query that opens with "(", a number or a quoted word is reported as "non-SELECT".
            string detected = first.Type == TokenType.Word && !first.Quoted
                ? first.Value.ToUpperInvariant() : "non-SELECT";
            return $"Prohibited statement: '{detected}'. Only read-only SELECT queries are allowed.";
        }

        // Scan every word token against the prohibition lists.
        for (int i = 0; i < stmt.Count; i++)
        {
            var token = stmt[i];
            if (token.Type != TokenType.Word) continue;

            // Skip string placeholders.
            if (!token.Quoted && token.Value == StringPlaceholder) continue;

            string word = token.Value;

            // Check object names (quoted or bare).
            string? nameError = CheckObjectName(word);
            // Object names are checked even when quoted, so "DBMS_LOB" in double quotes is still
            // rejected.
            if (nameError is not null) return nameError;

            // Check bare keyword list.
            if (!token.Quoted)
            {
                // Two-word statements are checked before the single keyword list.
                if (Eq(word, "EXECUTE")
                    && Eq(NextWord(stmt, i), "IMMEDIATE"))
                    return "Prohibited statement: 'EXECUTE IMMEDIATE'. Only read-only SELECT queries are allowed.";

                // COMMENT is not in ProhibitedKeywords, so it is rejected only when the next word
                // is ON.
                if (Eq(word, "COMMENT")
                    && Eq(NextWord(stmt, i), "ON"))
                    return "Prohibited statement: 'COMMENT ON'. Only read-only SELECT queries are allowed.";

                // INTO is prohibited (used in SELECT INTO) — matches "into" token.
                if (Eq(word, "INTO"))
                    return "Prohibited statement: 'SELECT INTO'. Only read-only SELECT queries are allowed.";

                // The set ignores case, so any bare occurrence of these words anywhere in the
                // statement rejects it, including "set" or "lock" used as column names.
                if (ProhibitedKeywords.Contains(word))
                    return $"Prohibited keyword: '{word.ToUpperInvariant()}'. Only read-only SELECT queries are allowed.";
            }
        }

        return null;
    }

    /// <summary>Checks a single token (bare or quoted) against prohibited object-name patterns.</summary>
    private static string? CheckObjectName(string name)
    {
        // DBMS_ / UTL_ package reference.
        if (StartsWithCi(name, "DBMS_") && name.Length > 5)
            return "Prohibited reference: 'DBMS_ package'. Only read-only SELECT queries are allowed.";

        if (StartsWithCi(name, "UTL_") && name.Length > 4)
            return "Prohibited reference: 'UTL_ package'. Only read-only SELECT queries are allowed.";

        if (StartsWithCi(name, "XP_") && name.Length > 3)
            return "Prohibited reference: 'xp_ procedure'. Only read-only SELECT queries are allowed.";

        if (ProhibitedObjectNames.Contains(name))
            return $"Prohibited reference: '{name.ToUpperInvariant()}'. Only read-only SELECT queries are allowed.";

        return null;
    }

    private static string? NextWord(List<Token> stmt, int afterIdx)
    {
        // Non-word tokens are skipped, but a string placeholder is a Word and is returned.
        for (int i = afterIdx + 1; i < stmt.Count; i++)
        {
            if (stmt[i].Type == TokenType.Word)
                return stmt[i].Value;
        }
        return null;
    }

    /// <summary>
    /// A null from NextWord at the end of a statement never matches.
    /// </summary>
    private static bool Eq(string? a, string b) =>
        a is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool StartsWithCi(string a, string prefix) =>
        a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------
    // Prohibited word sets
    // ------------------------------------------------------------------

    private static readonly HashSet<string> ProhibitedKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "UPSERT",
        "CREATE", "ALTER", "DROP", "TRUNCATE", "RENAME", "PURGE", "FLASHBACK",
        "GRANT", "REVOKE", "DENY",
        "COMMIT", "ROLLBACK", "SAVEPOINT",
        "EXEC", "EXECUTE", "CALL",
        "BEGIN", "DECLARE",
        "OPENROWSET", "OPENDATASOURCE", "OPENQUERY",
        "DBCC", "BULK", "BACKUP", "RESTORE", "SHUTDOWN",
        "FORALL", "LOCK", "ANALYZE",
        "USE", "SET",
        "AUTONOMOUS_TRANSACTION",
    };

    private static readonly HashSet<string> ProhibitedObjectNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "SP_EXECUTESQL", "SP_CONFIGURE", "SP_OACREATE", "SP_OAMETHOD", "SP_ADDEXTENDEDPROC",
        "SP_MAKEWEBTASK", "HTTPURITYPE", "URIFACTORY", "XDBURITYPE", "BFILENAME"
    };
}

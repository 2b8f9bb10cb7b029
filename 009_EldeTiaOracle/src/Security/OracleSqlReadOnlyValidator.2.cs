namespace EldeTia.Oracle.Security;

/// <summary>
/// Read-only SQL guard for the data editor (Oracle). Strips string/comment bodies so
/// prohibited keywords hidden there are not flagged, then rejects destructive statements,
/// multi-statement batches, procedure calls and DDL anywhere in the input.
/// </summary>
public static class OracleSqlReadOnlyValidator
{
    /// <summary>
    /// String literal bodies become this token, so keywords inside them are never checked.
    /// </summary>
    private const string StringPlaceholder = "_STR_";
    /// <summary>
    /// Quoted identifiers become this token unless they start with a package prefix, so a name like
    /// "DBMS_X" is still caught.
    /// </summary>
    private const string IdentifierPlaceholder = "_ID_";

    /// <summary>
    /// Matched case-insensitively against whole word tokens only, so DELETED or UPDATED_AT pass.
    /// </summary>
    private static readonly HashSet<string> ProhibitedKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "UPSERT",
        "CREATE", "ALTER", "DROP", "TRUNCATE", "RENAME", "PURGE",
        "FLASHBACK", "GRANT", "REVOKE", "DENY",
        "COMMIT", "ROLLBACK", "SAVEPOINT",
        "EXEC", "EXECUTE", "CALL", "BEGIN", "DECLARE",
        "OPENROWSET", "OPENDATASOURCE", "OPENQUERY", "DBCC", "BULK", "BACKUP", "RESTORE", "SHUTDOWN", "FORALL",
        "LOCK", "ANALYZE", "USE", "SET",
        "SP_EXECUTESQL", "SP_CONFIGURE", "SP_OACREATE", "SP_OAMETHOD", "SP_ADDEXTENDEDPROC", "SP_MAKEWEBTASK",
        "AUTONOMOUS_TRANSACTION", "HTTPURITYPE"
    };

    /// <summary>
    /// Returns null when the query is allowed, otherwise a message explaining the rejection.
    /// </summary>
    public static string? Validate(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return "SQL query is required.";
        }

        var tokens = Tokenize(sql);
        var statements = SegmentStatements(tokens);
        // Input that holds only comments or terminators yields no statements and is treated as
        // empty.
        if (statements.Count == 0)
        {
            return "SQL query is required.";
        }

        // A trailing ";" alone does not count as a second statement, because empty segments are
        // dropped.
        if (statements.Count > 1)
        {
            return "Multiple SQL statements are not allowed. Submit a single SELECT query.";
        }

        return ValidateStatement(statements[0]);
    }

    // --- Tokenizer ---------------------------------------------------------

    private readonly record struct Token(TokenType Type, string Value);

    private enum TokenType { Word, Number, Punctuation, StatementTerminator }

    private static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        var i = 0;
        var n = sql.Length;

        while (i < n)
        {
            var c = sql[i];

            // Whitespace
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            // Single-line comment: -- ...
            if (c == '-' && i + 1 < n && sql[i + 1] == '-')
            {
                i += 2;
                // Stops at the line break and leaves it in place, so a following "/" line can
                // still be seen as a terminator.
                while (i < n && sql[i] != '\n' && sql[i] != '\r')
                    i++;
                continue;
            }

            // Multi-line comment: /* ... */
            if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                i += 2;
                while (i + 1 < n && (sql[i] != '*' || sql[i + 1] != '/'))
                    i++;
                // An unterminated comment consumes the rest of the input.
                if (i + 1 < n) i += 2; else i = n;
                continue;
            }

            // National q-quote: nq'[...]' (checked before the plain q-quote and N'...')
            if (c is 'n' or 'N' && i + 2 < n && sql[i + 1] is 'q' or 'Q' && sql[i + 2] == '\'')
            {
                i = SkipQQuote(sql, i + 3);
                tokens.Add(new Token(TokenType.Word, StringPlaceholder));
                continue;
            }

            // q-quote: q'[...]' or Q'(...)'
            if (c is 'q' or 'Q' && i + 1 < n && sql[i + 1] == '\'')
            {
                i = SkipQQuote(sql, i + 2);
                tokens.Add(new Token(TokenType.Word, StringPlaceholder));
                continue;
            }

            // National string: N'...' (standalone)
            if (c is 'n' or 'N' && i + 1 < n && sql[i + 1] == '\'')
            {
                i = SkipString(sql, i + 2);
                tokens.Add(new Token(TokenType.Word, StringPlaceholder));
                continue;
            }

            // Regular string literal
            if (c == '\'')
            {
                i = SkipString(sql, i + 1);
                tokens.Add(new Token(TokenType.Word, StringPlaceholder));
                continue;
            }

            // Double-quoted identifier: "identifier" (package names are kept for the package checks)
            if (c == '"')
            {
                // An unterminated quote takes the rest of the input as the name.
                var start = ++i;
                while (i < n && sql[i] != '"')
                    i++;
                var name = sql[start..i];
                if (i < n) i++;
                tokens.Add(new Token(TokenType.Word, IsPackagePrefixed(name) ? name : IdentifierPlaceholder));
                continue;
            }

            // Bracket-quoted identifier: [identifier] (package names are kept for the package checks)
            if (c == '[')
            {
                var start = ++i;
                while (i < n && sql[i] != ']')
                    i++;
                var name = sql[start..i];
                if (i < n) i++;
                tokens.Add(new Token(TokenType.Word, IsPackagePrefixed(name) ? name : IdentifierPlaceholder));
                continue;
            }

            // Semicolon statement terminator
            if (c == ';')
            {
                tokens.Add(new Token(TokenType.StatementTerminator, ";"));
                i++;
                continue;
            }

            // Slash statement terminator (as a standalone / on its own line)
            if (c == '/' && IsSlashTerminator(sql, i))
            {
                tokens.Add(new Token(TokenType.StatementTerminator, "/"));
                i++;
                continue;
            }

            // Word / identifier / keyword
            if (IsWordStart(c))
            {
                var start = i;
                while (i < n && IsWordPart(sql[i]))
                    i++;
                tokens.Add(new Token(TokenType.Word, sql[start..i]));
                continue;
            }

            // Number
            if (char.IsDigit(c))
            {
                var start = i;
                while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.'))
                    i++;
                tokens.Add(new Token(TokenType.Number, sql[start..i]));
                continue;
            }

            // Punctuation (operators, parens, etc.)
            tokens.Add(new Token(TokenType.Punctuation, c.ToString()));
            i++;
        }

        return tokens;
    }

    /// <summary>Skip a regular string literal body (handles '' escapes), returning the index after it.</summary>
    private static int SkipString(string sql, int start)
    {
        var i = start;
        while (i < sql.Length)
        {
            if (sql[i] == '\'')
            {
                // In 'it''s' the doubled quote is skipped and scanning stays inside the literal.
                if (i + 1 < sql.Length && sql[i + 1] == '\'')
                {
                    i += 2; // doubled '' — stay inside the string
                    continue;
                }
                return i + 1;        // closing quote
            }
            i++;
        }
        return sql.Length;           // unterminated — treat as the rest of the input
    }

    /// <summary>Skip a q-quote body (q'[...]' etc.), returning the index after it.</summary>
    private static int SkipQQuote(string sql, int start)
    {
        if (start >= sql.Length)
        {
            return sql.Length;
        }

        var open = sql[start];
        // Bracket-like delimiters close with their partner; any other character, such as !, closes
        // itself, so q'!x!' ends at "!'".
        var close = open switch
        {
            '[' => ']',
            '{' => '}',
            '(' => ')',
            '<' => '>',
            _ => open
        };

        // Starts after the opening delimiter, so q'[]' closes at the "]" at start+1.
        for (var i = start + 1; i + 1 < sql.Length; i++)
        {
            if (sql[i] == close && sql[i + 1] == '\'')
            {
                return i + 2; // closing delimiter followed by the closing quote
            }
        }

        return sql.Length;           // unterminated q-quote — the rest of the input
    }

    /// <summary>
    /// A "/" is a PL/SQL statement terminator when it stands alone on its own line
    /// (only spaces or tabs may surround it on that line).
    /// </summary>
    private static bool IsSlashTerminator(string sql, int i)
    {
        // Check if the only thing before "/" on this line is whitespace
        var j = i - 1;
        while (j >= 0 && (sql[j] == ' ' || sql[j] == '\t'))
            j--;
        // Reaching the start of the input also counts as the start of a line.
        if (j >= 0 && sql[j] != '\n' && sql[j] != '\r')
            return false;

        // Check if the only thing after "/" on this line is whitespace
        var k = i + 1;
        while (k < sql.Length && (sql[k] == ' ' || sql[k] == '\t'))
            k++;
        if (k < sql.Length && sql[k] != '\n' && sql[k] != '\r')
            return false;

        return true;
    }

    /// <summary>
    /// A bare prefix such as "DBMS_" is not a package name; at least one character must follow it.
    /// </summary>
    private static bool IsPackagePrefixed(string name) =>
        (StartsWithCi(name, "DBMS_") && name.Length > 5) ||
        (StartsWithCi(name, "UTL_") && name.Length > 4) ||
        (StartsWithCi(name, "XP_") && name.Length > 3);

    private static bool IsWordStart(char c) =>
        char.IsLetter(c) || c == '_' || c == '@' || c == '#' || c == '$';

    private static bool IsWordPart(char c) =>
        char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';

    // --- Segmenter ---------------------------------------------------------

    private static List<List<Token>> SegmentStatements(List<Token> tokens)
    {
        var statements = new List<List<Token>>();
        var current = new List<Token>();

        foreach (var token in tokens)
        {
            if (token.Type == TokenType.StatementTerminator)
            {
                // Consecutive terminators produce no empty statements.
                if (current.Count > 0)
                {
                    statements.Add(current);
                    current = [];
                }
            }
            else
            {
                current.Add(token);
            }
        }

        if (current.Count > 0)
        {
            statements.Add(current);
        }

        return statements;
    }

    // --- Statement validator ------------------------------------------------

    private static string? ValidateStatement(List<Token> stmt)
    {
        if (stmt.Count == 0)
        {
            return "SQL query is required.";
        }

        // 1) Leading verb must be SELECT or WITH
        var first = stmt[0];
        // Leading comments were already dropped, so the first real word must be SELECT or WITH.
        if (first.Type != TokenType.Word || !Eq(first.Value, "SELECT") && !Eq(first.Value, "WITH"))
        {
            var verb = first.Type == TokenType.Word ? first.Value.ToUpperInvariant() : "non-SELECT";
            return $"Prohibited statement: '{verb}'. Only read-only SELECT queries are allowed.";
        }

        // 2) Walk tokens to find prohibited constructs
        for (var i = 0; i < stmt.Count; i++)
        {
            var t = stmt[i];
            if (t.Type != TokenType.Word)
            {
                continue;
            }

            var val = t.Value;

            // Skip placeholders
            if (val == StringPlaceholder || val == IdentifierPlaceholder)
            {
                continue;
            }

            // Check for prohibited prefixes: DBMS_*, UTL_*, xp_*
            if (StartsWithCi(val, "DBMS_") && val.Length > 5)
            {
                return "Prohibited reference: 'DBMS_ package'. Only read-only SELECT queries are allowed.";
            }

            if (StartsWithCi(val, "UTL_") && val.Length > 4)
            {
                return "Prohibited reference: 'UTL_ package'. Only read-only SELECT queries are allowed.";
            }

            if (StartsWithCi(val, "XP_") && val.Length > 3)
            {
                return "Prohibited reference: 'xp_ procedure'. Only read-only SELECT queries are allowed.";
            }

            // Check EXECUTE IMMEDIATE
            if (Eq(val, "EXECUTE") && Eq(NextWord(stmt, i), "IMMEDIATE"))
            {
                return "Prohibited statement: 'EXECUTE IMMEDIATE'. Only read-only SELECT queries are allowed.";
            }

            // Check COMMENT ON
            if (Eq(val, "COMMENT") && Eq(NextWord(stmt, i), "ON"))
            {
                return "Prohibited statement: 'COMMENT ON'. Only read-only SELECT queries are allowed.";
            }

            // Check INTO (SELECT INTO not allowed)
            if (Eq(val, "INTO"))
            {
                return "Prohibited statement: 'SELECT INTO'. Only read-only SELECT queries are allowed.";
            }

            // Check generic prohibited keywords
            if (ProhibitedKeywords.Contains(val))
            {
                return $"Prohibited keyword: '{val.ToUpperInvariant()}'. Only read-only SELECT queries are allowed.";
            }
        }

        return null; // valid
    }

    /// <summary>
    /// Returns the next word token after afterIdx, or null if there is none.
    /// </summary>
    private static string? NextWord(List<Token> stmt, int afterIdx)
    {
        for (var i = afterIdx + 1; i < stmt.Count; i++)
        {
            if (stmt[i].Type == TokenType.Word)
            {
                return stmt[i].Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Null-safe, so a missing next word never matches.
    /// </summary>
    private static bool Eq(string? a, string b) =>
        a is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool StartsWithCi(string a, string prefix) =>
        a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
}

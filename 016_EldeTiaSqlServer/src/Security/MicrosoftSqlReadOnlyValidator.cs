using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EldeTia.SqlServer.Security;

/// <summary>
/// Acceptance check for agent-authored T-SQL: decides whether the text is a list of plain, read-only
/// <c>SELECT</c> statements. Anything else (DDL/DML, <c>SELECT … INTO</c>, transactions, procedure control
/// flow, declarations, ad-hoc external/remote data access, or unparseable text) is rejected with a reason.
/// </summary>
/// <remarks>
/// <see cref="Validate"/> parses the query with <c>TSql160Parser(initialQuotedIdentifiers: true)</c>, so the
/// check works on the syntax tree rather than on the text: a keyword inside a comment, a string or a quoted
/// identifier is not mistaken for a statement.
/// </remarks>
public static class MicrosoftSqlReadOnlyValidator
{
    /// <summary>
    /// Validates an agent-authored read-only SQL Server query.
    /// </summary>
    /// <param name="sql">The query text the agent proposed.</param>
    /// <returns><c>null</c> when the query is accepted for execution; otherwise the rejection reason.</returns>
    public static string? Validate(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return "SQL query is required.";

        // The true argument sets quoted identifiers on, so "x" is read as an identifier rather
        // than a string.
        var parser = new TSql160Parser(true);
        IList<ParseError>? errors;
        TSqlFragment tree;
        using (var reader = new StringReader(sql))
        {
            tree = parser.Parse(reader, out errors);
        }

        // Any parse error rejects the whole text, and only the first message is reported.
        if (errors is { Count: > 0 })
            return "SQL parse error: " + errors[0].Message;

        if (tree is not TSqlScript script)
            return "Only read-only SELECT queries are allowed.";

        var anyStatement = false;
        foreach (var batch in script.Batches)
        {
            foreach (var statement in batch.Statements)
            {
                // Validation stops at the first non-SELECT statement in any batch.
                anyStatement = true;
                // Only a plain SELECT passes. Everything else — DML, DDL, EXEC/EXECUTE, transactions,
                // USE, DECLARE/SET, IF/WHILE/BEGIN…END, SELECT … INTO — is rejected by name.
                if (statement is not SelectStatement select)
                    return "Prohibited statement: '" + DescribeStatement(statement) + "'. Only read-only SELECT queries are allowed.";
                // SELECT … INTO creates a table, so it is rejected even though its node type is
                // SelectStatement.
                if (select.Into is not null)
                    return "Prohibited statement: 'SELECT INTO'. Only read-only SELECT queries are allowed.";
            }
        }

        // Text holding only comments or separators parses but has no statements, so it is rejected
        // like empty input.
        if (!anyStatement)
            return "SQL query is required.";

        // A plain SELECT can still name external/remote data surfaces — rejected by name here.
        var referenceWall = new ReadOnlyAstVisitor();
        // The visitor runs after the statement check, so a statement error is reported before any
        // reference error.
        tree.Accept(referenceWall);
        return referenceWall.Error;
    }

    /// <summary>
    /// The readable T-SQL name for a rejected statement node; CREATE/ALTER/DROP are named by their verb and
    /// any other kind keeps its type name.
    /// </summary>
    private static string DescribeStatement(TSqlStatement statement) => statement switch
    {
        InsertStatement => "INSERT",
        UpdateStatement => "UPDATE",
        DeleteStatement => "DELETE",
        MergeStatement => "MERGE",
        TruncateTableStatement => "TRUNCATE",
        ExecuteStatement => "EXECUTE",
        BeginTransactionStatement => "BEGIN TRANSACTION",
        CommitTransactionStatement => "COMMIT",
        RollbackTransactionStatement => "ROLLBACK",
        SaveTransactionStatement => "SAVE TRANSACTION",
        UseStatement => "USE",
        DeclareVariableStatement or DeclareTableVariableStatement or DeclareCursorStatement => "DECLARE",
        SetVariableStatement or PredicateSetStatement => "SET",
        IfStatement => "IF",
        WhileStatement => "WHILE",
        BeginEndBlockStatement => "BEGIN…END",
        BulkInsertStatement => "BULK INSERT",
        GrantStatement => "GRANT",
        RevokeStatement => "REVOKE",
        DenyStatement => "DENY",
        _ => IsCreateAlterDrop(statement, out var verb) ? verb : statement.GetType().Name,
    };

    /// <summary>CREATE/ALTER/DROP statements have per-kind ScriptDom types (CreateProcedureStatement,
    /// AlterViewStatement, DropTableStatement, …) — classified by the verb prefix of the type name rather
    /// than enumerating every kind.</summary>
    private static bool IsCreateAlterDrop(TSqlStatement statement, out string verb)
    {
        // The check goes by type name prefix, so any future ScriptDom type starting with Create,
        // Alter or Drop is named by that verb.
        var name = statement.GetType().Name;
        if (name.StartsWith("Create", StringComparison.Ordinal)) { verb = "CREATE"; return true; }
        if (name.StartsWith("Alter", StringComparison.Ordinal)) { verb = "ALTER"; return true; }
        if (name.StartsWith("Drop", StringComparison.Ordinal)) { verb = "DROP"; return true; }
        verb = string.Empty;
        return false;
    }

    /// <summary>
    /// Reference-level visitor behind the statement check: rejects external and ad-hoc remote data
    /// surfaces by name. The first finding wins.
    /// </summary>
    private sealed class ReadOnlyAstVisitor : TSqlFragmentVisitor
    {
        public string? Error { get; private set; }

        // External / ad-hoc remote data surfaces.
        public override void Visit(OpenRowsetTableReference node) => Reject("OPENROWSET");
        public override void Visit(OpenQueryTableReference node) => Reject("OPENQUERY");
        public override void Visit(BulkOpenRowset node) => Reject("OPENROWSET (BULK)");
        public override void Visit(AdHocTableReference node) => Reject("OPENDATASOURCE");

        // The same surfaces may also appear as a schema-object function reference; rejected by name.
        public override void Visit(SchemaObjectFunctionTableReference node)
        {
            // A reference with no base identifier cannot name a prohibited surface and is skipped.
            var identifier = node.SchemaObject?.BaseIdentifier?.Value;
            if (identifier == null)
            {
                return;
            }

            if (string.Equals(identifier, "OPENROWSET", StringComparison.OrdinalIgnoreCase)
                || string.Equals(identifier, "OPENQUERY", StringComparison.OrdinalIgnoreCase)
                || string.Equals(identifier, "OPENDATASOURCE", StringComparison.OrdinalIgnoreCase))
            {
                Reject(identifier.ToUpperInvariant());
            }
        }

        private void Reject(string label)
        {
            // ??= keeps the first error found in traversal order.
            Error ??= "Prohibited reference: '" + label + "'. Only read-only SELECT queries are allowed.";
        }
    }
}

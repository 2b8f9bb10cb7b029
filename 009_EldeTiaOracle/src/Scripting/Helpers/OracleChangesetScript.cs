/*
 * Generates the PL/SQL text that checks a staged changeset against its target tables before it is
 * applied. WriteBanner prints the changeset and its per-table counts, then writes a block that
 * stops the run when the session compares text case- or accent-insensitively. WriteCheck builds,
 * per table, one SELECT for each kind of change the table has plus one for each cascade. It runs
 * them as a single UNION ALL cursor, counts conflicted and already-applied rows, and rolls back
 * and raises when any conflict is found. The small condition builders (AfterRows, BeforeRows,
 * RowsToApply, DeletedRows, NoAfter, NoBefore) tell before rows from after rows in the staging
 * table, and every generated query shares them.
 */
using System.Text;
using EldeTia.Database;
using DataScripter = EldeTia.Database.DataScripter;
using EldeTia.Oracle.Scripting.Extensions;
using EldeTia.Templates.Database;
using EldeTia.Templates.Model;
using Table = EldeTia.Templates.Model.Table;

namespace EldeTia.Oracle.Scripting.Helpers;

/// <summary>
/// Writes the PL/SQL that checks a changeset against its target tables before it is applied.
/// The staging table holds the rows before the change (marked BEFORE) and the rows after it;
/// each change is classified as still to apply, already applied or in conflict with the
/// target, and any conflict rolls back and stops the deployment.
/// </summary>
public static class OracleChangesetScript
{
    /// <summary>
    /// Action value that marks a staged row as the state before the change; RowsToApply treats any
    /// other value, and NULL, as a row to apply.
    /// </summary>
    public const string Before = "BEFORE";
    /// <summary>
    /// Action value searched for in a referenced table's staging rows by the cascade check; such a
    /// row means the referenced row goes away.
    /// </summary>
    public const string Delete = "DELETE";

    // A changeset that does not apply cleanly should be diagnosable from its output
    // alone; a thousand lines of it is not.
    private const int ConflictsListed = 50;
    /// <summary>
    /// Fixed aliases inside the generated SQL; the queries nest subqueries over the same tables, so
    /// each role keeps its own name: staged after and before rows, the target table, and the staged
    /// values read by Holds.
    /// </summary>
    public const string AfterRowAlias = "DS_AFTER";
    public const string BeforeRowAlias = "DS_BEFORE";
    const string TargetAlias = "DS_TGT";
    const string ValuesAlias = "DS_VAL";

    /// <summary>
    /// Condition selecting the staged rows that carry no action, i.e. the rows after the change.
    /// </summary>
    public static string AfterRows( DataTemplate component )
    {
        ArgumentNullException.ThrowIfNull( component, nameof( component ) );

        // The column name is quoted, so its case must match the staging table's column exactly.
        return $"\"{component.GttActionColumn}\" IS NULL";
    }

    public static string AfterRows( DataTemplate component, string alias )
    {
        ArgumentNullException.ThrowIfNull( component, nameof( component ) );

        // The alias is prefixed to the quoted column, e.g. alias DS_AFTER gives
        // "DS_AFTER"."<action column>" IS NULL.
        return $"\"{alias}\"." + AfterRows( component );
    }

    /// <summary>
    /// Every staged row that is not a before row.
    /// </summary>
    public static string RowsToApply( DataTemplate component, string alias )
    {
        ArgumentNullException.ThrowIfNull( component, nameof( component ) );

        var action = $"\"{alias}\".\"{component.GttActionColumn}\"";

        // The explicit IS NULL is needed because NULL <> 'BEFORE' is unknown in SQL, so after
        // rows, whose action is NULL, would otherwise drop out.
        return $"({action} IS NULL OR {action} <> '{Before}')";
    }

    public static string BeforeRows( DataTemplate component, string alias )
    {
        ArgumentNullException.ThrowIfNull( component, nameof( component ) );

        return $"\"{alias}\".\"{component.GttActionColumn}\" = '{Before}'";
    }

    /// <summary>
    /// Alias and filter for the before rows that have no matching row after the change.
    /// </summary>
    public static string DeletedRows( DataTemplate component, TableDefinition tableDef )
    {
        ArgumentNullException.ThrowIfNull( component, nameof( component ) );
        ArgumentNullException.ThrowIfNull( tableDef, nameof( tableDef ) );

        // The result starts with the quoted alias, not a table, so callers prepend "FROM " plus
        // the staging table name to get FROM staging "DS_BEFORE" WHERE ...
        return $"\"{BeforeRowAlias}\" WHERE {BeforeRows( component, BeforeRowAlias )} " +
            $"AND {NoAfter( component, tableDef )}";
    }

    /// <summary>
    /// Where this changeset came from and what it changes per table, followed by the
    /// session collation check.
    /// </summary>
    public static void WriteBanner( ISqlWriter writer, DataTemplate component,
        EldeTia.Repository.Model.ISqlComponent item, DataScripter.ChangesetStaging changeset,
        IReadOnlyDictionary<int, TableDefinition> tables )
    {
        ArgumentNullException.ThrowIfNull( writer, nameof( writer ) );
        ArgumentNullException.ThrowIfNull( component, nameof( component ) );
        ArgumentNullException.ThrowIfNull( item, nameof( item ) );
        ArgumentNullException.ThrowIfNull( changeset, nameof( changeset ) );
        ArgumentNullException.ThrowIfNull( tables, nameof( tables ) );

        // Text doubles single quotes so values containing an apostrophe do not end the PL/SQL
        // string literal early.
        writer.WriteLine( $"dbms_output.put_line('INFO: Changeset : {Text( changeset.WorkItem )} : {Text( item.Category )}.{Text( item.Name )}');" );

        foreach ( Table t in component.Tables )
        {
            DataScripter.ChangesetTableCounts counts = changeset.CountsFor( t.Id );

            // A table is listed only when it has staged changes and a definition in the
            // dictionary; anything else is skipped silently.
            if ( counts.Total == 0 || !tables.TryGetValue( t.Id, out TableDefinition? td ) )
            {
                continue;
            }

            writer.WriteLine( $"dbms_output.put_line('INFO: Changeset : {Text( OracleGeneralScript.GetQualifiedName( td ) )} : " +
                $"Inserts {counts.Inserts} : Updates {counts.Updates} : Deletes {counts.Deletes}');" );
        }

        writer.WriteLine();

        // Written after the info lines, so the changeset and its counts are already in the output
        // when this check raises.
        WriteCaseInsensitiveSessionCheck( writer, changeset );
    }

    /// <summary>
    /// Stops the deployment when the session compares text case- or accent-insensitively,
    /// since the checks rely on exact comparison of values.
    /// </summary>
    static void WriteCaseInsensitiveSessionCheck( ISqlWriter writer, DataScripter.ChangesetStaging changeset )
    {
        // The joined key list is capped at 1500 characters plus "...", e.g. a 1600-character list
        // becomes 1503, to bound the length of the error message.
        string keys = string.Join( "; ", changeset.CaseOnlyKeyChanges );

        if ( keys.Length > 1500 )
        {
            keys = keys.Substring( 0, 1500 ) + "...";
        }

        // The message names the case-only key changes when there are any; otherwise it gives the
        // general reason that exact comparison is required.
        string why = changeset.CaseOnlyKeyChanges.Count > 0
            ? $"changes keys only in case ({Text( keys )}), which this session cannot tell apart"
            : "is checked and applied by comparing values exactly, which this session cannot do";

        writer.WriteLine( "DECLARE" );
        writer.Indentation( true );
        writer.WriteLine( "v_nls_comp VARCHAR2(64);" );
        writer.WriteLine( "v_nls_sort VARCHAR2(64);" );
        writer.Indentation( false );
        writer.WriteLine( "BEGIN" );
        writer.Indentation( true );
        writer.WriteLine( "SELECT VALUE INTO v_nls_comp FROM NLS_SESSION_PARAMETERS WHERE PARAMETER = 'NLS_COMP';" );
        writer.WriteLine( "SELECT VALUE INTO v_nls_sort FROM NLS_SESSION_PARAMETERS WHERE PARAMETER = 'NLS_SORT';" );
        // Only LINGUISTIC or ANSI comparison with a sort name ending in _CI or _AI fails; under
        // BINARY comparison the sort setting does not affect equality. The underscore is escaped
        // because it is a LIKE wildcard.
        writer.WriteLine( "IF v_nls_comp IN ('LINGUISTIC', 'ANSI') AND " +
            "(UPPER(v_nls_sort) LIKE '%\\_CI' ESCAPE '\\' OR UPPER(v_nls_sort) LIKE '%\\_AI' ESCAPE '\\') THEN" );
        writer.Indentation( true );
        // Uses -20001, apart from the -20000 of a conflict; the session's actual NLS values are
        // concatenated into the message at run time.
        writer.WriteLine( $"RAISE_APPLICATION_ERROR(-20001, 'Changeset {Text( changeset.WorkItem )} {why}: " +
            "it compares text case-insensitively (NLS_COMP ' || v_nls_comp || ', NLS_SORT ' || v_nls_sort || '). " +
            "Deploy it from a session that compares exactly.');" );
        writer.Indentation( false );
        writer.WriteLine( "END IF;" );
        writer.Indentation( false );
        writer.WriteLine( "END;" );
        writer.WriteLine();
    }

    public static void WriteCheck( ISqlWriter writer, DataTemplate component, TableDefinition tableDef,
        DataScripter.ChangesetStaging changeset, IReadOnlyList<JoinTable> cascades )
    {
        ArgumentNullException.ThrowIfNull( writer, nameof( writer ) );
        ArgumentNullException.ThrowIfNull( component, nameof( component ) );
        ArgumentNullException.ThrowIfNull( tableDef, nameof( tableDef ) );
        ArgumentNullException.ThrowIfNull( changeset, nameof( changeset ) );
        ArgumentNullException.ThrowIfNull( cascades, nameof( cascades ) );

        DataScripter.ChangesetTableCounts counts = changeset.CountsFor( tableDef.RequireTable.Id );

        // A table with no changes of its own is still checked when cascades are given, because a
        // delete staged for a referenced table can conflict with its rows.
        if ( counts.Total == 0 && cascades.Count == 0 )
        {
            return;
        }

        string staging = component.GetTempTableName( tableDef );
        string target = OracleGeneralScript.GetQualifiedName( tableDef );
        ColumnDefinition[] compared = tableDef.GetUpdateColumnDefinitions();
        // True only when at least one update column is stored and has UpdateTrigger set; otherwise
        // Holds cannot compare values and falls back to mere presence.
        bool hasCompared = compared.Any( u => !u.IsComputed && u.UpdateTrigger );
        ColumnDefinition[] alternateKeys = tableDef.GetAlternativeKeyDefinitions();

        // A target row exists with the same identity as the staged row under keyRow.
        string Found( string keyRow ) =>
            $"EXISTS (SELECT 1 FROM {target} \"{TargetAlias}\" WHERE {Keys( component, tableDef, TargetAlias, keyRow )})";

        // Counts target rows matching by alternate key, unless the table is identified by its own
        // key; more than one match makes the change ambiguous and it is classed as a conflict.
        string Duplicated( string keyRow ) =>
            $"(SELECT COUNT(1) FROM {target} \"{TargetAlias}\" WHERE " +
            (alternateKeys.Length > 0 && !IdentifiedByOwnKey( component, tableDef )
                ? string.Join( " AND ", alternateKeys.Select( cd => $"\"{keyRow}\".\"{cd.Name}\" = \"{TargetAlias}\".\"{cd.Name}\"" ) )
                : Keys( component, tableDef, TargetAlias, keyRow )) +
            ") > 1";

        // True when the target row holds the compared values of the staged row (before or
        // after, as chosen by valuesRow); MINUS compares NULLs as equal.
        string Holds( string keyRow, string valuesRow )
        {
            // With no compared columns, "holds the values" reduces to "the row exists".
            if ( !hasCompared )
            {
                return Found( keyRow );
            }

            // Selects whether the before or the after staged row of that key supplies the values.
            string valuesIs = valuesRow == BeforeRowAlias ? BeforeRows( component, ValuesAlias ) : AfterRows( component, ValuesAlias );

            // Staged values MINUS target values is empty exactly when the target holds every
            // compared value of that staged row; NOT EXISTS turns that into true.
            return $"NOT EXISTS (SELECT {OracleGeneralScript.GetUpdateColumnCriteria( compared, ValuesAlias, true )} FROM {staging} \"{ValuesAlias}\" " +
                $"WHERE {Keys( component, tableDef, ValuesAlias, keyRow )} AND {valuesIs} " +
                $"MINUS SELECT {OracleGeneralScript.GetUpdateColumnCriteria( compared, TargetAlias, false )} FROM {target} \"{TargetAlias}\" " +
                $"WHERE {Keys( component, tableDef, TargetAlias, keyRow )})";
        }

        // Each entry is one SELECT yielding DS_CHANGE, DS_STATUS and DS_KEY, so all of them can be
        // chained with UNION ALL.
        List<string> sources = [ ];

        // CASE order matters: a duplicate wins first, an absent target row means Apply, a target
        // already holding the after values means Applied (e.g. a rerun), and an existing row with
        // other values is a conflict.
        if ( counts.Inserts > 0 )
        {
            sources.Add( string.Join( Environment.NewLine,
                "SELECT 'Insert' AS \"DS_CHANGE\", CASE",
                "    WHEN " + Duplicated( AfterRowAlias ) + " THEN 'Conflict'",
                "    WHEN NOT " + Found( AfterRowAlias ) + " THEN 'Apply'",
                "    WHEN " + Holds( AfterRowAlias, AfterRowAlias ) + " THEN 'Applied'",
                "    ELSE 'Conflict'",
                "END AS \"DS_STATUS\", " + KeyText( tableDef, AfterRowAlias ) + " AS \"DS_KEY\"",
                $"FROM {staging} \"{AfterRowAlias}\"",
                // An after row without a before row is an insert.
                "WHERE " + AfterRows( component, AfterRowAlias ) + " AND " + NoBefore( component, tableDef ) ) );
        }

        // The after row is joined to its before row by key. A missing target is a conflict.
        // Applied is tested before Apply, so an update whose compared before and after values are
        // equal reports Applied. A target matching neither means the row changed since the
        // changeset was made.
        if ( counts.Updates > 0 )
        {
            sources.Add( string.Join( Environment.NewLine,
                "SELECT 'Update' AS \"DS_CHANGE\", CASE",
                "    WHEN " + Duplicated( AfterRowAlias ) + " THEN 'Conflict'",
                "    WHEN NOT " + Found( AfterRowAlias ) + " THEN 'Conflict'",
                "    WHEN " + Holds( AfterRowAlias, AfterRowAlias ) + " THEN 'Applied'",
                "    WHEN " + Holds( AfterRowAlias, BeforeRowAlias ) + " THEN 'Apply'",
                "    ELSE 'Conflict'",
                "END AS \"DS_STATUS\", " + KeyText( tableDef, AfterRowAlias ) + " AS \"DS_KEY\"",
                $"FROM {staging} \"{AfterRowAlias}\"",
                $"INNER JOIN {staging} \"{BeforeRowAlias}\" ON {Keys( component, tableDef, BeforeRowAlias, AfterRowAlias )}",
                "AND " + BeforeRows( component, BeforeRowAlias ),
                "WHERE " + AfterRows( component, AfterRowAlias ) ) );
        }

        // For deletes the before row drives the check: an absent target row is already Applied, a
        // target still holding the before values is Apply, anything else conflicts.
        if ( counts.Deletes > 0 )
        {
            sources.Add( string.Join( Environment.NewLine,
                "SELECT 'Delete' AS \"DS_CHANGE\", CASE",
                "    WHEN " + Duplicated( BeforeRowAlias ) + " THEN 'Conflict'",
                "    WHEN NOT " + Found( BeforeRowAlias ) + " THEN 'Applied'",
                "    WHEN " + Holds( BeforeRowAlias, BeforeRowAlias ) + " THEN 'Apply'",
                "    ELSE 'Conflict'",
                "END AS \"DS_STATUS\", " + KeyText( tableDef, BeforeRowAlias ) + " AS \"DS_KEY\"",
                "FROM " + staging + " " + DeletedRows( component, tableDef ) ) );
        }

        // Target rows that depend on a row the changeset deletes from the referenced table,
        // while the changeset does not delete them itself.
        foreach ( JoinTable jtb in cascades )
        {
            TableDefinition other = jtb.RequireReferenceTable;

            // Every cascade row is a conflict: a target row joined to a referenced staged DELETE
            // row, unless this table's own staging also deletes a row with the same key.
            sources.Add( string.Join( Environment.NewLine,
                "SELECT 'Cascade' AS \"DS_CHANGE\", 'Conflict' AS \"DS_STATUS\", " +
                KeyText( tableDef, tableDef.Alias ) + " AS \"DS_KEY\"",
                $"FROM {target} \"{tableDef.Alias}\"",
                $"INNER JOIN {component.GetTempTableName( other )} \"{other.Alias}\" ON {CascadeJoin( tableDef, jtb )}",
                $"WHERE \"{other.Alias}\".\"{component.GttActionColumn}\" = '{Delete}'",
                "AND NOT EXISTS (SELECT 1 FROM " + staging + " " + DeletedRows( component, tableDef ),
                "AND " + Keys( component, tableDef, BeforeRowAlias, tableDef.Alias ) + ")" ) );
        }

        // Counts may be non-zero without any insert, update or delete, or without cascades; then
        // no block is written at all.
        if ( sources.Count == 0 )
        {
            return;
        }

        // Per-table counters: already applied, conflicted, and conflicts printed so far.
        string applied = Variable( tableDef, "ca" );
        string conflicted = Variable( tableDef, "cc" );
        string listed = Variable( tableDef, "cl" );
        // Left unfinished on purpose: each use appends the rest of the message and the closing
        // parenthesis.
        string issue = "dbms_output.put_line('ERROR: Changeset Conflict : " + Text( target ) + " : '";

        writer.WriteLine( "-- CHANGESET CHECK : " + tableDef.Name );
        writer.WriteLine( "DECLARE" );
        writer.Indentation( true );
        writer.WriteLine( applied + " NUMBER := 0;" );
        writer.WriteLine( conflicted + " NUMBER := 0;" );
        writer.WriteLine( listed + " NUMBER := 0;" );
        writer.Indentation( false );
        writer.WriteLine( "BEGIN" );
        writer.Indentation( true );
        writer.WriteLine( "FOR r IN (" );
        writer.Indentation( true );

        for ( int i = 0; i < sources.Count; i++ )
        {
            if ( i > 0 )
            {
                writer.WriteLine( "UNION ALL" );
            }

            // Sources are split back into lines so the writer indents each one inside the cursor.
            foreach ( string line in sources[ i ].Split( Environment.NewLine ) )
            {
                writer.WriteLine( line );
            }
        }

        writer.Indentation( false );
        writer.WriteLine( ") LOOP" );
        writer.Indentation( true );
        writer.WriteLine( "IF r.\"DS_STATUS\" = 'Conflict' THEN" );
        writer.Indentation( true );
        writer.WriteLine( conflicted + " := " + conflicted + " + 1;" );
        // The listed counter rises only when a line is printed, so it stops at the limit while the
        // conflicted counter keeps counting.
        writer.WriteLine( $"IF {listed} < {ConflictsListed} THEN" );
        writer.Indentation( true );
        writer.WriteLine( issue + " || r.\"DS_CHANGE\" || ' : ' || r.\"DS_KEY\");" );
        writer.WriteLine( listed + " := " + listed + " + 1;" );
        writer.Indentation( false );
        writer.WriteLine( "END IF;" );
        writer.Indentation( false );
        writer.WriteLine( "ELSIF r.\"DS_STATUS\" = 'Applied' THEN" );
        writer.Indentation( true );
        writer.WriteLine( applied + " := " + applied + " + 1;" );
        writer.Indentation( false );
        writer.WriteLine( "END IF;" );
        writer.Indentation( false );
        writer.WriteLine( "END LOOP;" );
        writer.WriteLine( $"dbms_output.put_line('INFO: {Text( staging )} : Changeset Changes Already Applied : ' || {applied});" );
        // E.g. 73 conflicts print 50 detail lines and then a line ending "23 more".
        writer.WriteLine( $"IF {conflicted} > {ConflictsListed} THEN" );
        writer.Indentation( true );
        writer.WriteLine( $"{issue} || ({conflicted} - {ConflictsListed}) || ' more');" );
        writer.Indentation( false );
        writer.WriteLine( "END IF;" );

        // Stop here rather than let the conflicted rows sit in the session where a later
        // COMMIT - the package's own, or the reader's - would apply part of a change that
        // does not apply cleanly.
        writer.WriteLine( "IF " + conflicted + " > 0 THEN" );
        writer.Indentation( true );
        // ROLLBACK here undoes the whole open transaction of the session, not only this table's
        // staged work.
        writer.WriteLine( "ROLLBACK;" );
        writer.WriteLine( $"RAISE_APPLICATION_ERROR(-20000, {conflicted} || ' Changeset Conflicts for Table {Text( target )}: " +
            $"the target no longer holds what changeset {Text( changeset.WorkItem )} changed');" );
        writer.Indentation( false );
        writer.WriteLine( "END IF;" );
        writer.Indentation( false );
        writer.WriteLine( "END;" );
        writer.WriteLine();
    }

    // The before row has no staged row after the change with the same key.
    private static string NoAfter( DataTemplate component, TableDefinition tableDef ) =>
        $"NOT EXISTS (SELECT 1 FROM {component.GetTempTableName( tableDef )} \"{AfterRowAlias}\" " +
        $"WHERE {RowsToApply( component, AfterRowAlias )} " +
        $"AND {Keys( component, tableDef, AfterRowAlias, BeforeRowAlias )})";

    // The after row has no before row with the same key.
    private static string NoBefore( DataTemplate component, TableDefinition tableDef ) =>
        $"NOT EXISTS (SELECT 1 FROM {component.GetTempTableName( tableDef )} \"{BeforeRowAlias}\" " +
        $"WHERE {BeforeRows( component, BeforeRowAlias )} " +
        $"AND {Keys( component, tableDef, BeforeRowAlias, AfterRowAlias )})";

    /// <summary>
    /// Join condition equating the identity columns of the two aliases, as built by
    /// OracleGeneralScript.
    /// </summary>
    static string Keys( DataTemplate component, TableDefinition tableDef, string source, string target ) =>
        OracleGeneralScript.GetIdentityJoined( component, tableDef, source, target );

    static bool IdentifiedByOwnKey( DataTemplate component, TableDefinition tableDef ) =>
        OracleGeneralScript.IdentifiedByOwnKey( component, tableDef );

    static string CascadeJoin( TableDefinition tableDef, JoinTable jtb )
    {
        // Pairs each join column with its referenced column and joins the pairs with AND, e.g. two
        // columns give "R"."A" = "T"."X" AND "R"."B" = "T"."Y".
        StringBuilder joins = new();
        int index = 0;

        foreach ( JoinColumn joinColumn in jtb.JoinColumns )
        {
            if ( index > 0 )
            {
                joins.Append( " AND " );
            }

            joins.Append( $"\"{jtb.RequireReferenceTable.Alias}\".\"{joinColumn.ReferenceColumn}\" = \"{tableDef.Alias}\".\"{joinColumn.Column}\"" );
            index += 1;
        }

        return joins.ToString();
    }

    static string KeyText( TableDefinition tableDef, string alias )
    {
        // The alternate key is preferred for the message and the primary key is the fallback.
        ColumnDefinition[] key = tableDef.GetAlternativeKeyDefinitions();

        if ( key.Length == 0 )
        {
            key = tableDef.GetPrimaryKeyDefinitions();
        }

        List<string> parts = [ ];

        foreach ( ColumnDefinition cd in key )
        {
            // Dates are formatted to the second so the key text is readable and the same in every
            // session; NVL prints NULL instead of losing the whole concatenation.
            string value = OracleDataTypeHelper.IsDateType( cd.DataType ) || OracleDataTypeHelper.IsDateTimeType( cd.DataType )
                ? $"TO_CHAR(\"{alias}\".\"{cd.Name}\", 'YYYY/MM/DD HH24:MI:SS')"
                : $"TO_CHAR(\"{alias}\".\"{cd.Name}\")";

            parts.Add( $"'\"{cd.Name}\" = ' || NVL({value}, 'NULL')" );
        }

        // Yields text such as "ID" = 7, "CODE" = NULL, or '(no key)' when the table has neither
        // key.
        return parts.Count > 0 ? string.Join( " || ', ' || ", parts ) : "'(no key)'";
    }

    static string Variable( TableDefinition tableDef, string suffix )
    {
        // Lowercased with spaces replaced and cut to 25 characters, so "v_" plus the name plus
        // "_cc" is at most 30 characters.
        string name = tableDef.RequireTable.Alias.ToLowerInvariant().Replace( " ", "_" );

        if ( name.Length > 25 )
        {
            name = name.Substring( 0, 25 );
        }

        return "v_" + name + "_" + suffix;
    }

    /// <summary>
    /// A null input becomes an empty string, and single quotes are doubled for a SQL literal, e.g.
    /// it's becomes it''s.
    /// </summary>
    static string Text( string text ) => ( text ?? string.Empty ).Replace( "'", "''" );
}

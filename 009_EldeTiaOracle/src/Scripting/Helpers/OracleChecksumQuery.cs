/*
 * Builds Oracle SQL that reduces a table's rows to a row count and a sum of 64-bit row hashes,
 * either from rows held in a document or from a live component query, so the two results can be
 * compared. DocumentTableQuery turns document values into typed literals selected from DUAL, and
 * ComponentTableQuery wraps the table data query. Both feed the same Summary, whose RowDigest and
 * Render produce the same text for equal values on either side. Batch joins such per-table queries
 * with UNION ALL. Values that a literal cannot reproduce raise NotSupportedException, whose
 * message points the caller to extracting the component instead.
 */
namespace EldeTia.Oracle.Scripting.Helpers;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using EldeTia.Database.Helper;
using EldeTia.Repository.Model;
using EldeTia.Templates.Database;

/// <summary>
/// The Oracle checksum query.
/// </summary>
public static class OracleChecksumQuery
{
    public const int BatchSize = 25;
    public const int DocumentRowsPerStatement = 500;

    /// <summary>
    /// Each column digest is 64 hex characters, so 60 of them concatenate to 3,840 characters,
    /// which keeps one group's hash input below 4,000.
    /// </summary>
    internal const int DigestsPerGroup = 60;

    /// <summary>
    /// Used as the CLOB and XMLTYPE prefix length in Render and as the piece size when a CLOB or
    /// XMLTYPE literal is split.
    /// </summary>
    internal const int LobPrefixChars = 900;

    /// <summary>
    /// Rendered as hex, these 1,000 bytes become 2,000 characters of the BLOB prefix.
    /// </summary>
    internal const int BlobPrefixBytes = 1000;

    /// <summary>
    /// Matches one parenthesized size such as (10,2) so that TypeName can drop it.
    /// </summary>
    private static readonly Regex Sizes = new(@"\([^)]*\)", RegexOptions.Compiled);

    private static readonly HashSet<string> Numbers = new(System.StringComparer.Ordinal)
    {
        "NUMBER", "NUMERIC", "DECIMAL", "DEC", "INTEGER", "INT", "SMALLINT",
        "FLOAT", "REAL", "DOUBLE PRECISION", "BINARY_FLOAT", "BINARY_DOUBLE",
    };

    private static readonly HashSet<string> Strings = new(System.StringComparer.Ordinal)
    {
        "VARCHAR2", "VARCHAR", "NVARCHAR2", "CHAR", "NCHAR",
    };

    private static readonly HashSet<string> LargeObjects = new(System.StringComparer.Ordinal)
    {
        "CLOB", "NCLOB", "BLOB", "XMLTYPE",
    };

    /// <summary>
    /// Decides on the size-free type name. Anything outside these sets and the DATE, RAW, TIMESTAMP
    /// and INTERVAL families, such as LONG, is reported as not hashable.
    /// </summary>
    public static bool IsHashable(string dataType)
    {
        var type = TypeName(dataType);
        return Strings.Contains(type) || Numbers.Contains(type) || LargeObjects.Contains(type) || type == "DATE" || type == "RAW"
            || type.StartsWith("TIMESTAMP", System.StringComparison.Ordinal) || type.StartsWith("INTERVAL", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Large objects count as approximate because Render hashes only their leading part plus their
    /// length, so differences past that prefix go unnoticed.
    /// </summary>
    public static bool IsApproximate(string dataType)
    {
        return LargeObjects.Contains(TypeName(dataType));
    }

    public static string DocumentTableQuery(TableDefinition tableDef, IReadOnlyList<ChecksumColumn> columns, IReadOnlyList<object[]> rows)
    {
        System.ArgumentNullException.ThrowIfNull(tableDef);
        System.ArgumentNullException.ThrowIfNull(columns);
        System.ArgumentNullException.ThrowIfNull(rows);

        // With no rows, one all-NULL row still defines the column names and types, and WHERE 1 = 0
        // discards it. COUNT(*) then gives 0, and NVL turns the empty SUM into 0.
        var values = rows.Count == 0 ? $"{DualRow(columns, null)} WHERE 1 = 0" : string.Join(System.Environment.NewLine + "UNION ALL ", rows.Select(row => DualRow(columns, row)));
        return $"SELECT {Summary(tableDef, columns)} FROM ({values}) \"q\"";
    }

    public static string ComponentTableQuery(TableDefinition tableDef, ISqlComponent component, int componentIndex, IReadOnlyList<ChecksumColumn> columns)
    {
        System.ArgumentNullException.ThrowIfNull(tableDef);
        System.ArgumentNullException.ThrowIfNull(component);
        System.ArgumentNullException.ThrowIfNull(columns);

        var query = OracleQueryHelper.GetTableDataQuery(tableDef, component, false, false);
        // The index is selected as "c" to mark which component each result row came from. The live
        // data is aliased "q" like the document rows, which Render's column references rely on.
        return $"SELECT {componentIndex} AS \"c\", {Summary(tableDef, columns)} FROM ({query}) \"q\"";
    }

    private static string Summary(TableDefinition tableDef, IReadOnlyList<ChecksumColumn> columns)
    {
        // Takes the first 16 hex digits of each row's SHA-256, its top 64 bits, as a number below
        // 2^64 and sums them. The FM format with 38 nines prints the sum without padding, and NVL
        // yields 0 for an empty input.
        return
            $"{tableDef.RequireTable.Id} AS \"t\", COUNT(*) AS \"n\", " +
            $"TO_CHAR(NVL(SUM(TO_NUMBER(SUBSTR(RAWTOHEX({RowDigest(columns)}), 1, 16), 'XXXXXXXXXXXXXXXX')), 0), 'FM{new string('9', 38)}') AS \"s\"";
    }

    private static string DualRow(IReadOnlyList<ChecksumColumn> columns, object[] values)
    {
        // Each cell is aliased with its column name so that Render's "q"."name" references
        // resolve. A null values array produces a typed NULL for every column.
        var cells = columns.Select((column, i) => $"{Literal(values?[i], column.DataType)} \"{column.Name}\"").Append("NULL \"__eldetia_row\"");
        return $"SELECT {string.Join(", ", cells)} FROM DUAL";
    }

    /// <summary>
    /// Dispatches on the size-free type name. The TIMESTAMP and INTERVAL prefix checks come before
    /// the exact switch because those names carry qualifiers, such as WITH TIME ZONE, that an exact
    /// match would miss.
    /// </summary>
    internal static string Literal(object value, string dataType)
    {
        var type = TypeName(dataType);

        if (type.StartsWith("TIMESTAMP", System.StringComparison.Ordinal))
        {
            return TimestampLiteral(value, dataType, type);
        }

        if (Numbers.Contains(type))
        {
            return NumberLiteral(value, type);
        }

        if (type.StartsWith("INTERVAL", System.StringComparison.Ordinal))
        {
            return IntervalLiteral(value, dataType, type);
        }

        // DATE keeps whole seconds only. NCHAR and NVARCHAR2 values are limited to 2,000
        // characters and built from UNISTR pieces. Every other type falls to the default branch,
        // where it is checked against 4,000 UTF-8 bytes and cast to VARCHAR2(4000).
        return type switch
        {
            "DATE"                                  => value is System.DateTime date ? "TO_DATE('" + date.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "', 'YYYY-MM-DD HH24:MI:SS')" : NullOrRefuse(value, "CAST(NULL AS DATE)", type),
            "RAW"                                   => value == null ? $"CAST(NULL AS RAW({MaxRawBytes}))" : "HEXTORAW(" + Quoted(Hex(value)) + ")",
            "CLOB" or "BLOB" or "NCLOB" or "XMLTYPE" => LargeObjectLiteral(value, type),
            "NCHAR" or "NVARCHAR2"                  => value == null ? $"CAST(NULL AS NVARCHAR2({MaxNationalChars}))" : $"CAST({Pieces(Fitting(Text(value), type, text => text.Length, MaxNationalChars, "characters"), NationalPieceChars, National)} AS NVARCHAR2({MaxNationalChars}))",
            _                                       => value == null ? $"CAST(NULL AS VARCHAR2({MaxVarcharBytes}))" : $"CAST({Pieces(Fitting(Text(value), type, t => System.Text.Encoding.UTF8.GetByteCount(t), MaxVarcharBytes, "bytes"), PieceChars, Quoted)} AS VARCHAR2({MaxVarcharBytes}))",
        };
    }

    private static string TimestampLiteral(object value, string dataType, string type)
    {
        // A document value has no zone, so only NULL is accepted, and the cast keeps the
        // zone-bearing type name.
        if (type.Contains("TIME ZONE", System.StringComparison.Ordinal))
        {
            if (value != null)
            {
                throw new System.NotSupportedException($"A {type} column cannot be hashed from a document, which holds its time without the zone; extract the component instead");
            }

            return "CAST(NULL AS " + type + ")";
        }

        // A DateTime carries 100-nanosecond ticks, seven fractional digits, so a TIMESTAMP(9)
        // value would lose its last two digits. The literal is written with FF7, and Render reads
        // both sides back with FF9.
        if (value != null && FractionalDigits(dataType) > 7)
        {
            throw new System.NotSupportedException("A " + dataType.Trim().ToUpperInvariant() + " column cannot be hashed from a document, which holds seven fractional digits; extract the component instead");
        }

        return value is System.DateTime date
            ? "TO_TIMESTAMP('" + date.ToString("yyyy-MM-dd HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture) + "', 'YYYY-MM-DD HH24:MI:SS.FF7')"
            : NullOrRefuse(value, "CAST(NULL AS TIMESTAMP(9))", type);
    }

    private static string IntervalLiteral(object value, string dataType, string type)
    {
        // The literal is built as a real interval so the live-side rendering applies alike.
        var cast = dataType.Trim().ToUpperInvariant();
        // Only INTERVAL DAY TO SECOND accepts a TimeSpan, written as seconds: 1.5 seconds is
        // 15,000,000 ticks divided by 10,000,000, giving NUMTODSINTERVAL(1.5, 'SECOND'). The cast
        // uses the declared text with its precision, and any other interval value is refused.
        return value is System.TimeSpan span && type == "INTERVAL DAY TO SECOND"
            ? $"CAST(NUMTODSINTERVAL({((decimal)span.Ticks / System.TimeSpan.TicksPerSecond).ToString(System.Globalization.CultureInfo.InvariantCulture)}, 'SECOND') AS {cast})"
            : NullOrRefuse(value, "CAST(NULL AS " + cast + ")", type);
    }

    private static string NumberLiteral(object value, string type)
    {
        // Binary floating types keep their own type, and every other numeric type is cast to
        // NUMBER. A value that is neither double, float nor IFormattable, such as a string, is
        // refused.
        var cast = type is "BINARY_FLOAT" or "BINARY_DOUBLE" ? type : "NUMBER";
        return value switch
        {
            null         => "CAST(NULL AS " + cast + ")",
            double d     => $"CAST({Floating(d, cast)} AS {cast})",
            float f      => $"CAST({Floating(f, cast)} AS {cast})",
            System.IFormattable formattable => $"CAST({formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture)} AS {cast})",
            _            => throw new System.NotSupportedException($"A {type} value held as text cannot be hashed from a document; extract the component instead"),
        };
    }

    private static string LargeObjectLiteral(object value, string type)
    {
        // An empty CLOB or BLOB is built with EMPTY_CLOB or EMPTY_BLOB, since Oracle treats an
        // empty string literal as NULL. Longer text is split into pieces joined with ||. A NULL
        // XMLTYPE comes from a subquery returning no row. A BLOB is limited to 2,000 bytes, which
        // HEXTORAW receives as 4,000 hex characters.
        return type switch
        {
            "CLOB"    => value == null ? "TO_CLOB(NULL)" : Text(value).Length == 0 ? "EMPTY_CLOB()" : Pieces(Text(value), LobPrefixChars, piece => "TO_CLOB(" + Quoted(piece) + ")"),
            "NCLOB"   => value == null ? "TO_NCLOB(NULL)" : Text(value).Length == 0 ? "TO_NCLOB(EMPTY_CLOB())" : Pieces(Text(value), NationalPieceChars, piece => "TO_NCLOB(" + National(piece) + ")"),
            "XMLTYPE" => value == null ? "(SELECT XMLTYPE('<a/>') FROM DUAL WHERE 1 = 0)" : "XMLTYPE(" + Pieces(Text(value), LobPrefixChars, piece => "TO_CLOB(" + Quoted(piece) + ")") + ")",
            _         => value switch
            {
                null         => "TO_BLOB(NULL)",
                byte[] bytes when bytes.Length == 0 => "EMPTY_BLOB()",
                byte[] bytes when bytes.Length > MaxRawBytes => throw new System.NotSupportedException($"A BLOB of more than {MaxRawBytes} bytes cannot be hashed from a document; extract the component instead"),
                _ => "TO_BLOB(HEXTORAW(" + Quoted(Hex(value)) + "))",
            },
        };
    }

    private static string Fitting(string text, string type, System.Func<string, int> length, int limit, string unit)
    {
        // The length function measures text in the unit the limit uses, characters or UTF-8 bytes.
        // A value over the limit is refused, not truncated.
        if (length(text) > limit)
        {
            throw new System.NotSupportedException($"A {type} value of more than {limit} {unit} cannot be hashed from a document; extract the component instead");
        }

        return text;
    }

    private static int FractionalDigits(string dataType)
    {
        var match = Regex.Match(dataType, @"TIMESTAMP\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
        // Reads the precision from TIMESTAMP(n) in the original type text, since TypeName has
        // removed it, and uses 6 when none is given.
        return match is { Success: true } ? int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 6;
    }

    private static string NullOrRefuse(object value, string nullLiteral, string type)
    {
        // Gives the typed NULL literal for null and refuses any value whose runtime type the
        // calling branch did not handle.
        if (value != null)
        {
            throw new System.NotSupportedException($"A {type} value of {value.GetType().Name} cannot be hashed from a document");
        }

        return nullLiteral;
    }

    /// <summary>
    /// A null value becomes an empty string.
    /// </summary>
    private static string Text(object value) => System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Byte arrays become uppercase hex, and any other value is used as text that is taken to hold
    /// hex already.
    /// </summary>
    private static string Hex(object value) => value is byte[] bytes ? System.Convert.ToHexString(bytes) : Text(value);

    /// <summary>
    /// Doubles apostrophes so that the text can sit inside a single-quoted SQL literal.
    /// </summary>
    private static string Quoted(string text) => "'" + text.Replace("'", "''") + "'";

    /// <summary>
    /// Builds a UNISTR literal that keeps printable ASCII as it is and escapes everything else as a
    /// four-digit UTF-16 code unit, so the SQL text itself is plain ASCII. A surrogate pair becomes
    /// two escapes.
    /// </summary>
    private static string National(string text)
    {
        var unistr = new System.Text.StringBuilder("UNISTR('");
        foreach (var character in text)
        {
            // Backslash is excluded because UNISTR uses it as the escape mark, so it is written as
            // \005C.
            if (character is >= ' ' and <= '~' && character != '\\' && character != '\'')
            {
                unistr.Append(character);
            }
            else if (character == '\'')
            {
                unistr.Append("''");
            }
            else
            {
                unistr.Append('\\').Append(((int)character).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return unistr.Append("')").ToString();
    }

    private static string Pieces(string text, int size, System.Func<string, string> literal)
    {
        // Returns one literal when the text fits. Otherwise it splits the text into chunks of at
        // most size characters and concatenates their literals with ||.
        if (text.Length <= size)
        {
            return literal(text);
        }

        var pieces = new List<string>();
        var at = 0;
        while (at < text.Length)
        {
            var take = System.Math.Min(size, text.Length - at);
            // A chunk never ends on a high surrogate unless that is the end of the text. With size
            // 900 and a high surrogate at index 899, the first chunk takes 899 characters and the
            // pair starts the next chunk.
            if (at + take < text.Length && char.IsHighSurrogate(text[at + take - 1]))
            {
                take--;
            }

            pieces.Add(literal(text.Substring(at, take)));
            at += take;
        }

        return string.Join(" || ", pieces);
    }

    private static string Floating(double number, string cast)
    {
        // NaN and infinities have no numeric literal, so the named BINARY_FLOAT or BINARY_DOUBLE
        // constants are used, and a NUMBER cast takes the BINARY_DOUBLE ones.
        var name = cast == "BINARY_FLOAT" ? "BINARY_FLOAT" : "BINARY_DOUBLE";
        if (double.IsNaN(number))
        {
            return name + "_NAN";
        }

        if (double.IsInfinity(number))
        {
            return (number > 0 ? string.Empty : "-") + name + "_INFINITY";
        }

        // R gives round-trip text, and for BINARY_FLOAT the value is narrowed to float first. The
        // F or D suffix makes Oracle read the text as a binary floating literal rather than
        // NUMBER.
        var text = cast == "BINARY_FLOAT"
            ? ((float)number).ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            : number.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        return cast switch
        {
            "BINARY_FLOAT"  => text + "F",
            "BINARY_DOUBLE" => text + "D",
            _               => text,
        };
    }

    public static string Batch(IReadOnlyList<string> queries)
    {
        System.ArgumentNullException.ThrowIfNull(queries);
        // Joins without checking column lists, so queries passed together must share one select
        // list, for example all from ComponentTableQuery.
        return string.Join(System.Environment.NewLine + "UNION ALL" + System.Environment.NewLine, queries);
    }

    private const int MaxRawBytes = 2_000;

    private const int MaxVarcharBytes = 4_000;

    private const int MaxNationalChars = 2_000;

    /// <summary>
    /// 900 characters at up to four UTF-8 bytes each, or 900 doubled apostrophes, stay within 3,600
    /// bytes per quoted piece.
    /// </summary>
    private const int PieceChars = 900;

    /// <summary>
    /// Each UNISTR escape takes five characters, so 700 characters give at most 3,500 characters of
    /// literal text.
    /// </summary>
    private const int NationalPieceChars = 700;

    /// <summary>
    /// Replaces a NULL rendering so that STANDARD_HASH always receives a value.
    /// </summary>
    private const string NullSentinel = "CHR(1)";

    internal static string RowDigest(IReadOnlyList<ChecksumColumn> columns)
    {
        // With no checksum columns every row gets the same fixed digest, so only the row count
        // distinguishes tables.
        if (columns.Count == 0)
        {
            return Sha256(NullSentinel);
        }

        // Up to 60 column digests are hashed per group. A single group is itself the row digest,
        // while several groups are hashed again over their hex. For example, 130 columns give
        // groups of 60, 60 and 10 and one outer hash.
        var groups = columns.Chunk(DigestsPerGroup).Select(group => Sha256(string.Join(" || ", group.Select(ColumnDigest)))).ToList();
        if (groups.Count == 1)
        {
            return groups[0];
        }

        var combined = string.Join(" || ", groups.Select(group => "RAWTOHEX(" + group + ")"));
        return Sha256(combined);
    }

    internal static string ColumnDigest(ChecksumColumn column)
    {
        // Each column is hashed on its own and contributes exactly 64 hex characters, so a value
        // cannot shift into its neighbour. NVL makes a NULL rendering hash as CHR(1).
        return "RAWTOHEX(" + Sha256($"NVL({Counted(column)}, {NullSentinel})") + ")";
    }

    internal static string Counted(ChecksumColumn column)
    {
        // When LookedUpBy names columns, the value counts only on rows where all of those "q"
        // columns are NULL. Otherwise CASE yields NULL, which ColumnDigest hashes as the sentinel.
        return column.LookedUpBy is { Count: > 0 } by
            ? $"CASE WHEN {string.Join(" AND ", by.Select(s => "\"q\".\"" + s + "\" IS NULL"))} THEN {Render(column)} END"
            : Render(column);
    }

    private static string Sha256(string expression) => "STANDARD_HASH(" + expression + ", 'SHA256')";

    internal static string Render(ChecksumColumn column)
    {
        var target = "\"q\".\"" + column.Name + "\"";
        var type = TypeName(column.DataType);

        if (type.StartsWith("TIMESTAMP", System.StringComparison.Ordinal))
        {
            // Both kinds print nine fractional digits. Zoned values are first converted to UTC, so
            // the same instant matches whatever zone it was stored in.
            return (type.Contains("TIME ZONE", System.StringComparison.Ordinal) ? "TO_CHAR(SYS_EXTRACT_UTC(" + target + "), 'YYYY-MM-DD HH24:MI:SS.FF9')" : "TO_CHAR(" + target + ", 'YYYY-MM-DD HH24:MI:SS.FF9')");
        }

        if (Numbers.Contains(type))
        {
            // TM9 with explicit NLS_NUMERIC_CHARACTERS gives minimal text with a period as the
            // decimal mark, independent of session settings.
            return "TO_CHAR(" + target + ", 'TM9', 'NLS_NUMERIC_CHARACTERS=''.,''')";
        }

        // Large objects are reduced to a prefix, a '#' and their full length, which is why
        // IsApproximate marks them. Strings fall to the last arm and are hashed as they are.
        return type switch
        {
            "DATE"                => "TO_CHAR(" + target + ", 'YYYY-MM-DD HH24:MI:SS')",
            "RAW"                 => "RAWTOHEX(" + target + ")",
            "CLOB" or "NCLOB"     => $"DBMS_LOB.SUBSTR({target}, {LobPrefixChars}, 1) || '#' || DBMS_LOB.GETLENGTH({target})",
            "BLOB"                => $"RAWTOHEX(DBMS_LOB.SUBSTR({target}, {BlobPrefixBytes}, 1)) || '#' || DBMS_LOB.GETLENGTH({target})",
            "XMLTYPE"             => $"DBMS_LOB.SUBSTR(XMLSERIALIZE(CONTENT {target} AS CLOB), {LobPrefixChars}, 1) || '#' || DBMS_LOB.GETLENGTH(XMLSERIALIZE(CONTENT {target} AS CLOB))",
            _ when type.StartsWith("INTERVAL", System.StringComparison.Ordinal) => "TO_CHAR(" + target + ")",
            _                     => target,
        };
    }

    internal static string TypeName(string dataType)
    {
        // Uppercases the text, removes every parenthesized size and collapses whitespace, so
        // "interval day(2) to  second(6)" becomes "INTERVAL DAY TO SECOND".
        return Regex.Replace(Sizes.Replace(dataType.ToUpperInvariant(), string.Empty), @"\s+", " ").Trim();
    }
}

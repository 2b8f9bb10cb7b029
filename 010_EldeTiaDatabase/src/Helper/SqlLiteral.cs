/*
 * Doubles single quotes for SQL string literals; EnsureEscaped leaves text alone when every quote
 * in it is already doubled, so escaping it a second time does not turn '' into ''''.
 */
namespace EldeTia.Database.Helper;

public static class SqlLiteral
{
    public static string Escape( string value )
    {
        ArgumentNullException.ThrowIfNull( value );

        return value.Replace( "'", "''" );
    }

    public static string EnsureEscaped( string value )
    {
        ArgumentNullException.ThrowIfNull( value );

        return IsEscaped( value ) ? value : Escape( value );
    }

    private static bool IsEscaped( string value )
    {
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] != '\'')
            {
                continue;
            }

            // A lone quote, including a trailing one, means the text is unescaped: "O'Brien"
            // returns false, while "O''Brien" and empty text return true.
            if (i + 1 >= value.Length || value[i + 1] != '\'')
            {
                return false;
            }

            // Steps past the pair's second quote.
            i++;
        }

        return true;
    }
}

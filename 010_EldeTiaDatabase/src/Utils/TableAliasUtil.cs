using System.Text;

namespace EldeTia.Database.Utils;

/// <summary>Table aliases drawn from a sequence of letters: 1 gives "AA", 2 "AB", 27 "BA".</summary>
public static class TableAliasUtil
{
    /// <summary>The alias of a position counted from 1: base 26 in the letters A to Z, at least two of them.</summary>
    public static string IntToAA(int index)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(index, 1);

        var alias = new StringBuilder();
        var value = index - 1;

        do
        {
            alias.Insert(0, (char)('A' + value % 26));
            value /= 26;
        } while (value > 0);

        if (alias.Length < 2)
            alias.Insert(0, 'A');

        return alias.ToString();
    }
}

/*
 * Orders DynamicProxy items by a list of named properties added in priority order, comparing each
 * one by its text form and moving on to the next property only on a tie.
 */
using System.Collections.Generic;

namespace EldeTia.UI.Models;

public class DynamicProxyComparer<T> : IComparer<DynamicProxy<T>>
{
    readonly List<SortBean> _compareFields = new List<SortBean>();

    public DynamicProxyComparer()
    {
    }

    public void AddProperty(string name, bool ascending = true)
    {
        _compareFields.Add( new SortBean()
        {
            Property = name,
            Ascending = ascending,
            Compare = StringCompare
        });
    }
    /// <summary>
    /// A descending field swaps the arguments instead of negating the result. With Name ascending
    /// then Age descending, "Ann" and "Bob" are decided by Name, and equal names fall through to
    /// Age. The result is 0 when no fields were added.
    /// </summary>
    public int Compare(DynamicProxy<T> x, DynamicProxy<T> y )
    {
        var returnValue = 0;
        foreach( var bean in _compareFields )
        {
            if( bean.Ascending)
            {
                returnValue = bean.Compare(x.GetProperty(bean.Property), y.GetProperty(bean.Property));
            }
            else
            {
                returnValue = bean.Compare(y.GetProperty(bean.Property), x.GetProperty(bean.Property));
            }
            if( returnValue != 0 )
            {
                return returnValue;
            }
        }

        return returnValue;
    }
    /// <summary>
    /// Ordinal text order puts 10 before 9, because "10" starts with '1', which sorts below '9'.
    /// </summary>
    private static int StringCompare(object x, object y)
    {
        // Values are compared by their text form, and ordinal comparison sorts null before any
        // string.
        return string.CompareOrdinal(x?.ToString(), y?.ToString());
    }
}

/// <summary>
/// Describes one sort key; AddProperty always sets Compare to StringCompare.
/// </summary>
class SortBean
{
    internal string Property;
    internal System.Func<object, object, int> Compare;
    internal bool Ascending = true;
}

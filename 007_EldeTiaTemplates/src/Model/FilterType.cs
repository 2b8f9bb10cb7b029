/*
 * Three filter kinds: a plain Value, a SubQuery or an Exists check.
 */
namespace EldeTia.Templates.Model
{
    public enum FilterType
    {
        Value,
        SubQuery,
        Exists,
    }
}

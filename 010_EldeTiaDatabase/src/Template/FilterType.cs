/*
 * Three filter kinds: a plain value, a subquery, or an exists check.
 */
namespace EldeTia.Database.Template
{
	public enum FilterType
	{
		Value,
		SubQuery,
		Exists
	}
}

/*
 * Output formats a template can produce: Sql or Json.
 */
namespace EldeTia.Templates.Model
{
    public enum OutputFormat
    {
        Sql,
        Json,
    }
}

/*
 * Works out the SQL data type text for a lookup. When a type is set it uses the lookup's own Type,
 * Length, Precision and Scale; otherwise it uses the definition of its column in the lookup table.
 */
using EldeTia.Oracle.Scripting.Helpers;
using EldeTia.Templates.Model;

namespace EldeTia.Oracle.Scripting.Extensions
{
    public static class OracleLookupExtensions
    {
        /// <summary>
        /// Gets the datatype for the specified lookup.
        /// </summary>
        public static string GetLookupDataType(this Lookup lookup)
        {
            if (!string.IsNullOrWhiteSpace(lookup.Type))
            {
                return OracleGeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale);
            }

            return OracleGeneralScript.GetDataTypeSql(lookup.RequireLookupTableDefinition.GetColumnDefinition(lookup.Column), false);
        }
    }
}

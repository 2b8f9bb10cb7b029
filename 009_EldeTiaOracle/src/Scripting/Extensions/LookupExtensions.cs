using EldeTia.Database.Template;
using EldeTia.Oracle.Scripting.Helpers;

namespace EldeTia.Oracle.Scripting.Extensions
{
    public static class LookupExtensions
    {
        /// <summary>
        /// Gets Lookup Data Type from Lookup or Lookup Column Definition
        /// </summary>
        /// <param name="lookup"></param>
        /// <returns></returns>
        public static string GetLookupDataType(this Lookup lookup)
        {
            if (!string.IsNullOrWhiteSpace(lookup.Type))
            {
                return GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale);
            }
            else
            {
                // This branch needs LookupTableDefinition to be set whenever Type is blank or
                // whitespace.
                return GeneralScript.GetDataTypeSql(lookup.LookupTableDefinition.GetColumnDefinition(lookup.Column), false);
            }
        }
    }
}

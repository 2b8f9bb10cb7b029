using System;
using System.Linq;

using EldeTia.Database.Template;
using EldeTia.Oracle.Common.Scripting.Helpers;

namespace EldeTia.Oracle.Scripting.Extensions
{
    /// <summary>
    /// The extensions for the <see cref="Lookup"/> model.
    /// </summary>
    public static class LookupExtensions
    {
        /// <summary>
        /// Gets the lookup data type.
        /// </summary>
        public static string GetLookupDataType(this Lookup lookup)
        {
            // A lookup's own type, when set, overrides the referenced column's type; a blank or
            // whitespace-only type counts as not set.
            if (!String.IsNullOrWhiteSpace(lookup.Type))
            {
                return GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale);
            }

            // Falls back to the referenced column in the lookup table, so that table must hold a
            // definition for this column.
            return GeneralScript.GetDataTypeSql(lookup.LookupTableDefinition.GetColumnDefinition(lookup.Column), false);
        }
    }
}

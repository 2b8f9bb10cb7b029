/*
 * Resolves the SQL data type for a lookup value: an explicit Type with its Length, Precision and
 * Scale wins, otherwise the lookup table's definition of the lookup column supplies it.
 */
using System;
using EldeTia.Database.DataScripter.Builder;
using EldeTia.Database.Template;
using EldeTia.Oracle.Common.Scripting.Helpers;

namespace EldeTia.Oracle.Common.Scripting.Extensions
{
	public static class LookupExtensions
	{
		public static String GetLookupDataType(this Lookup lookup)
		{
			
			if (!String.IsNullOrWhiteSpace(lookup.Type))
			{
				return GeneralScript.GetDataTypeSql(lookup.Type, lookup.Length, lookup.Precision, lookup.Scale);
			}
			else
			{
				return GeneralScript.GetDataTypeSql(lookup.LookupTableDefinition.GetColumnDefinition(lookup.Column), false);
			}
		}
	}
}

using EldeTia.Common;
using EldeTia.Oracle.Security;
using EldeTia.SqlServer.Security;

namespace EldeTia.Client.Services.MCP;

/// <summary>
/// Validates that a SQL string is read-only, dispatching to the vendor-specific
/// read-only validator.
/// </summary>
public static class SqlReadOnlyValidator
{
	/// <summary>
	/// Returns <c>null</c> if <paramref name="sql"/> is read-only for
	/// <paramref name="vendor"/>, otherwise a human-readable rejection reason.
	/// </summary>
	public static string? Validate(string sql, DatabaseVendor vendor) =>
		vendor switch
		{
			DatabaseVendor.Microsoft => MicrosoftSqlReadOnlyValidator.Validate(sql),
			DatabaseVendor.Oracle             => OracleSqlReadOnlyValidator.Validate(sql),
			_                                 => $"Unsupported database vendor: {vendor}.",
		};
}

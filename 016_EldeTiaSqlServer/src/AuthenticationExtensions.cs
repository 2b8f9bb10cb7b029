using EldeTia.Common;

namespace EldeTia.SqlServer;

/// <summary>
/// How SQL Server reads the shared <see cref="Authentication"/> values.
/// </summary>
internal static class AuthenticationExtensions
{
	/// <summary>Windows, integrated security and Kerberos all sign in through integrated security.</summary>
	internal static bool IsSqlIntegratedSecurity(this Authentication authentication) =>
		authentication is Authentication.Windows or Authentication.IntegratedSecurity or Authentication.Kerberos;

	/// <summary>Integrated-security variants are stored as Windows; every other value stays as it is.</summary>
	internal static Authentication NormalizeForSqlServer(this Authentication authentication) =>
		authentication.IsSqlIntegratedSecurity() ? Authentication.Windows : authentication;
}

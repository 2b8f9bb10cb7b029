using EldeTia.Common;

namespace EldeTia.Oracle;

internal static class OracleAuthenticationExtensions
{
    /// <summary>
    /// Oracle signs in with a user name and password or through the operating system ("User Id=/"):
    /// Windows, integrated security and Kerberos are stored as Windows, every other value as Password.
    /// </summary>
    internal static Authentication NormalizeForOracle(this Authentication authentication) =>
        authentication is Authentication.Windows or Authentication.IntegratedSecurity or Authentication.Kerberos
            ? Authentication.Windows
            : Authentication.Password;
}

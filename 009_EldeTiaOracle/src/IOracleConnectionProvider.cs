using System.Data;

namespace EldeTia.Oracle;

/// <summary>
/// Hands out Oracle connections to the audit service.
/// </summary>
public interface IOracleConnectionProvider
{
    Task<IDbConnection> GetConnectionAsync();
}

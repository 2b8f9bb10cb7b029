using EldeTia.Database.Provider;

namespace EldeTia.Tools.Services;

/// <summary>
/// Factory abstraction for creating database connection providers.
/// </summary>
public interface IConnectionProviderFactory
{
    /// <summary>
    /// Creates a connection provider for the target database.
    /// </summary>
    IConnectionProvider CreateConnectionProvider();
}

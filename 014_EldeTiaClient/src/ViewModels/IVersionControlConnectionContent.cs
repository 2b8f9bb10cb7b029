/*
 * Names a VersionControlSystem and builds the connection string for it.
 */
using EldeTia.Foundation;

namespace EldeTia.Client.ViewModels;

public interface IVersionControlConnectionContent
{
    VersionControlSystem VersionControlSystem { get; }

    string BuildConnectionString();
}

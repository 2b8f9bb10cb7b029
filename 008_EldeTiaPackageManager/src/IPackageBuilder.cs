/*
 * Declares one package-building operation taking package identity, version, paths, a
 * Microsoft.Extensions.Logging logger and an optional source string.
 */
using Microsoft.Extensions.Logging;

namespace EldeTia.PackageManager;

public interface IPackageBuilder
{
    void CreateNuGetPackage(
        string basePath,
        string packageId,
        string packageVersion,
        string artifactDirectory,
        ILogger logger,
        string? reversalSource = null);
} // interface IPackageBuilder

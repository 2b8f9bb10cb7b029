using NuGet.Versioning;

namespace EldeTia.Tools.Services
{
    /// <summary>
    /// Packaging service
    /// </summary>
    public interface IPackagingService
    {
        /// <summary>
        /// Gets the package name and version number.
        /// </summary>
        (string Name, NuGetVersion Version) GetPackageNameAndVersion(string packageFileName);

        /// <summary>
        /// Creates the package.
        /// </summary>
        /// <param name="baseDirectory">The base directory.</param>
        string CreatePackage(string baseDirectory, string workItem);

        /// <summary>
        /// Uploads the package.
        /// </summary>
        /// <param name="packagePath">The package path.</param>
        Task UploadPackage(string packagePath);
    }
}

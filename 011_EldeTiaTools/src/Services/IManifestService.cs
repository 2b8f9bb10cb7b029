using EldeTia.Common.Model;

namespace EldeTia.Tools.Services;

/// <summary>
/// Manifest service interface.
/// </summary>
public interface IManifestService
{
    /// <summary>
    /// Generates the manifest file.
    /// </summary>
    void Generate(Manifest manifest);
}

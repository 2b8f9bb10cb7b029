namespace EldeTia.Foundation.Deployment.Model;

/// <summary>
/// How a deployment file names the versions of its items.
/// </summary>
public enum DeploymentMode
{
    /// <summary>
    /// Every item is pinned to its own version ("Pinned" in the file).
    /// </summary>
    SingleVersion,

    /// <summary>
    /// The items carry no version; all are read at the head of the working branch.
    /// </summary>
    Branch
}

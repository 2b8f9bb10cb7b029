using System.Xml.Serialization;

namespace EldeTia.Foundation.Deployment.Model;

/// <summary>
/// A deployment file: the ordered items to deploy and the version control they come from.
/// </summary>
[XmlRoot("Deployment")]
public class DeployFile
{
    [XmlAttribute(AttributeName = "VcsType")]
    public string? VcsType { get; set; }

    [XmlAttribute(AttributeName = "WorkingBranch")]
    public string? WorkingBranch { get; set; }

    /// <summary>
    /// "Branch" or another mode as written; null is the default, Pinned.
    /// </summary>
    [XmlAttribute(AttributeName = "Mode")]
    public string? Mode { get; set; }

    [XmlElement("Item")]
    public List<DeploymentItem> DeploymentItems { get; set; } = [];

    /// <summary>
    /// Throws InvalidOperationException for a mode this version does not know.
    /// </summary>
    [XmlIgnore]
    public DeploymentMode DeploymentMode
    {
        get
        {
            string? mode = Mode?.Trim();
            if (string.IsNullOrEmpty(mode) || mode.Equals("Pinned", StringComparison.OrdinalIgnoreCase))
                return DeploymentMode.SingleVersion;
            if (mode.Equals("Branch", StringComparison.OrdinalIgnoreCase))
                return DeploymentMode.Branch;
            throw new InvalidOperationException($"The deployment file has mode '{Mode}'; this version of EldeTia reads Pinned and Branch.");
        }
    }
}

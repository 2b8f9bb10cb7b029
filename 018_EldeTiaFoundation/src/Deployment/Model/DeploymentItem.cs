using System.Globalization;
using System.Xml.Serialization;
using EldeTia.Common;

namespace EldeTia.Foundation.Deployment.Model;

/// <summary>
/// One file of a deployment, pinned to a version. The attributes are what a deployment file keeps;
/// the rest is what the client works out about the file while the deployment is open.
/// </summary>
public class DeploymentItem
{
    /// <summary>
    /// The deployment file's clock: wall-clock, without an offset.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    [XmlAttribute(AttributeName = "Path")]
    public string? Path { get; set; }

    [XmlAttribute(AttributeName = "Version")]
    public string? Version { get; set; }

    [XmlAttribute(AttributeName = "Baseline")]
    public string? Baseline { get; set; }

    [XmlIgnore]
    public bool Triggered { get; set; }

    /// <summary>
    /// Only a triggered item carries the attribute; any text but "true" reads as false.
    /// </summary>
    [XmlAttribute("Triggered")]
    public string? SerializableTriggered
    {
        get => Triggered ? "true" : null;
        set => Triggered = "true".Equals(value, StringComparison.OrdinalIgnoreCase);
    }

    [XmlAttribute(AttributeName = "Variables")]
    public string? Variables { get; set; }

    [XmlAttribute(AttributeName = "Template")]
    public string? Template { get; set; }

    /// <summary>
    /// MinValue marks an unset time.
    /// </summary>
    [XmlIgnore]
    public DateTime CheckinDateTime { get; set; } = DateTime.MinValue;

    [XmlAttribute("CheckinDateTime")]
    public string? SerializableCheckinDateTime
    {
        get => CheckinDateTime == DateTime.MinValue ? null : CheckinDateTime.ToString(DateFormat, CultureInfo.InvariantCulture);
        set => CheckinDateTime = value == null ? DateTime.MinValue : DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture);
    }

    [XmlIgnore]
    public string? Category { get; set; }

    [XmlIgnore]
    public string? FileName { get; set; }

    /// <summary>
    /// Deployment order: lower weights deploy first.
    /// </summary>
    [XmlIgnore]
    public double Weight { get; set; }

    [XmlIgnore]
    public ValidStatus ValidStatus { get; set; }

    [XmlIgnore]
    public string? LatestVersion { get; set; }

    [XmlIgnore]
    public bool IsLatestVersion { get; set; }

    [XmlIgnore]
    public DateTime LatestChangeDate { get; set; }

    /// <summary>
    /// The pinned version is on the current branch.
    /// </summary>
    [XmlIgnore]
    public bool IsOnHead { get; set; }

    /// <summary>
    /// The version at which the file was deleted after the pinned one; null while it exists.
    /// </summary>
    [XmlIgnore]
    public string? DeletedAtVersion { get; set; }

    /// <summary>
    /// How the item's snapshot compares with the database ("NEW", "MATCH", "CHANGED", "N/A").
    /// </summary>
    [XmlIgnore]
    public string? SnapshotStatus { get; set; }

    [XmlIgnore]
    public bool IsDeletedAtLatest => !string.IsNullOrEmpty(DeletedAtVersion);

    [XmlIgnore]
    public bool IsDeleted => IsDeletedAtLatest;

    /// <summary>
    /// A commit id cut to its first seven characters; shorter versions (TFS changesets) in full.
    /// </summary>
    [XmlIgnore]
    public string? ShortVersion => Version is { Length: > 7 } ? Version[..7] : Version;
}

/*
 * Describes one deployment item for XmlSerializer. It pairs plain properties with string
 * surrogates so that optional attributes are left out when unset. Equality uses Path and Version
 * only.
 */
using System.Xml;
using System.Xml.Serialization;
using EldeTia.Common.Utils;

namespace EldeTia.Common.Model;

public class ManifestItem
{
    [XmlIgnore]
    public bool Triggered { get; set; } = false;

    /// <summary>
    /// Writes "true" only when set. A null return makes XmlSerializer omit the attribute. On read,
    /// any text other than "true" (in any case), or no attribute at all, gives false.
    /// </summary>
    [XmlAttribute("Triggered")]
    public string? SerializableTriggered
    {
        get => Triggered ? "true" : null;
        set => Triggered = "true".Equals(value, StringComparison.InvariantCultureIgnoreCase);
    }

    [XmlAttribute(AttributeName = "Version")]
    public string Version { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "Path")]
    public string Path { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "Baseline")]
    public string Baseline { get; set; } = string.Empty;

    [XmlIgnore]
    public string Category { get; set; } = string.Empty;

    [XmlIgnore]
    public string FileName { get; set; } = string.Empty;

    [XmlIgnore]
    public string LatestVersion { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "Variables")]
    public string Variables { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "Template")]
    public string Template { get; set; } = string.Empty;

    /// <summary>
    /// DateTime.MinValue marks "no check-in time". The surrogate below leaves the attribute out in
    /// that case.
    /// </summary>
    private DateTime _checkinDateTime = DateTime.MinValue;

    [XmlIgnore]
    public DateTime CheckinDateTime { get => _checkinDateTime; set => _checkinDateTime = value; }

    [XmlIgnore]
    public bool IsLatestVersion { get; set; }

    [XmlIgnore]
    public DateTime LatestChangeDate { get; set; }

    [XmlIgnore]
    public double Weight { get; set; }

    [XmlAttribute("CheckinDateTime")]
    public string? SerializableCheckinDateTime
    {
        // The format has no fractional seconds, so sub-second precision is lost on a round trip.
        get => !_checkinDateTime.Equals(DateTime.MinValue) ? CheckinDateTime.ToString("yyyy-MM-dd HH:mm:ss") : null;
        // ParseExact with a null provider uses the current culture and throws FormatException on
        // text that does not fit the pattern.
        set => CheckinDateTime = value == null ? DateTime.MinValue : DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", null);
    }

    /// <summary>
    /// Items that differ only in Baseline, Template or any other field compare equal. GetHashCode
    /// hashes the same two fields, so the two methods stay consistent.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(this, obj)) return true;
        if (obj is not ManifestItem manifestItem) return false;
        return new EqualsBuilder()
            .Append(Path, manifestItem.Path)
            .Append(Version, manifestItem.Version)
            .IsEquals();
    }

    public override int GetHashCode()
    {
        return new HashCodeBuilder()
            .Append(Path)
            .Append(Version)
            .ToHashCode();
    }
}

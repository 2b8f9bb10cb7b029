/*
 * Maps one manifest Item element to an object. Triggered and CheckinDateTime live in typed
 * properties the serializer ignores, and reach the XML only through string shadow properties that
 * return null to leave the attribute out. The other ignored properties hold values filled in at
 * runtime and are never written. Equality and hashing depend only on Path and Version.
 */
using System;
using System.Xml.Serialization;
using EldeTia.Tools.Utils;

namespace EldeTia.Tools.Model {
  public class ManifestItem {
    [XmlAttribute(AttributeName = "Version")]
    public string Version {
      get;
      set;
    }

    [XmlAttribute(AttributeName = "Path")]
    public string Path {
      get;
      set;
    }

    [XmlAttribute(AttributeName = "Baseline")]
    public string Baseline {
      get;
      set;
    }

    [XmlIgnore]
    public bool Triggered {
      get;
      set;
    }
    [XmlAttribute("Triggered")]
    public string SerializableTriggered
    {
      // A false flag yields null, so no Triggered attribute is written instead of one saying
      // false.
      get => Triggered ? "true" : null;
      // Only the text true, in any letter case, sets the flag; null, empty or any other value
      // clears it.
      set => Triggered = "true".Equals(value, StringComparison.InvariantCultureIgnoreCase);
    }

    [XmlAttribute(AttributeName = "Variables")]
    public string Variables {
      get;
      set;
    }
    [XmlAttribute(AttributeName = "Template")]
    public string Template {
      get;
      set;
    }

    [XmlIgnore]
    public DateTime CheckinDateTime {
      get => _checkinDateTime;
      set => _checkinDateTime = value;
    }
    [XmlAttribute("CheckinDateTime")]
    public string SerializableCheckinDateTime
    {
      // DateTime.MinValue means no date was set, so the attribute is omitted; otherwise the value
      // is written year first, in 24-hour form, to the second.
      get => _checkinDateTime.Equals(DateTime.MinValue) ? null : CheckinDateTime.ToString("yyyy-MM-dd HH:mm:ss");
      // A missing attribute restores MinValue; text that does not match the pattern exactly makes
      // ParseExact throw a FormatException.
      set => CheckinDateTime = value == null ? DateTime.MinValue : DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", null);
    }
    private DateTime _checkinDateTime = DateTime.MinValue;

    [XmlIgnore]
    public string Category {
      get;
      set;
    }
    [XmlIgnore]
    public string FileName {
      get;
      set;
    }
    [XmlIgnore]
    public string LatestVersion {
      get;
      set;
    }
    [XmlIgnore]
    public bool IsLatestVersion {
      get;
      set;
    }
    [XmlIgnore]
    public DateTime LatestChangeDate {
      get;
      set;
    }
    [XmlIgnore]
    public double Weight {
      get;
      set;
    }

    public override bool Equals(Object obj) {
      if (this == obj) {
        return true;
      }

      ManifestItem manifestItem = obj as ManifestItem;
      if (manifestItem == null) {
        return false;
      }

      // Two items with the same Path and Version are equal even when Baseline, Template or
      // Triggered differ.
      return new EqualsBuilder().Append(Path, manifestItem.Path).
          Append(Version, manifestItem.Version).IsEquals();
    }

    public override int GetHashCode() {
      // Hashes the same two fields that Equals compares, so equal items land in the same bucket in
      // sets and dictionaries.
      return new HashCodeBuilder().Append(Path).Append(Version).ToHashCode();
    }
  }
}

/*
 * Maps a Deployment XML root with a VcsType attribute and repeated Item elements. FilePath is not
 * serialized.
 */
using System.Xml.Serialization;

namespace EldeTia.Common.Model;

[XmlRoot("Deployment")]
public class Manifest
{
    [XmlAttribute("VcsType")]
    public string VcsType { get; set; } = string.Empty;

    [XmlElement("Item")]
    public List<ManifestItem> ManifestItems { get; set; } = [];

    [XmlIgnore]
    public string FilePath { get; set; } = string.Empty;
}

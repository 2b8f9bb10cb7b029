/*
 * Describes the XML shape of a deployment manifest: a Deployment root with a VcsType attribute and
 * repeated Item elements, while FilePath stays out of the XML.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EldeTia.Tools.Model
{
    [XmlRoot("Deployment")]
    public class Manifest
    {
        [XmlAttribute(AttributeName = "VcsType")]
        public string VcsType { get; set; }
        public Manifest()
        {
            // Creates the list up front so a newly constructed manifest has an empty item list
            // rather than null.
            ManifestItems = new List<ManifestItem>();
        }

        [XmlIgnore]
        public string FilePath { get; set; }

        [XmlElement("Item")]
        public List<ManifestItem> ManifestItems { get; set; }
    }
}

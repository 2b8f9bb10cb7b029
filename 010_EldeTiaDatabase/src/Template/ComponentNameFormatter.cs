/*
 * Carries the naming rules read from a ComponentNameFormatter element: a RemoveDuplicateSpaces
 * flag and an ordered list of Key/Value Substitute entries, one per Substitute child.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EldeTia.Database.Template
{
    public class ComponentNameFormatter
    {
        /// <summary>
        /// Defaults to true when the RemoveDuplicateSpaces attribute is missing.
        /// </summary>
        private bool _removeDuplicateSpaces = true;
        private List<Substitute> _substitutes = new List<Substitute>();

        [XmlAttribute(AttributeName = "RemoveDuplicateSpaces")]
        public bool RemoveDuplicateSpaces
        {
            get => _removeDuplicateSpaces;
            set => _removeDuplicateSpaces = value;
        }

        [XmlElement(ElementName = "Substitute")]
        public List<Substitute> Substitutes
        {
            get => _substitutes;
            set => _substitutes = value;
        }
    }
}

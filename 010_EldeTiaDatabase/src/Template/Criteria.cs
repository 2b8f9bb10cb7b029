/*
 * Describes one Criteria child of a Lookup: the column named by the Column attribute, plus a
 * Length and a Nullable flag that read as 0 and false when those attributes are left out.
 */
using System.Xml.Serialization;

namespace EldeTia.Database.Template
{
    public class Criteria
    {
        private string _column;
        private int _length;
        private bool _nullable;


        [XmlAttribute(AttributeName = "Column")]
        public string Column
        {
            get => _column;
            set => _column = value;
        }

        [XmlAttribute(AttributeName = "Length")]
        public int Length
        {
            get => _length;
            set => _length = value;
        }

        [XmlAttribute(AttributeName = "Nullable")]
        public bool Nullable
        {
            get => _nullable;
            set => _nullable = value;
        }
    }
}

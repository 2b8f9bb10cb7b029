/*
 * Describes a script path with a weight kept as the raw attribute string; the sign flags and the
 * integer Weight are computed from that string each time they are read.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace EldeTia.Templates.Model
{
    public class Script
    {
        private string _path = string.Empty;
        private string _weightString = string.Empty;

        [XmlAttribute(AttributeName = "Path")]
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }


        [XmlAttribute(AttributeName = "Weight")]
        public string WeightString
        {
            get { return _weightString; }
            set { _weightString = value; }
        }

        /// <summary>
        /// The sign test trims first, so " +2" still counts as an add weighting.
        /// </summary>
        [XmlIgnore]
        public bool IsAddWeighting => !string.IsNullOrWhiteSpace(_weightString) && _weightString.Trim().StartsWith("+");

        [XmlIgnore]
        public bool IsSubtractWeighting => !string.IsNullOrWhiteSpace(_weightString) && _weightString.Trim().StartsWith("-");

        [XmlIgnore]
        public int Weight
        {
            get
            {
                // A blank weight is 0; otherwise the magnitude is returned without its sign, e.g.
                // "-3" gives 3 with IsSubtractWeighting true, and a non-numeric value makes
                // Convert.ToInt32 throw FormatException.
                if (string.IsNullOrWhiteSpace(_weightString)) return 0;

                // this weight does require conversion so need to strip out any additional characters
                if (IsAddWeighting || IsSubtractWeighting)
                    return Convert.ToInt32(_weightString[1..]);

                return Convert.ToInt32(_weightString);
            }
        }
    }
}

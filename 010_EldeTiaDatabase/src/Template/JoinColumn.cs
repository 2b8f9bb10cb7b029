/*
 * Pairs a column of the joining table (Column) with the column it matches in the referenced table
 * (ReferenceColumn); JoinTable.GetJoinColumns resolves each name against its own table.
 */
using EldeTia.Database.DataScripter.Builder;
using System.Xml.Serialization;

namespace EldeTia.Database.Template
{
    public class JoinColumn
    {
        private string _referenceColumn;
        private string _column;

        [XmlAttribute(AttributeName = "ReferenceColumn")]
        public string ReferenceColumn
        {
            get => _referenceColumn;
            set => _referenceColumn = value;
        }

        [XmlAttribute(AttributeName = "Column")]
        public string Column
        {
            get => _column;
            set => _column = value;
        }
    }
}

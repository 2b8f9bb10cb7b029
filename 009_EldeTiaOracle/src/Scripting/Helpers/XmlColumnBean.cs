/*
 * Holds the five names that WriteXmlColumnSql needs for the final UPDATE of an XML column: the
 * temp table, the column, the table cursor, the XML variable and the column's data type. Each is a
 * read-write property over a private field, set by the constructor.
 */
namespace EldeTia.Oracle.Scripting.Helpers
{
    /// <summary>
    /// A class for globally holding varlues used to build the 
    /// xml column SQL.
    /// </summary>
    public class XmlColumnBean
    {
        private string _xmlTableName;
        private string _xmlColumnName;
        private string _xmlTableCursor;
        private string _xmlVarName;
        private string _xmlDataType;

        public string XmlTableName
        {
            get => _xmlTableName;
            set => _xmlTableName = value;
        }

        public string XmlColumnName
        {
            get => _xmlColumnName;
            set => _xmlColumnName = value;
        }

        public string XmlTableCursor
        {
            get => _xmlTableCursor;
            set => _xmlTableCursor = value;
        }

        public string XmlVarName
        {
            get => _xmlVarName;
            set => _xmlVarName = value;
        }

        public string XmlDataType
        {
            get => _xmlDataType;
            set => _xmlDataType = value;
        }

        /// <summary>
        /// Arguments are stored in their given order. XmlDataType is compared with "CLOB" and
        /// "XMLTYPE" to choose how the XML variable is serialized.
        /// </summary>
        public XmlColumnBean(string xmlTableName, string xmlColumnName, string xmlTableCursor, string xmlVarName, string xmlDataType)
        {
            _xmlTableName = xmlTableName;
            _xmlColumnName = xmlColumnName;
            _xmlTableCursor = xmlTableCursor;
            _xmlVarName = xmlVarName;
            _xmlDataType = xmlDataType;
        }
    }

}

/*
 * Mutable holder for the names WriteXmlColumnSql needs for its final UPDATE: temp table, column,
 * cursor, XMLTYPE variable and the column's data type. Each primary-constructor parameter seeds
 * one backing field, and each property reads and writes that field without checks.
 */
namespace EldeTia.Oracle.Scripting.Helpers
{
    public class OracleXmlColumnBean(string xmlTableName, string xmlColumnName, string xmlTableCursor, string xmlVarName, string xmlDataType)
    {
        private string _xmlTableName = xmlTableName;

        public string XmlTableName
        {
            get => _xmlTableName;
            set => _xmlTableName = value;
        }

        private string _xmlColumnName = xmlColumnName;

        public string XmlColumnName
        {
            get => _xmlColumnName;
            set => _xmlColumnName = value;
        }

        private string _xmlTableCursor = xmlTableCursor;
        
        public string XmlTableCursor
        {
            get => _xmlTableCursor;
            set => _xmlTableCursor = value;
        }

        private string _xmlVarName = xmlVarName;

        public string XmlVarName
        {
            get => _xmlVarName;
            set => _xmlVarName = value;
        }

        private string _xmlDataType = xmlDataType;

        /// <summary>
        /// WriteXmlColumnSql compares this value case-sensitively to CLOB and XMLTYPE when it
        /// chooses the SET expression.
        /// </summary>
        public string XmlDataType
        {
            get => _xmlDataType;
            set => _xmlDataType = value;
        }
    }
}

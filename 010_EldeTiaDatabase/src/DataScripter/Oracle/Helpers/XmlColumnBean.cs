/*
 * Carries five strings about one XML column, all set together by the constructor and reassignable
 * afterward through public setters.
 */
namespace EldeTia.Database.DataScripter.Oracle.Helpers
{
    public class XmlColumnBean
    {
        /// <summary>
        /// Parameters map in order onto the same-named properties; nothing is validated, so null or
        /// empty values are kept as passed.
        /// </summary>
        public XmlColumnBean(
            string xmlTableName, string xmlColumnName,
            string xmlTableCursor, string xmlVarName,
            string xmlDataType)
        {
            XmlTableName = xmlTableName;
            XmlColumnName = xmlColumnName;
            XmlTableCursor = xmlTableCursor;
            XmlVarName = xmlVarName;
            XmlDataType = xmlDataType;
        }

        public string XmlTableName { get; set; }
        public string XmlColumnName { get; set; }
        public string XmlTableCursor { get; set; }
        public string XmlVarName { get; set; }
        public string XmlDataType { get; set; }
    }
}

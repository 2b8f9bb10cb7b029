/*
 * Holds the five names that WriteXmlColumnSql uses when writing its final UPDATE: the table
 * variable, the target column, the row cursor, the per-row XML variable and the column's data
 * type.
 */
namespace EldeTia.SqlServer.Scripting.Helpers;

/// <summary>
/// A plain mutable holder whose constructor sets all five values without checking them. Any
/// XmlDataType other than XML, compared without regard to case, makes the UPDATE cast the XML back
/// to NVARCHAR(MAX).
/// </summary>
public class MicrosoftXmlColumnBean
{

    private string _xmlTableName;
    private string _xmlColumnName;
    private string _xmlTableCursor;
    private string _xmlVarName;
    private string _xmlDataType;

    
    public string XmlTableName
    {
        get { return _xmlTableName; }
        set { _xmlTableName = value; }
    }
    
    public string XmlColumnName
    {
        get { return _xmlColumnName; }
        set { _xmlColumnName = value; }
    }

    public string XmlTableCursor
    {
        get { return _xmlTableCursor; }
        set { _xmlTableCursor = value; }
    }
    
    public string XmlVarName
    {
        get { return _xmlVarName; }
        set { _xmlVarName = value; }
    }

    public string XmlDataType
    {
        get { return _xmlDataType; }
        set { _xmlDataType = value; }
    }
    
    public MicrosoftXmlColumnBean(string xmlTableName, 
        string xmlColumnName, string xmlTableCursor, 
        string xmlVarName, string xmlDataType)
    {
        _xmlTableName = xmlTableName;
        _xmlColumnName = xmlColumnName;
        _xmlTableCursor = xmlTableCursor;
        _xmlVarName = xmlVarName;
        _xmlDataType = xmlDataType;
    }
}

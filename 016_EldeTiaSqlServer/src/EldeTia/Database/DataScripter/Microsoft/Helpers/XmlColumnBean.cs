namespace EldeTia.Database.DataScripter.Microsoft.Helpers
{
	/// <summary>
	/// Holds the names used to handle one XML column: the table, column, cursor, variable and data
	/// type.
	/// </summary>
	public class XmlColumnBean
	{
		#region Constructors

		/// <summary>
		/// The values are stored as given, with no validation.
		/// </summary>
		public XmlColumnBean(string xmlTableName,
							 string xmlColumnName,
							 string xmlTableCursor,
							 string xmlVarName,
							 string xmlDataType)
		{
			_xmlTableName = xmlTableName;
			_xmlColumnName = xmlColumnName;
			_xmlTableCursor = xmlTableCursor;
			_xmlVarName = xmlVarName;
			_xmlDataType = xmlDataType;
		}

		#endregion Constructors

		#region Fields

		private string _xmlTableName;
		private string _xmlColumnName;
		private string _xmlTableCursor;
		private string _xmlVarName;
		private string _xmlDataType;

		#endregion Fields

		#region Public Properties

		/// <summary>
		/// Gets or sets the XmlTableName
		/// </summary>
		public string XmlTableName
		{
			get { return _xmlTableName; }
			set { _xmlTableName = value; }
		}

		/// <summary>
		/// Gets or sets the XmlColumnName
		/// </summary>
		public string XmlColumnName
		{
			get { return _xmlColumnName; }
			set { _xmlColumnName = value; }
		}

		/// <summary>
		/// Gets or sets the XmlTableCursor
		/// </summary>
		public string XmlTableCursor
		{
			get { return _xmlTableCursor; }
			set { _xmlTableCursor = value; }
		}

		/// <summary>
		/// Gets or sets the XmlVarName
		/// </summary>
		public string XmlVarName
		{
			get { return _xmlVarName; }
			set { _xmlVarName = value; }
		}

		/// <summary>
		/// Gets or sets the XmlDataType
		/// </summary>
		public string XmlDataType
		{
			get { return _xmlDataType; }
			set { _xmlDataType = value; }
		}

		#endregion Public Properties
	}
}

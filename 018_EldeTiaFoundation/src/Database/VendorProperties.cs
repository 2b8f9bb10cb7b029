/*
 * Holds one database vendor's connection settings for XML serialization. The vendor is stored once
 * as an enum and written to XML as its name in the Key attribute, while repeated ConnectionString
 * and LastConnection elements become list entries.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using EldeTia.Common;
using EldeTia.Common.Utils;

namespace EldeTia.Foundation.Database
{
	/// <summary>
	/// Connection settings held for one database vendor.
	/// </summary>
	public class VendorProperties
	{
		private DatabaseVendor _databaseVendor;

		/// <summary>
		/// Left out of the XML so that the vendor is written only once, through
		/// DatabaseVendorString.
		/// </summary>
		[XmlIgnore]
		public DatabaseVendor DatabaseVendor
		{
			get => _databaseVendor;
			set => _databaseVendor = value;
		}

		/// <summary>
		/// The vendor as written in the XML <c>Key</c> attribute.
		/// </summary>
		[XmlAttribute(AttributeName = "Key")]
		public string DatabaseVendorString
		{
			// Both properties read and write _databaseVendor, so setting either one changes the
			// other.
			get => _databaseVendor.ToString();
			set => _databaseVendor = EnumUtil.ParseEnum<DatabaseVendor>(value);
		}

		[XmlElement(ElementName = "ConnectionString")]
		public List<ConnectionString> Connections
		{
			get => _connectionStrings;
			set => _connectionStrings = value;
		}

		[XmlElement(ElementName = "LastConnection")]
		public List<LastConnection> LastConnections
		{
			get => _lastConnections;
			set => _lastConnections = value;
		}

		/// <summary>
		/// Starts as an empty list, so a vendor with no ConnectionString elements still has a
		/// non-null list.
		/// </summary>
		private List<ConnectionString> _connectionStrings = new List<ConnectionString>();

		private List<LastConnection> _lastConnections = new List<LastConnection>();

		public VendorProperties()
		{
		}
	}
}

/*
 * Maps a deployment manifest to and from XML through XmlSerializer: a Deployment root with a
 * VcsType attribute and repeated Item elements. Items keep typed Triggered and CheckinDateTime
 * values, which the serializer reads and writes through string shadow properties. Properties
 * marked XmlIgnore are runtime-only and are lost on a round trip.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using System;

namespace EldeTia.Data.Model
{
	[XmlRoot("Deployment")]
	public class Manifest
	{
		[XmlAttribute("VcsType")]
		public string VcsType { get; set; }
		[XmlIgnore]
		public string FilePath { get; set; }

		/// <summary>
		/// Item elements sit directly under the root with no wrapper, and the list starts empty
		/// rather than null.
		/// </summary>
		[XmlElement("Item")]
		public List<ManifestItem> ManifestItems { get; set; } = new List<ManifestItem>();
	}

	public class ManifestItem
	{
		[XmlAttribute(AttributeName = "Version")]
		public string Version { get; set; }
		[XmlAttribute(AttributeName = "Path")]
		public string Path { get; set; }
		[XmlAttribute(AttributeName = "Baseline")]
		public string Baseline { get; set; }
		[XmlIgnore]
		public bool Triggered { get; set; }

		[XmlAttribute("Triggered")]
		public string SerializableTriggered
		{
			get
			{
				// A null value makes the serializer omit the attribute, so only true is ever
				// written.
				if (!this.Triggered)
					return null;

				return "true";
			}
			set
			{
				// Matching ignores case, and a missing attribute or any other text leaves
				// Triggered false.
				this.Triggered = "true".Equals(value, StringComparison.InvariantCultureIgnoreCase);
			}
		}

		[XmlAttribute(AttributeName = "Variables")]
		public string Variables { get; set; }
		[XmlAttribute(AttributeName = "Template")]
		public string Template { get; set; }
		[XmlIgnore]
		public DateTime CheckinDateTime { get { return this._checkinDateTime; } set { this._checkinDateTime = value; } }
		[XmlAttribute("CheckinDateTime")]
		public string SerializableCheckinDateTime
		{
			get
			{
				// DateTime.MinValue means the time is unset, and an unset time is left out of the
				// XML.
				if (!this._checkinDateTime.Equals(DateTime.MinValue))
				{
					return this.CheckinDateTime.ToString("yyyy-MM-dd HH:mm:ss");
				}

				return null;
			}
			set
			{
				// ParseExact throws if the text does not match this exact pattern.
				this.CheckinDateTime = value == null ? DateTime.MinValue : DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", null);
			}
		}

		[XmlIgnore]
		public string Category { get; set; }
		[XmlIgnore]
		public string FileName { get; set; }
		[XmlIgnore]
		public string LatestVersion { get; set; }
		[XmlIgnore]
		public bool IsLatestVersion { get; set; }
		[XmlIgnore]
		public DateTime LatestChangeDate { get; set; }
		[XmlIgnore]
		public double Weight { get; set; }

		DateTime _checkinDateTime = DateTime.MinValue;

		public override bool Equals(object obj)
		{
			if (this == obj) return true;
			ManifestItem that = obj as ManifestItem;
			if (that == null) return false;
			// Items count as equal when Path and Version match, and GetHashCode uses the same
			// pair.
			return new Core.Utils.EqualsBuilder().Append(this.Path, that.Path).Append(this.Version, that.Version).IsEquals();
		}

		public override int GetHashCode()
		{
			return new Core.Utils.HashCodeBuilder().Append(this.Path).Append(this.Version).ToHashCode();
		}
	}
}

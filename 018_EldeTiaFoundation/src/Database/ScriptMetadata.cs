using System.Collections.Generic;
using Newtonsoft.Json;

namespace EldeTia.Foundation.Database
{
	/// <summary>
	/// Template fields have no Ignore handling, so non-template scripts still write them as null.
	/// </summary>
	public class ScriptMetadata
	{
		/// <summary>
		/// With Ignore, false is left out of the JSON, so a missing "static" reads back as false.
		/// </summary>
		[JsonProperty(PropertyName ="static", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool Static { get; set; }

		/// <summary>
		/// A null shift is omitted when written and stays null when read.
		/// </summary>
		[JsonProperty(PropertyName = "rollbackShift", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string RollbackShift { get; set; }

		/// <summary>
		/// Like "static", only a true value is written.
		/// </summary>
		[JsonProperty(PropertyName = "custom", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool Custom { get; set; }

		// If a script was genereated using a template, this will indicate its origin
		[JsonProperty(PropertyName = "template")]
		public string Template { get; set; }

		// Templated scripts also have category
		[JsonProperty(PropertyName = "category")]
		public string Category { get; set; }

		//Templated scripts also have name
		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }

		// Templated scripts may have variables to store values if input is required
		[JsonProperty(PropertyName = "variables")]
		public Dictionary<string, string> Variables { get; set; }
	}
}

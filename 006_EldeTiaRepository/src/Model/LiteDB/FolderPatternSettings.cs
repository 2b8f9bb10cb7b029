namespace EldeTia.Repository.Model.LiteDB
{
	/// <summary>
	/// The folder-discovery pattern for one workspace, as recorded in the metabase.
	/// </summary>
	/// <remarks>
	/// It records the root folder that was worked out from — either an automatic
	/// detection against a repository or the root of an imported settings file — the
	/// pattern itself, and whether that pattern was detected rather than entered. The
	/// workspace key is the record's key: it is the metabase row a pattern belongs to.
	/// </remarks>
	public record FolderPatternSettings
	{
		/// <summary>
		/// Key of the workspace this pattern belongs to — the metabase row it is stored on.
		/// </summary>
		[global::LiteDB.BsonId]
		public string WorkspaceKey
		{ get; init; } = string.Empty;

		/// <summary>
		/// The folder the pattern was discovered in or imported from.
		/// </summary>
		public string RootFolder
		{ get; init; } = string.Empty;

		/// <summary>
		/// Folder pattern text: parent folder names separated by '/'.
		/// </summary>
		public string Pattern
		{ get; init; } = string.Empty;

		/// <summary>
		/// Whether the pattern was detected against the repository rather than entered.
		/// </summary>
		public bool IsAutoDetected
		{ get; init; }

		/// <summary>
		/// When the pattern was worked out.
		/// </summary>
		public DateTime DetectedAt
		{ get; init; }
	}
}

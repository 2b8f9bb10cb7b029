namespace EldeTia.Repository.Model.LiteDB
{
	/// <summary>
	/// What a component's draft was extracted from, and the size and hash of the draft file as
	/// written, so a draft changed since can be told apart.
	/// </summary>
	public record DraftMetadata
	{
		public DraftMetadata()
		{ }

		public DraftMetadata(string componentId, DateTime? timestamp, string? connectionName, string fileHash, long fileSize)
		{
			ComponentId = componentId;
			ExtractedDate = timestamp;
			ExtractedFrom = connectionName;
			OriginalContentHash = fileHash;
			OriginalFileSize = fileSize;
		}

		/// <summary>
		/// Id of the component the draft belongs to — the record's key.
		/// </summary>
		[global::LiteDB.BsonId]
		public string ComponentId
		{ get; init; } = string.Empty;

		public DateTime? ExtractedDate
		{ get; init; }

		/// <summary>
		/// Connection the draft was extracted from.
		/// </summary>
		public string? ExtractedFrom
		{ get; init; }

		public string OriginalContentHash
		{ get; init; } = string.Empty;

		public long OriginalFileSize
		{ get; init; }
	}
}

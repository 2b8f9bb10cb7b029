namespace EldeTia.Repository.Model.LiteDB
{
	/// <summary>
	/// The task a repository branch (or a workspace without branches) is linked to.
	/// </summary>
	/// <remarks>
	/// An empty <see cref="WorkItemId"/> is kept on purpose: it marks a branch whose task was
	/// cleared, so no task is read from the branch name.
	/// </remarks>
	public record BranchAssociation
	{
		/// <summary>
		/// Repository path and branch name, e.g. "path::branch" — the record's key.
		/// </summary>
		[global::LiteDB.BsonId]
		public string BranchKey
		{ get; init; } = string.Empty;

		public string WorkItemId
		{ get; init; } = string.Empty;

		/// <summary>
		/// When the task was last assigned (UTC).
		/// </summary>
		public DateTime AssignedAt
		{ get; init; }
	}
}

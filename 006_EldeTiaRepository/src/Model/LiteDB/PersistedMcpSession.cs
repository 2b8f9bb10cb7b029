namespace EldeTia.Repository.Model.LiteDB
{
	/// <summary>
	/// A session handshake the server answered between launches, kept in the metabase.
	/// </summary>
	/// <remarks>
	/// Carries what a pooled client replays to bring a fresh process up at the right
	/// place — the negotiated protocol version and client identity. Rows lapse when they
	/// have not been seen in a while, so a dead client does not linger as a row.
	/// </remarks>
	public record PersistedMcpSession
	{
		/// <summary>
		/// The session identifier the server issued for this handshake.
		/// </summary>
		[global::LiteDB.BsonId]
		public string SessionId
		{ get; init; } = string.Empty;

		/// <summary>
		/// The client's <c>initialize</c> parameters, serialised for replay - the
		/// negotiated protocol version and client identity.
		/// </summary>
		public string InitializeParamsJson
		{ get; init; } = string.Empty;

		/// <summary>
		/// When the row was written or last seen - what keeps a live client from lapsing.
		/// </summary>
		public DateTime LastSeenUtc
		{ get; init; }
	}
}

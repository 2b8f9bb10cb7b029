namespace EldeTia.Database.Cache;

/// <summary>
/// Event args for when a table schema has changed and cache should be invalidated.
/// </summary>
public class TableSchemaChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the template ID whose schema changed.
    /// </summary>
    public string TemplateId { get; }

    /// <summary>
    /// Gets the table name whose schema changed.
    /// </summary>
    public string TableName { get; }

    /// <summary>
    /// Gets the previous schema hash (may be null if not cached before).
    /// </summary>
    public string PreviousHash { get; }

    /// <summary>
    /// Gets the new schema hash.
    /// </summary>
    public string NewHash { get; }

    /// <summary>
    /// Arguments are stored unchecked, so any of them may be null. Handlers comparing PreviousHash
    /// with NewHash must allow for a null previous hash.
    /// </summary>
    public TableSchemaChangedEventArgs(string templateId, string tableName, string previousHash, string newHash)
    {
        TemplateId = templateId;
        TableName = tableName;
        PreviousHash = previousHash;
        NewHash = newHash;
    }
}

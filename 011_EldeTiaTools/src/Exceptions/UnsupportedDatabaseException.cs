namespace EldeTia.Tools.Exceptions;

/// <summary>
/// Unsupported database
/// </summary>
/// <seealso cref="Exception" />
public class UnsupportedDatabaseException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UnsupportedDatabaseException" /> class.
    /// </summary>
    public UnsupportedDatabaseException() : base()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="UnsupportedDatabaseException" /> class.
    /// </summary>
    /// <param name="name">Database name</param>
    public UnsupportedDatabaseException(string name) : base($"Database '{name}' is not supported.")
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="UnsupportedDatabaseException" /> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The inner exception.</param>
    public UnsupportedDatabaseException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

namespace EldeTia.Foundation.Database.Exceptions;

/// <summary>
/// A database session could not connect or open its transaction.
/// </summary>
public class DatabaseConnectionException : Exception
{
    public DatabaseConnectionException(string message) : base(message)
    {
    }

    public DatabaseConnectionException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

namespace EldeTia.Common.Exceptions;

/// <summary>
/// A schema or data read that ran past the command timeout; the driver's error is the inner exception.
/// </summary>
public class DatabaseReadTimeoutException(int timeoutSeconds, Exception innerException)
    : EldeTiaException($"The database read did not finish within {timeoutSeconds} seconds.", innerException);

using System;

namespace EldeTia.Database.Exceptions;

/// <summary>
/// Exception thrown when there's an error during scripting operations.
/// </summary>
public class ScriptingException : Exception
{
    public ScriptingException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException so its original stack trace survives.
    /// </summary>
    public ScriptingException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

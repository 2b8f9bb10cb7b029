namespace EldeTia.Tools.Exceptions;

/// <summary>
/// Configuration exception
/// </summary>
/// <seealso cref="Exception" />
public class ConfigurationException : Exception
{

    /// <summary>
    /// Initializes a new instance of the <see cref="ConfigurationException" /> class.
    /// </summary>
    public ConfigurationException() : base()
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConfigurationException" /> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public ConfigurationException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConfigurationException" /> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The inner exception.</param>
    public ConfigurationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

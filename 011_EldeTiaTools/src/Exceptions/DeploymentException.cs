namespace EldeTia.Tools.Exceptions;

/// <summary>
/// Deployment exception
/// </summary>
/// <seealso cref="Exception" />
public class DeploymentException : Exception
{

    /// <summary>
    /// Initializes a new instance of the <see cref="DeploymentException" /> class.
    /// </summary>
    public DeploymentException() : base()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeploymentException" /> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public DeploymentException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeploymentException" /> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The inner exception.</param>
    public DeploymentException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

namespace EldeTia.Common.Exceptions;

/// <summary>
/// Base of the product's own errors.
/// </summary>
public class EldeTiaException : Exception
{
    public EldeTiaException(string message) : base(message)
    {
    }

    public EldeTiaException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

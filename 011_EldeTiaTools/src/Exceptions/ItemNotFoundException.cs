namespace EldeTia.Tools.Exceptions;

/// <summary>
/// Item not found exception
/// </summary>
/// <seealso cref="Exception" />
public class ItemNotFoundException : Exception
{

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemNotFoundException" /> class.
    /// </summary>
    public ItemNotFoundException() : base()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemNotFoundException" /> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public ItemNotFoundException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemNotFoundException" /> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The inner exception.</param>
    public ItemNotFoundException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    ///  Initializes a new instance of the <see cref="ItemNotFoundException" /> class.
    /// </summary>
    /// <param name="type">Type</param>
    /// <param name="itemId">Item id</param>
    public ItemNotFoundException(string type, object itemId) : base($"Item {type} {itemId} have not been found")
    {
    }


    /// <summary>
    ///  Initializes a new instance of the <see cref="ItemNotFoundException" /> class.
    /// </summary>
    /// <param name="type">Type</param>
    /// <param name="itemId">Item ID</param>
    /// <param name="innerException">The inner exception.</param>
    public ItemNotFoundException(string type, object itemId, Exception? innerException) : base($"Item {type} {itemId} have not been found", innerException)
    {
    }

}

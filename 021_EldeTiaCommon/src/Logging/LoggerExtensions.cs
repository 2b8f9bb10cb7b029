using System.Reflection;
using Microsoft.Extensions.Logging;

namespace EldeTia.Common.Logging;

/// <summary>
/// Extension methods for ILogger that enhance logging and exception handling functionality
/// </summary>
public static class LoggerExtensions
{
    /// <summary>
    /// Logs an error message and creates an exception of the specified type, ensuring both the logger and 
    /// consumer of the exception are aware of the error. This pattern enforces error logging at the point
    /// where exceptions are created.
    /// </summary>
    /// <typeparam name="TException">The type of exception to create</typeparam>
    /// <param name="logger">The logger instance</param>
    /// <param name="message">The error message (supports string formatting)</param>
    /// <param name="args">Arguments for string formatting</param>
    /// <returns>The created exception object of type TException</returns>
    /// <exception cref="ArgumentNullException">Thrown when logger or message parameters are null</exception>
    /// <exception cref="InvalidOperationException">Thrown when the exception cannot be instantiated</exception>
    public static TException ErrorAndCreateException<TException>(
        this ILogger logger,
        string message, params object[] args) where TException : Exception
    {
        // Checked before formatting, so nothing is logged for a missing logger or message.
        if (logger == null)
            throw new ArgumentNullException(nameof(logger));
        if (message == null)
            throw new ArgumentNullException(nameof(message));

        string formattedMessage;
        try
        {
            // Formatting happens only when args are given. For example, "Missing {0}" with "Users"
            // gives "Missing Users", and without args the text is kept as is.
            formattedMessage = args != null && args.Length > 0
                ? string.Format(message, args)
                : message;
        }
        catch (FormatException)
        {
            // Fallback if formatting fails
            formattedMessage = message;
            // A placeholder beyond the args, such as "{1}" with one arg, lands here, and the raw
            // text is used.
            logger.LogWarning("Failed to format error message: {Message}", message);
        }

        // Log the error message
        logger.LogError(formattedMessage);

        // The error is already logged, so it appears even if building the exception fails below.
        // The formatted text is passed as a message template, so braces in it are parsed again.
        try
        {
            // Try to create exception with the formatted message directly
            var singleParamConstructor = typeof(TException).GetConstructor(new[] { typeof(string) });
            // GetConstructor finds public constructors only. A (string) constructor is tried
            // first, then a parameterless one.
            if (singleParamConstructor != null)
            {
                return (TException)singleParamConstructor.Invoke([formattedMessage]);
            }

            // If we can't create with the message directly, try creating with default constructor
            var defaultConstructor = typeof(TException).GetConstructor(Type.EmptyTypes);
            // This path drops the message; it survives only in the log.
            if (defaultConstructor != null)
            {
                // Return the exception - the message has already been logged
                return (TException)defaultConstructor.Invoke(null);
            }

            // Reached only when neither public constructor exists. Activator.CreateInstance then
            // throws, and the catch below wraps that.
            logger.LogWarning("Could not create exception of type {ExceptionType}, falling back to default constructor",
                typeof(TException).Name);

            // As a last resort, just try to create the exception without parameters
            // (The error has already been logged)
            var exception = Activator.CreateInstance(typeof(TException)) as TException;

            if (exception == null)
            {
                throw new InvalidOperationException("Could not create exception of type " +
                                                    typeof(TException).Name + " using its default constructor");
            }

            return exception;
        }
        catch (Exception ex)
        {
            // If exception creation fails, log that too
            logger.LogError(ex, "Failed to create exception of type {ExceptionType}", typeof(TException).Name);
            // Any failure above ends here, including a throwing constructor
            // (TargetInvocationException) or the InvalidOperationException above. It is logged and
            // wrapped in a new InvalidOperationException.
            throw new InvalidOperationException("Failed to create exception of type " +
                                                typeof(TException).Name, ex);
        }
    }

    /// <summary>
    /// Logs an error message with an inner exception and creates a new exception containing the inner exception
    /// </summary>
    public static TException ErrorAndCreateException<TException>(
        this ILogger logger,
        Exception exception,
        string message, params object[] args) where TException : Exception
    {
        if (logger == null)
            throw new ArgumentNullException(nameof(logger));
        if (message == null)
            throw new ArgumentNullException(nameof(message));

        string formattedMessage;
        try
        {
            // Same formatting rules as the overload without an inner exception.
            formattedMessage = args != null && args.Length > 0
                ? string.Format(message, args)
                : message;
        }
        catch (FormatException)
        {
            // Fallback if formatting fails
            formattedMessage = message;
            logger.LogWarning("Failed to format error message: {Message}", message);
        }

        // Log the error message with the inner exception
        logger.LogError(exception, formattedMessage);

        // The inner exception is logged before construction, so it is recorded even if creation
        // fails.
        try
        {
            // Try to create exception with the message and inner exception
            var twoParamConstructor = typeof(TException).GetConstructor(new[] { typeof(string), typeof(Exception) });
            // (string, Exception) is tried first so the cause becomes InnerException. With only a
            // (string) constructor, the cause is kept only in the log.
            if (twoParamConstructor != null)
            {
                return (TException)twoParamConstructor.Invoke([formattedMessage, exception]);
            }

            // If we can't create with inner exception, try with just message
            var singleParamConstructor = typeof(TException).GetConstructor(new[] { typeof(string) });
            if (singleParamConstructor != null)
            {
                return (TException)singleParamConstructor.Invoke([formattedMessage]);
            }

            logger.LogWarning("Could not create exception of type {ExceptionType} with inner exception",
                typeof(TException).Name);

            // Reached only with no public (string) constructor, and the message and inner
            // exception are both lost from the result.
            var exceptionInstance = Activator.CreateInstance(typeof(TException)) as TException;

            if (exceptionInstance == null)
            {
                throw new InvalidOperationException("Could not create exception of type " +
                                                    typeof(TException).Name + " using its default constructor");
            }

            return exceptionInstance;
        }
        catch (Exception ex)
        {
            // If exception creation fails, log that too
            logger.LogError(ex, "Failed to create exception of type {ExceptionType}", typeof(TException).Name);
            // The InvalidOperationException thrown just above is caught here and wrapped once
            // more.
            throw new InvalidOperationException("Failed to create exception of type " +
                                                typeof(TException).Name, ex);
        }
    }
}

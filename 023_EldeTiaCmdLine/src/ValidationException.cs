using System;

namespace EldeTia.CmdLine
{
    /// <summary>
    /// This class handles the validation exceptions
    /// </summary>
    public class ValidationException : Exception
    {
        /// <summary>
        /// Carries a message describing the validation failure.
        /// </summary>
        public ValidationException(string message) : base(message)
        {
        }

        public ValidationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

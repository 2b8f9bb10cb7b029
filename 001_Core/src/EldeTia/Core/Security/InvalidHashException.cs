/*
 * Declares two internal exception types, each with the three usual constructors that pass straight
 * to Exception.
 */
using System;

namespace EldeTia.Core.Security
{
	/// <summary>
	/// Both types add no members of their own, so callers tell them apart only by type.
	/// </summary>
	internal class InvalidHashException : Exception
	{
		public InvalidHashException() : base() { }
		public InvalidHashException(String message) : base(message) { }
		public InvalidHashException(String message, Exception inner) : base(message, inner) { }
	}

	internal class CannotPerformOperationException : Exception
	{
		public CannotPerformOperationException() : base() { }
		public CannotPerformOperationException(String message) : base(message) { }
		public CannotPerformOperationException(String message, Exception inner) : base(message, inner) { }
	}
}

using System;

namespace OpenPop.Pop3.Exceptions
{
	/// <summary>
	/// Indicates that some methods in <see cref="OpenPop.Pop3.Pop3Client"/> has been
	/// used in an invalid manner. Eg. using the Connect(...) methods when the client is allready connected.
	/// </summary>
	[Serializable]
	public class InvalidUseException : PopClientException
	{
		/// <summary>
		/// Constructs a new InvalidUseException
		/// </summary>
		/// <param name="message">The message describing this exception further</param>
		public InvalidUseException(string message) : base(message)
		{
		}
	}
}

using System;

namespace OpenPop.Pop3.Exceptions
{
	/// <summary>
	/// Thrown when we were unable to locate the pop3 server.
	/// </summary>
	public class PopServerNotFoundException : PopClientException
	{
		/// <summary>
		/// Creates a new instance with the specified message and innerexception
		/// </summary>
		/// <param name="message">The message of the exception</param>
		/// <param name="innerException">The inner exception of the exception</param>
		public PopServerNotFoundException(string message, Exception innerException) : base(message, innerException)
		{

		}
	}
}

using System;

namespace OpenPop.Pop3.Exceptions
{
	/// <summary>
	/// The base class for all POP3 client related Exceptions
	/// </summary>
	/// <remarks>
	/// All exception that are related to this OpenPop.NET library will be a PopClientException
	/// </remarks>
	[Serializable]
	public abstract class PopClientException : Exception
	{
		/// <summary>
		/// Constructs a new PopClientException
		/// </summary>
		/// <param name="message">The message describing this excepion further</param>
		/// <param name="innerException">The exception that caused this exception to happen</param>
		/// <exception cref="ArgumentNullException">If any argument is <c>null</c></exception>
		protected PopClientException(string message, Exception innerException) : base(message, innerException)
		{
			// Both arguments are required. The base constructor runs before these checks.
			if (message == null)
				throw new ArgumentNullException("message");

			if (innerException == null)
				throw new ArgumentNullException("innerException");
		}

		/// <summary>
		/// Constructs a new PopClientException
		/// </summary>
		/// <param name="message">The message describing this excepion further</param>
		protected PopClientException(string message) : base(message)
		{
			// A null message is rejected even though the base Exception would accept it.
			if (message == null)
				throw new ArgumentNullException("message");
		}
	}
}

using OpenPop.Pop3.Exceptions;

namespace OpenPop.Pop3.Exceptions {
/// <summary>
/// A server side POP3 exception.
/// </summary>
public class PopServerException : PopClientException {
	/// <summary>
	/// Creates a new instance of the <see cref="PopServerException"/> class.
	/// </summary>
	/// <param name="message">A message describing the details of the exception.</param>
	public PopServerException(string message) : base(message) {
	}
}
}

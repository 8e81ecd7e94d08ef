using OpenPop.Common.Logging;

namespace OpenPop.Mime.Traverse
{
	/// <summary>
	/// Traverser that tries to find a <see cref="MessagePart"/> with a question specific media type.
	/// </summary>
	/// <remarks>
	/// Returns null if no <see cref="MessagePart"/>
	/// with specified MediaType could be found.
	/// </remarks>
	internal class FindFirstMessagePartWithMediaType : IQuestionAnswerMessageTraverser<string, MessagePart>
	{
		#region IMessageTraverser<string, MessagePart> Members

		/// <summary>
		/// Tries to find the first <see cref="MessagePart"/> in <see cref="Message.MessagePart"/>
		/// with a specified <paramref name="question">media type</paramref>.
		/// </summary>
		/// <remarks>
		/// Returns null if no <see cref="MessagePart"/> with the specified
		/// media type could be found.
		/// </remarks>
		/// <param name="message">The message to search for a <see cref="MessagePart"/> with a specific media type</param>
		/// <param name="question">The media type to search for</param>
		/// <returns>A <see cref="MessagePart"/> with a specific media type, or null if none could be found.</returns>
		public MessagePart VisitMessage(Message message, string question)
		{
			if (message == null)
				throw new System.ArgumentNullException("message");

		    // The search starts at the root part, so a message whose top-level type matches
		    // returns that part itself.
		    return VisitMessagePart(message.MessagePart, question);
		}

		/// <summary>
		/// Tries to find the first <see cref="MessagePart"/> in <paramref name="messagePart"/>
		/// with a specified <paramref name="question">media type</paramref>.
		/// </summary>
		/// <remarks>
		/// Returns null if no <see cref="MessagePart"/> with the specified
		/// media type could be found.
		/// </remarks>
		/// <param name="messagePart">The <see cref="MessagePart"/> to search for a specific media type</param>
		/// <param name="question">The media type to search for</param>
		/// <returns>A <see cref="MessagePart"/> with a specific media type, or null if none could be found.</returns>
		public MessagePart VisitMessagePart(MessagePart messagePart, string question)
		{
			// The root is checked before its children, so the search is depth-first in document
			// order and the first match wins.
			if (messagePart == null)
				throw new System.ArgumentNullException("messagePart");

			// Does this MessagePart match the wanted MessageParts?
		    if (messagePart.ContentType.MediaType.Equals(question, System.StringComparison.OrdinalIgnoreCase))
				return messagePart;

			// Look through submessages
		    if (!messagePart.IsMultiPart)
		        return null;

		    // Each child is searched fully, including its own children, before the next sibling is
		    // tried.
		    foreach (var subMessagePart in messagePart.MessageParts)
			{
                var subMatch = VisitMessagePart(subMessagePart, question);
		        if (subMatch != null)
		            return subMatch;
			}
		    // Also reached for a multipart part with no children.
		    return null;
		}
		#endregion
	}
}

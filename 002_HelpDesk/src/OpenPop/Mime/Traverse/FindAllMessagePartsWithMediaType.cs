namespace OpenPop.Mime.Traverse
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Collects every part at any depth whose media type equals the question, depth-first, with a
	/// parent listed before its children.
	/// </summary>
	internal class FindAllMessagePartsWithMediaType : IQuestionAnswerMessageTraverser<string, List<MessagePart>>
	{
		public List<MessagePart> VisitMessage(Message message, string question)
		{
			if (message == null)
				throw new ArgumentNullException("message");

			return VisitMessagePart(message.MessagePart, question);
		}
		public List<MessagePart> VisitMessagePart(MessagePart messagePart, string question)
		{
			if (messagePart == null)
				throw new ArgumentNullException("messagePart");

			List<MessagePart> messageParts = new List<MessagePart>();
			// Media types are case-insensitive, so "Text/Plain" matches "text/plain". A multipart
			// container can itself match.
			if(messagePart.ContentType.MediaType.Equals(question, StringComparison.OrdinalIgnoreCase))
				messageParts.Add(messagePart);

			// if multipart then iterate all childs
			if (messagePart.IsMultiPart)
			{
				// iterate all child message parts
				foreach (MessagePart childMessagePart in messagePart.MessageParts)
				{
					// Get all child message parts for this message part
					List<MessagePart> returnedMessageParts = VisitMessagePart(childMessagePart, question);
					// Add the returned list to this list
					messageParts.AddRange(returnedMessageParts);
				}
			}

			return messageParts;
		}
	}
}

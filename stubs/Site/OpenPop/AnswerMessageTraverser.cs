// Stand-in for OpenPop's Mime.Traverse.AnswerMessageTraverser: the base the vendored MultipleMessagePartFinder derives from.
using System;
using System.Collections.Generic;

namespace OpenPop.Mime.Traverse
{
	/// <summary>
	/// Walks the part tree: each leaf is answered by <see cref="CaseLeaf"/>, and the answers of a multipart's
	/// children, in order, are combined by <see cref="MergeLeafAnswers"/>.
	/// </summary>
	public abstract class AnswerMessageTraverser<TAnswer> : IAnswerMessageTraverser<TAnswer>
	{
		public TAnswer VisitMessage(Message message)
		{
			if (message == null)
				throw new ArgumentNullException("message");

			return VisitMessagePart(message.MessagePart);
		}

		public TAnswer VisitMessagePart(MessagePart messagePart)
		{
			if (messagePart == null)
				throw new ArgumentNullException("messagePart");

			if (!messagePart.IsMultiPart)
				return CaseLeaf(messagePart);

			List<TAnswer> leafAnswers = new List<TAnswer>(messagePart.MessageParts.Count);
			foreach (MessagePart child in messagePart.MessageParts)
				leafAnswers.Add(VisitMessagePart(child));
			return MergeLeafAnswers(leafAnswers);
		}

		protected abstract TAnswer CaseLeaf(MessagePart messagePart);

		protected abstract TAnswer MergeLeafAnswers(List<TAnswer> leafAnswers);
	}
}

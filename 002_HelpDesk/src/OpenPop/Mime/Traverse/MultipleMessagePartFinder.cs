using System;
using System.Collections.Generic;

namespace OpenPop.Mime.Traverse
{
	/// <summary>
	/// Base class for finders that find several MessageParts
	/// when traversing the MessagePart tree
	/// </summary>
	/// <remarks>
	/// <para>
	/// Implements <see cref="AnswerMessageTraverser{TAnswerType}.MergeLeafAnswers"/> by
	/// creating a List of returned <see cref="MessagePart"/>s.
	/// </para>
	/// <para>
	/// Implementing classes will only have to implement <see cref="MessageTraverser{TAnswerType}.CaseLeaf"/>
	/// </para>
	/// </remarks>
	public abstract class MultipleMessagePartFinder : AnswerMessageTraverser<List<MessagePart>>
	{
		#region MergeLeafAnswers Method

		/// <summary>
		/// Merges the answers from the leafs from <see cref="MessageTraverser{TAnswerType}.CaseMultiPart"/> before
		/// returning the combined answer from
		/// <see cref="AnswerMessageTraverser{TAnswerType}.Traverse"/>.
		/// </summary>
		/// <remarks>
		/// Implements <see cref="AnswerMessageTraverser{TAnswerType}.MergeLeafAnswers"/> by
		/// creating a List of returned <see cref="MessagePart"/>s.
		/// </remarks>
		/// <param name="leafAnswers">A List of answers given in the
		///	user implementation of <see cref="AnswerMessageTraverser{TAnswerType}"/></param>
		/// <returns>One combined answer for the leafAnswers</returns>
		/// <exception cref="ArgumentNullException">Might be thrown if implementations use this value.</exception>
		protected override List<MessagePart> MergeLeafAnswers(List<List<MessagePart>> leafAnswers)
		{
			// A null list is rejected up front; an empty list yields an empty result.
			if (leafAnswers == null)
				throw new ArgumentNullException("leafAnswers");

			// A new list is returned, so later changes to it do not alter any leaf answer.
			List<MessagePart> ret = new List<MessagePart>();

			foreach (List<MessagePart> messageParts in leafAnswers)
			{
				// Parts are appended in leaf order, so the result follows the traversal order. A
				// null inner list would make AddRange throw, which is why CaseLeaf never returns
				// null.
				ret.AddRange(messageParts);
			}

			return ret;
		}

		#endregion
	}


	/// <summary>
	/// Find all attachments in a MessagePart tree
	/// </summary>
	internal class AttachmentFinder : MultipleMessagePartFinder
	{
		/// <summary>
		/// Is called in a TAnswerType will be returned in the Traverse(...) method of TAnswerType
		/// that contains only the value null.
		/// </summary>
		/// <remarks>
		/// <para>
		/// <see cref="MessagePart"/> instances will be build in a tree structure.
		/// </para>
		/// <para>
		/// No <see cref="MessagePart"/> instances has subparts, unless they are multiparts which means that
		/// they contain a tree structure of <see cref="MessagePart"/>s which normally
		/// would be the content types of the multipart
		/// </para>
		/// </remarks>
		/// <param name="messagePart"><see cref="MessagePart"/> that is represented by its media type</param>
		/// <returns>
		/// A list holding the part only if it is an email attachment, otherwise an empty list
		/// </returns>
		/// <exception cref="ArgumentNullException">If <paramref name="messagePart"/> is <c>null</c></exception>
		protected override List<MessagePart> CaseLeaf(MessagePart messagePart)
		{
			if (messagePart == null)
				throw new ArgumentNullException("messagePart");

			// The capacity is 1 because a leaf contributes at most itself.
			List<MessagePart> ret = new List<MessagePart>(1);
			// A leaf that is not an attachment gives an empty list rather than null, so merging
			// can add it without a check.
			if (messagePart.IsAttachment)
			{
				ret.Add(messagePart);
			}
			return ret;
		}
	}
}

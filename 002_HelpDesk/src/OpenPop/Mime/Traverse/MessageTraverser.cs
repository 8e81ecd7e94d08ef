namespace OpenPop.Mime.Traverse
{
	/// <summary>
	/// Used to more easily traverse the Message and MessagePart tree
	/// </summary>
	public interface IAnswerMessageTraverser<TAnswer>
	{
		/// <summary>
		/// The function to implement for the checker.
		/// The function should return the answer.
		/// </summary>
		TAnswer VisitMessage(Message message);

		/// <summary>
		/// The function to implement for the checker.
		/// The function should return the answer.
		/// </summary>
		TAnswer VisitMessagePart(MessagePart messagePart);
	}

	/// <summary>
	/// Used to more easily traverse the Message and MessagePart tree.
	/// This traverser has a question to answer.
	/// </summary>
	public interface IQuestionAnswerMessageTraverser<TQuestion, TAnswer>
	{
		/// <summary>
		/// The function to implement for the checker.
		/// The question argument is the question passed to Traverse.
		/// The function should return the answer.
		/// </summary>
		TAnswer VisitMessage(Message message, TQuestion question);

		/// <summary>
		/// The function to implement for the checker.
		/// The question argument is the question passed to Traverse.
		/// The function should return the answer.
		/// </summary>
		TAnswer VisitMessagePart(MessagePart messagePart, TQuestion question);
	}
}

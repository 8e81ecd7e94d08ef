// Stand-in for OpenPop's Mime.Message: only the members this program and the vendored traversers call, parsed by MimeKit.
using System;
using System.Collections.Generic;
using OpenPop.Mime.Header;
using OpenPop.Mime.Traverse;

namespace OpenPop.Mime
{
	/// <summary>A parsed e-mail: its headers and the tree of its parts.</summary>
	public class Message
	{
		public MessageHeader Headers { get; private set; }

		/// <summary>The root part of the message.</summary>
		public MessagePart MessagePart { get; private set; }

		public Message(byte[] rawMessageContent)
		{
			var message = HelpDesk.Stubs.MimeSupport.Parse(rawMessageContent);
			Headers = new MessageHeader(message);
			MessagePart = new MessagePart(message.Body ?? new global::MimeKit.TextPart("plain") { Text = "" });
		}

		/// <summary>The first text/html part, depth-first; null if there is none.</summary>
		public MessagePart FindFirstHtmlVersion()
		{
			return new FindFirstMessagePartWithMediaType().VisitMessage(this, "text/html");
		}

		/// <summary>The first text/plain part, depth-first; null if there is none.</summary>
		public MessagePart FindFirstPlainTextVersion()
		{
			return new FindFirstMessagePartWithMediaType().VisitMessage(this, "text/plain");
		}

		public List<MessagePart> FindAllAttachments()
		{
			return new AttachmentFinder().VisitMessage(this);
		}
	}
}

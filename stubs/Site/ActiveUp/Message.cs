// Stand-in for ActiveUp's Message, Address, MimeBody, MimePart, ContentType and MessagePriority: only the members this program calls, read from a MimeKit message.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace ActiveUp.Net.Mail
{
	public enum MessagePriority
	{
		Low = 0,
		Normal = 1,
		High = 2
	}

	/// <summary>A parsed e-mail.</summary>
	public class Message
	{
		/// <summary>The first sender; null when the message names none.</summary>
		public Address From { get; private set; }

		/// <summary>The decoded subject; empty when the message has none.</summary>
		public string Subject { get; private set; }

		/// <summary>Every header field by name (case-insensitive), decoded.</summary>
		public NameValueCollection HeaderFields { get; private set; }

		/// <summary>The HTML body; its Text is empty when there is none.</summary>
		public MimeBody BodyHtml { get; private set; }

		/// <summary>The plain-text body; its Text is empty when there is none.</summary>
		public MimeBody BodyText { get; private set; }

		/// <summary>Parts marked as attachments.</summary>
		public List<MimePart> Attachments { get; private set; }

		/// <summary>Parts marked inline or referenced by a Content-ID (images in an HTML body).</summary>
		public List<MimePart> EmbeddedObjects { get; private set; }

		/// <summary>Other parts that are not the message's text and carry no disposition.</summary>
		public List<MimePart> UnknownDispositionMimeParts { get; private set; }

		public List<Address> To { get; private set; }

		public List<Address> Cc { get; private set; }

		public MessagePriority Priority { get; private set; }

		internal Message(global::MimeKit.MimeMessage message)
		{
			var from = HelpDesk.Stubs.MimeSupport.Mailboxes(message.From).FirstOrDefault();
			From = from == null ? null : new Address(from.Address, from.Name);
			Subject = message.Subject ?? "";
			To = HelpDesk.Stubs.MimeSupport.Mailboxes(message.To).Select(m => new Address(m.Address, m.Name)).ToList();
			Cc = HelpDesk.Stubs.MimeSupport.Mailboxes(message.Cc).Select(m => new Address(m.Address, m.Name)).ToList();

			HeaderFields = new NameValueCollection();
			foreach (var field in message.Headers)
				HeaderFields.Add(field.Field, field.Value);

			BodyHtml = new MimeBody(message.HtmlBody ?? "");
			BodyText = new MimeBody(message.TextBody ?? "");

			Attachments = new List<MimePart>();
			EmbeddedObjects = new List<MimePart>();
			UnknownDispositionMimeParts = new List<MimePart>();
			foreach (var entity in message.BodyParts)
			{
				if (HelpDesk.Stubs.MimeSupport.IsBodyText(entity))
					continue;
				var part = new MimePart(entity);
				if (entity.IsAttachment)
					Attachments.Add(part);
				else if (entity.ContentDisposition != null || !string.IsNullOrEmpty(entity.ContentId))
					EmbeddedObjects.Add(part);
				else
					UnknownDispositionMimeParts.Add(part);
			}

			switch (HelpDesk.Stubs.MimeSupport.GetPriority(message))
			{
				case System.Net.Mail.MailPriority.High: Priority = MessagePriority.High; break;
				case System.Net.Mail.MailPriority.Low: Priority = MessagePriority.Low; break;
				default: Priority = MessagePriority.Normal; break;
			}
		}
	}

	/// <summary>One mailbox from an address header.</summary>
	public class Address
	{
		public string Email { get; private set; }

		/// <summary>The display name; empty when the header gives none.</summary>
		public string Name { get; private set; }

		internal Address(string email, string name)
		{
			Email = email ?? "";
			Name = name ?? "";
		}
	}

	/// <summary>A text body of a message.</summary>
	public class MimeBody
	{
		public string Text { get; private set; }

		internal MimeBody(string text)
		{
			Text = text;
		}
	}

	/// <summary>A file carried by a message.</summary>
	public class MimePart
	{
		/// <summary>The file name the part declares, or one made from its media type.</summary>
		public string Filename { get; private set; }

		/// <summary>The decoded content.</summary>
		public byte[] BinaryContent { get; private set; }

		public ContentType ContentType { get; private set; }

		internal MimePart(global::MimeKit.MimeEntity entity)
		{
			Filename = HelpDesk.Stubs.MimeSupport.GetFileName(entity);
			BinaryContent = HelpDesk.Stubs.MimeSupport.GetBytes(entity) ?? new byte[0];
			ContentType = new ContentType(entity.ContentType.MimeType.ToLowerInvariant());
		}
	}

	public class ContentType
	{
		/// <summary>The media type in lower case, e.g. "image/png".</summary>
		public string MimeType { get; private set; }

		internal ContentType(string mimeType)
		{
			MimeType = mimeType;
		}
	}
}

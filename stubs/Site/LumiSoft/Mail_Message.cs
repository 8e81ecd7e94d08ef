// Stand-in for LumiSoft's Mail.Mail_Message and the address and part types it hands out: a parsed e-mail for the mail-to-ticket processor, parsed by MimeKit.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using LumiSoft.Net.MIME;

namespace LumiSoft.Net.Mail
{
	/// <summary>A parsed e-mail: sender, recipients, subject, bodies, header fields and attached files.</summary>
	public class Mail_Message
	{
		private readonly List<KeyValuePair<global::MimeKit.MimeEntity, MIME_Entity>> _files = new List<KeyValuePair<global::MimeKit.MimeEntity, MIME_Entity>>();

		/// <summary>The senders (normally one); empty when the message names none.</summary>
		public Mail_t_MailboxList From { get; private set; }

		/// <summary>The To recipients; empty when there are none.</summary>
		public Mail_t_AddressList To { get; private set; }

		/// <summary>The Cc recipients; empty when there are none.</summary>
		public Mail_t_AddressList Cc { get; private set; }

		/// <summary>The decoded subject; empty when the message has none.</summary>
		public string Subject { get; private set; }

		/// <summary>The Message-ID without its angle brackets; null when the message has none.</summary>
		public string MessageID { get; private set; }

		/// <summary>The plain-text body; null when there is none.</summary>
		public string BodyText { get; private set; }

		/// <summary>The HTML body; null when there is none.</summary>
		public string BodyHtmlText { get; private set; }

		/// <summary>Every header field by name (case-insensitive), decoded.</summary>
		public NameValueCollection Header { get; private set; }

		/// <summary>From the Importance, X-Priority or Priority field; Normal when none is given.</summary>
		public System.Net.Mail.MailPriority Importance { get; private set; }

		public static Mail_Message ParseFromByte(byte[] data)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			return new Mail_Message(HelpDesk.Stubs.MimeSupport.Parse(data));
		}

		private Mail_Message(global::MimeKit.MimeMessage message)
		{
			From = new Mail_t_MailboxList();
			From.AddRange(ToMailboxes(message.From));
			To = new Mail_t_AddressList();
			To.AddRange(ToMailboxes(message.To));
			Cc = new Mail_t_AddressList();
			Cc.AddRange(ToMailboxes(message.Cc));
			Subject = message.Subject ?? "";
			MessageID = message.MessageId;
			BodyText = message.TextBody;
			BodyHtmlText = message.HtmlBody;
			Importance = HelpDesk.Stubs.MimeSupport.GetPriority(message);

			Header = new NameValueCollection();
			foreach (var field in message.Headers)
				Header.Add(field.Field, field.Value);

			foreach (var entity in message.BodyParts)
				if (!HelpDesk.Stubs.MimeSupport.IsBodyText(entity))
					_files.Add(new KeyValuePair<global::MimeKit.MimeEntity, MIME_Entity>(entity, new MIME_Entity(entity)));
		}

		/// <summary>
		/// The files the message carries, in order. Parts marked as attachments, and other parts that are
		/// neither the message's text nor marked, are always included; parts marked inline only when
		/// <paramref name="includeInline"/> is set; parts referenced by a Content-ID (images in an HTML body)
		/// only when <paramref name="includeEmbbed"/> is set.
		/// </summary>
		public MIME_Entity[] GetAttachments(bool includeInline, bool includeEmbbed)
		{
			return _files.Where(f =>
			{
				var entity = f.Key;
				if (entity.IsAttachment)
					return true;
				if (!string.IsNullOrEmpty(entity.ContentId))
					return includeEmbbed;
				if (entity.ContentDisposition != null)
					return includeInline;
				return true;
			}).Select(f => f.Value).ToArray();
		}

		private static IEnumerable<Mail_t_Mailbox> ToMailboxes(global::MimeKit.InternetAddressList list)
		{
			return HelpDesk.Stubs.MimeSupport.Mailboxes(list).Select(m => new Mail_t_Mailbox(m.Name, m.Address));
		}
	}

	/// <summary>One mailbox from an address header.</summary>
	public class Mail_t_Mailbox
	{
		/// <summary>The display name; null when the header gives none.</summary>
		public string DisplayName { get; private set; }

		public string Address { get; private set; }

		public Mail_t_Mailbox(string displayName, string address)
		{
			DisplayName = string.IsNullOrEmpty(displayName) ? null : displayName;
			Address = address ?? "";
		}

		public override string ToString()
		{
			return DisplayName == null ? Address : DisplayName + " <" + Address + ">";
		}
	}

	/// <summary>The mailboxes of a From field.</summary>
	public class Mail_t_MailboxList : List<Mail_t_Mailbox>
	{
	}

	/// <summary>The mailboxes of a To or Cc field (group members included).</summary>
	public class Mail_t_AddressList : List<Mail_t_Mailbox>
	{
		public Mail_t_Mailbox[] Mailboxes
		{
			get { return ToArray(); }
		}
	}
}

namespace LumiSoft.Net.MIME
{
	/// <summary>A file carried by a message.</summary>
	public class MIME_Entity
	{
		/// <summary>The file name the part declares, or one made from its media type.</summary>
		public string FileName { get; private set; }

		/// <summary>The media type in lower case, e.g. "image/png".</summary>
		public string ContentType { get; private set; }

		/// <summary>The decoded content.</summary>
		public byte[] Data { get; private set; }

		internal MIME_Entity(global::MimeKit.MimeEntity entity)
		{
			FileName = HelpDesk.Stubs.MimeSupport.GetFileName(entity);
			ContentType = entity.ContentType.MimeType.ToLowerInvariant();
			Data = HelpDesk.Stubs.MimeSupport.GetBytes(entity) ?? new byte[0];
		}
	}
}

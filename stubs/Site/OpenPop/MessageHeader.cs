// Stand-in for OpenPop's Mime.Header.MessageHeader: only the members this program calls, read from a MimeKit message.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Mail;

namespace OpenPop.Mime.Header
{
	/// <summary>The header of a message, with the sender, recipients, subject and importance decoded.</summary>
	public class MessageHeader
	{
		// Header fields exposed by their own properties or used for the message's structure; every other
		// field is listed in UnknownHeaders.
		private static readonly HashSet<string> KnownFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"From", "To", "Cc", "Bcc", "Subject", "Date", "Message-ID", "Reply-To", "Sender", "Return-Path",
			"In-Reply-To", "References", "Received", "Importance", "Keywords", "Comments", "MIME-Version",
			"Content-Type", "Content-Transfer-Encoding", "Content-Disposition", "Content-Description", "Content-ID",
			"Disposition-Notification-To"
		};

		/// <summary>The first sender; null when the message names none.</summary>
		public RfcMailAddress From { get; private set; }

		/// <summary>The decoded subject; empty when the message has none.</summary>
		public string Subject { get; private set; }

		public List<RfcMailAddress> To { get; private set; }

		public List<RfcMailAddress> Cc { get; private set; }

		/// <summary>The fields not exposed by a property of their own, e.g. X-Mailer; names are case-insensitive.</summary>
		public NameValueCollection UnknownHeaders { get; private set; }

		public MailPriority Importance { get; private set; }

		internal MessageHeader(global::MimeKit.MimeMessage message)
		{
			var from = HelpDesk.Stubs.MimeSupport.Mailboxes(message.From).FirstOrDefault();
			From = from == null ? null : new RfcMailAddress(from.Address, from.Name);
			Subject = message.Subject ?? "";
			To = HelpDesk.Stubs.MimeSupport.Mailboxes(message.To).Select(m => new RfcMailAddress(m.Address, m.Name)).ToList();
			Cc = HelpDesk.Stubs.MimeSupport.Mailboxes(message.Cc).Select(m => new RfcMailAddress(m.Address, m.Name)).ToList();
			Importance = HelpDesk.Stubs.MimeSupport.GetPriority(message);

			UnknownHeaders = new NameValueCollection();
			foreach (var field in message.Headers)
				if (!KnownFields.Contains(field.Field))
					UnknownHeaders.Add(field.Field, field.Value);
		}
	}
}

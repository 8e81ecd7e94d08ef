// Shared helpers for the mail-library stand-ins (OpenPop, ActiveUp, LumiSoft): reading MimeKit parts as bytes, text and file names.
using System;
using System.IO;
using System.Linq;

namespace HelpDesk.Stubs
{
	internal static class MimeSupport
	{
		public static MimeKit.MimeMessage Parse(byte[] raw)
		{
			if (raw == null)
				throw new ArgumentNullException("raw");
			using (var stream = new MemoryStream(raw))
				return MimeKit.MimeMessage.Load(stream);
		}

		/// <summary>The decoded content of a leaf part (a whole attached message as its raw text); null for a multipart.</summary>
		public static byte[] GetBytes(MimeKit.MimeEntity entity)
		{
			using (var stream = new MemoryStream())
			{
				var part = entity as MimeKit.MimePart;
				var message = entity as MimeKit.MessagePart;
				if (part != null)
				{
					if (part.Content != null)
						part.Content.DecodeTo(stream);
				}
				else if (message != null)
				{
					if (message.Message != null)
						message.Message.WriteTo(stream);
				}
				else
					return null;
				return stream.ToArray();
			}
		}

		/// <summary>The decoded text of a part, in its own charset.</summary>
		public static string GetText(MimeKit.MimeEntity entity)
		{
			var text = entity as MimeKit.TextPart;
			if (text != null)
				return text.Text;

			var bytes = GetBytes(entity);
			if (bytes == null)
				return null;
			var encoding = System.Text.Encoding.UTF8;
			try
			{
				if (!string.IsNullOrEmpty(entity.ContentType.Charset))
					encoding = System.Text.Encoding.GetEncoding(entity.ContentType.Charset);
			}
			catch (ArgumentException)
			{
			}
			return encoding.GetString(bytes);
		}

		/// <summary>The file name a part declares, or null.</summary>
		public static string GetDeclaredFileName(MimeKit.MimeEntity entity)
		{
			var part = entity as MimeKit.MimePart;
			if (part != null)
				return part.FileName;
			if (entity.ContentDisposition != null && !string.IsNullOrEmpty(entity.ContentDisposition.FileName))
				return entity.ContentDisposition.FileName;
			return entity.ContentType.Name;
		}

		/// <summary>The declared file name, or "attachment" with the extension of the part's media type.</summary>
		public static string GetFileName(MimeKit.MimeEntity entity)
		{
			var name = GetDeclaredFileName(entity);
			if (!string.IsNullOrEmpty(name))
				return name;

			string extension;
			if (entity is MimeKit.MessagePart)
				extension = ".eml";
			else if (!MimeKit.MimeTypes.TryGetExtension(entity.ContentType.MimeType, out extension))
				extension = "";
			return "attachment" + extension;
		}

		/// <summary>
		/// True for a text part that is the message's own body (plain or HTML) rather than a file:
		/// it is not marked as an attachment and names no file.
		/// </summary>
		public static bool IsBodyText(MimeKit.MimeEntity entity)
		{
			return entity is MimeKit.TextPart && !entity.IsAttachment && string.IsNullOrEmpty(GetDeclaredFileName(entity));
		}

		public static System.Net.Mail.MailPriority GetPriority(MimeKit.MimeMessage message)
		{
			if (message.Headers.Contains(MimeKit.HeaderId.Importance))
			{
				if (message.Importance == MimeKit.MessageImportance.High) return System.Net.Mail.MailPriority.High;
				if (message.Importance == MimeKit.MessageImportance.Low) return System.Net.Mail.MailPriority.Low;
				return System.Net.Mail.MailPriority.Normal;
			}
			if (message.Headers.Contains(MimeKit.HeaderId.XPriority))
			{
				if (message.XPriority == MimeKit.XMessagePriority.Highest || message.XPriority == MimeKit.XMessagePriority.High) return System.Net.Mail.MailPriority.High;
				if (message.XPriority == MimeKit.XMessagePriority.Lowest || message.XPriority == MimeKit.XMessagePriority.Low) return System.Net.Mail.MailPriority.Low;
				return System.Net.Mail.MailPriority.Normal;
			}
			if (message.Priority == MimeKit.MessagePriority.Urgent) return System.Net.Mail.MailPriority.High;
			if (message.Priority == MimeKit.MessagePriority.NonUrgent) return System.Net.Mail.MailPriority.Low;
			return System.Net.Mail.MailPriority.Normal;
		}

		public static System.Collections.Generic.IEnumerable<MimeKit.MailboxAddress> Mailboxes(MimeKit.InternetAddressList list)
		{
			return list == null ? Enumerable.Empty<MimeKit.MailboxAddress>() : list.Mailboxes;
		}
	}
}

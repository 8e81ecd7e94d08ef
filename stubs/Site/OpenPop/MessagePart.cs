// Stand-in for OpenPop's Mime.MessagePart: only the members this program and the vendored traversers call, over a MimeKit entity.
using System;
using System.Collections.Generic;

namespace OpenPop.Mime
{
	/// <summary>One part of a message: a multipart container with children, or a leaf with a body.</summary>
	public class MessagePart
	{
		private readonly global::MimeKit.MimeEntity _entity;
		private byte[] _body;

		public System.Net.Mime.ContentType ContentType { get; private set; }

		public bool IsMultiPart { get; private set; }

		/// <summary>The children of a multipart; empty for a leaf.</summary>
		public List<MessagePart> MessageParts { get; private set; }

		/// <summary>
		/// True for a leaf that is a file rather than the message's text: marked as an attachment, naming a
		/// file, or of a non-text type (inline images included).
		/// </summary>
		public bool IsAttachment
		{
			get { return !IsMultiPart && !HelpDesk.Stubs.MimeSupport.IsBodyText(_entity); }
		}

		/// <summary>The file name the part declares, or one made from its media type.</summary>
		public string FileName
		{
			get { return HelpDesk.Stubs.MimeSupport.GetFileName(_entity); }
		}

		/// <summary>The decoded content; null for a multipart.</summary>
		public byte[] Body
		{
			get
			{
				if (_body == null && !IsMultiPart)
					_body = HelpDesk.Stubs.MimeSupport.GetBytes(_entity);
				return _body;
			}
		}

		internal MessagePart(global::MimeKit.MimeEntity entity)
		{
			if (entity == null)
				throw new ArgumentNullException("entity");
			_entity = entity;
			ContentType = ToContentType(entity.ContentType);

			MessageParts = new List<MessagePart>();
			var multipart = entity as global::MimeKit.Multipart;
			IsMultiPart = multipart != null;
			if (multipart != null)
				foreach (var child in multipart)
					MessageParts.Add(new MessagePart(child));
		}

		/// <summary>The body decoded in the part's charset.</summary>
		public string GetBodyAsText()
		{
			return HelpDesk.Stubs.MimeSupport.GetText(_entity);
		}

		private static System.Net.Mime.ContentType ToContentType(global::MimeKit.ContentType source)
		{
			var result = new System.Net.Mime.ContentType();
			try
			{
				result.MediaType = source.MimeType;
			}
			catch (FormatException)
			{
				result.MediaType = "application/octet-stream";
			}
			try
			{
				if (!string.IsNullOrEmpty(source.Charset))
					result.CharSet = source.Charset;
				if (!string.IsNullOrEmpty(source.Name))
					result.Name = source.Name;
			}
			catch (FormatException)
			{
			}
			return result;
		}
	}
}

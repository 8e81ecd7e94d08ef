// Stand-in for ActiveUp's Mailbox and Fetch: only the members this program calls, over a MailKit folder.
using System;

namespace ActiveUp.Net.Mail
{
	/// <summary>An opened IMAP mailbox. Messages are addressed by their 1-based ordinal (sequence number).</summary>
	public class Mailbox
	{
		private readonly global::MailKit.IMailFolder _folder;

		public Fetch Fetch { get; private set; }

		public int MessageCount
		{
			get { return _folder.Count; }
		}

		internal Mailbox(global::MailKit.IMailFolder folder)
		{
			_folder = folder;
			Fetch = new Fetch(folder);
		}

		/// <summary>Flags message <paramref name="messageOrdinal"/> as deleted, and expunges the mailbox if asked.</summary>
		public void DeleteMessage(int messageOrdinal, bool expunge)
		{
			global::MailKit.IMailFolderExtensions.AddFlags(_folder, messageOrdinal - 1, global::MailKit.MessageFlags.Deleted, true);
			if (expunge)
				_folder.Expunge();
		}
	}

	/// <summary>Downloads messages of a mailbox.</summary>
	public class Fetch
	{
		private readonly global::MailKit.IMailFolder _folder;

		internal Fetch(global::MailKit.IMailFolder folder)
		{
			_folder = folder;
		}

		/// <summary>Downloads and parses message <paramref name="messageOrdinal"/> (1-based).</summary>
		public Message MessageObject(int messageOrdinal)
		{
			return new Message(_folder.GetMessage(messageOrdinal - 1));
		}
	}
}

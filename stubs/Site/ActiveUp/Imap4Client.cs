// Stand-in for ActiveUp's Imap4Client: only the members this program calls, handing the work to MailKit's ImapClient.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ActiveUp.Net.Mail
{
	/// <summary>An IMAP session. The string results are the server's answers in IMAP's wording.</summary>
	public class Imap4Client
	{
		private readonly global::MailKit.Net.Imap.ImapClient _client = new global::MailKit.Net.Imap.ImapClient();

		/// <summary>Free for the caller to keep the server's capability answer in.</summary>
		public string ServerCapabilities { get; set; }

		/// <summary>Connects over SSL from the first byte.</summary>
		public string ConnectSsl(string host, int port)
		{
			_client.Connect(host, port, global::MailKit.Security.SecureSocketOptions.SslOnConnect);
			return "* OK connected to " + host;
		}

		/// <summary>Connects in plain text.</summary>
		public string Connect(string host, int port)
		{
			_client.Connect(host, port, global::MailKit.Security.SecureSocketOptions.None);
			return "* OK connected to " + host;
		}

		public string LoginFast(string username, string password)
		{
			_client.Authenticate(username, password);
			return "OK LOGIN completed";
		}

		/// <summary>
		/// Runs one IMAP command and returns the server's answer. Only CAPABILITY is supported, answered from
		/// the capabilities the server announced.
		/// </summary>
		public string Command(string command)
		{
			if (command == null || !command.Trim().Equals("capability", StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("Only the CAPABILITY command is supported: " + command);

			var names = new List<string>();
			foreach (global::MailKit.Net.Imap.ImapCapabilities flag in Enum.GetValues(typeof(global::MailKit.Net.Imap.ImapCapabilities)))
				if (flag != global::MailKit.Net.Imap.ImapCapabilities.None && _client.Capabilities.HasFlag(flag))
					names.Add(flag.ToString().ToUpperInvariant());
			names.AddRange(_client.AuthenticationMechanisms.Select(m => "AUTH=" + m));
			return "* CAPABILITY " + string.Join(" ", names) + "\r\nOK CAPABILITY completed\r\n";
		}

		/// <summary>Opens a mailbox for reading and writing; "inbox" in any case is the INBOX.</summary>
		public Mailbox SelectMailbox(string mailboxName)
		{
			var folder = string.Equals(mailboxName, "inbox", StringComparison.OrdinalIgnoreCase)
				? _client.Inbox
				: _client.GetFolder(mailboxName);
			folder.Open(global::MailKit.FolderAccess.ReadWrite);
			return new Mailbox(folder);
		}

		public string Noop()
		{
			_client.NoOp();
			return "OK NOOP completed";
		}

		public string Disconnect()
		{
			if (_client.IsConnected)
				_client.Disconnect(true);
			return "* BYE";
		}
	}
}

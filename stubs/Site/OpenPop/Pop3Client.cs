// Stand-in for OpenPop's Pop3Client: only the members this program calls, handing the work to MailKit's Pop3Client.
using System;
using System.IO;
using System.Net.Security;
using OpenPop.Mime;
using OpenPop.Pop3.Exceptions;

namespace OpenPop.Pop3
{
	/// <summary>
	/// A POP3 mailbox session. Message numbers run from 1 to <see cref="GetMessageCount"/>; deletions are
	/// committed when the session is closed by <see cref="Disconnect"/>.
	/// </summary>
	public class Pop3Client : IDisposable
	{
		private readonly global::MailKit.Net.Pop3.Pop3Client _client = new global::MailKit.Net.Pop3.Pop3Client();

		/// <summary>
		/// Connects to the server, over SSL from the first byte when <paramref name="useSsl"/> is set, in plain
		/// text otherwise. Both timeouts are in milliseconds; the larger one is used for every operation.
		/// </summary>
		public void Connect(string hostname, int port, bool useSsl, int receiveTimeout, int sendTimeout, RemoteCertificateValidationCallback certificateValidator)
		{
			if (hostname == null)
				throw new ArgumentNullException("hostname");
			if (_client.IsConnected)
				throw new InvalidUseException("You cannot ask to connect to a POP3 server, when we are already connected to one. Disconnect first.");

			_client.Timeout = Math.Max(receiveTimeout, sendTimeout);
			if (certificateValidator != null)
				_client.ServerCertificateValidationCallback = certificateValidator;

			try
			{
				_client.Connect(hostname, port, useSsl ? global::MailKit.Security.SecureSocketOptions.SslOnConnect : global::MailKit.Security.SecureSocketOptions.None);
			}
			catch (System.Net.Sockets.SocketException e)
			{
				throw new PopServerNotFoundException("Server not found", e);
			}
		}

		public void Authenticate(string username, string password)
		{
			_client.Authenticate(username, password);
		}

		public int GetMessageCount()
		{
			return _client.GetMessageCount();
		}

		/// <summary>Downloads message <paramref name="messageNumber"/> (1-based) and parses it.</summary>
		public Message GetMessage(int messageNumber)
		{
			using (var stream = _client.GetStream(messageNumber - 1))
			using (var copy = new MemoryStream())
			{
				stream.CopyTo(copy);
				return new Message(copy.ToArray());
			}
		}

		/// <summary>Marks message <paramref name="messageNumber"/> (1-based) for deletion.</summary>
		public void DeleteMessage(int messageNumber)
		{
			_client.DeleteMessage(messageNumber - 1);
		}

		public void NoOperation()
		{
			_client.NoOp();
		}

		/// <summary>Ends the session with QUIT, which makes the server delete the marked messages.</summary>
		public void Disconnect()
		{
			if (_client.IsConnected)
				_client.Disconnect(true);
		}

		public void Dispose()
		{
			_client.Dispose();
		}
	}
}

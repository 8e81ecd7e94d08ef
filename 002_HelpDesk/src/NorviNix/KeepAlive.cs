using System;
using System.Net;
using System.Threading;

namespace NorviNix
{
	/// <summary>
	/// Keeps the application awake (so its timers keep running) by requesting one of its own URLs every few minutes.
	/// </summary>
	public static class KeepAlive
	{
		/// <summary>Minutes between two requests.</summary>
		public const int PingIntervalMinutes = 5;

		/// <summary>How long one request may take.</summary>
		private const int RequestTimeoutSeconds = 30;

		private static readonly object _lock = new object();
		private static Timer _timer;
		private static string _url;

		/// <summary>
		/// Starts requesting the URL every PingIntervalMinutes; a second call only changes the URL.
		/// </summary>
		public static void Start(string url)
		{
			lock (_lock)
			{
				_url = url;
				if (_timer == null)
				{
					var interval = TimeSpan.FromMinutes(PingIntervalMinutes);
					_timer = new Timer(state => PingUrl(_url), null, interval, interval);
				}
			}
		}

		/// <summary>
		/// Requests the URL once; errors are ignored.
		/// </summary>
		public static void PingUrl(string url)
		{
			if (string.IsNullOrEmpty(url))
				return;

			try
			{
				using (var client = new TimeoutWebClient())
					client.DownloadString(url);
			}
			catch (Exception)
			{
				// the next ping tries again
			}
		}

		private class TimeoutWebClient : WebClient
		{
			protected override WebRequest GetWebRequest(Uri address)
			{
				var request = base.GetWebRequest(address);
				request.Timeout = RequestTimeoutSeconds * 1000;
				return request;
			}
		}
	}
}

/*
 * Sends SMS text through SharpGoogleVoice when both GoogleVoiceUser and GoogleVoicePassword app
 * settings are non-empty. Otherwise SmsEnabled is false and sending does nothing.
 */
#region

using System;
using System.Configuration;
using NorviNix;

#endregion

namespace HelpDesk.BusinessLayer
{
	public static class SendSms
	{
		private static SharpGoogleVoice _gv;
		public static bool SmsEnabled { get; private set; }

		static SendSms()
		{
			Init();
		}

		private static void Init()
		{
			var gUser = ConfigurationManager.AppSettings["GoogleVoiceUser"];
			var gPass = ConfigurationManager.AppSettings["GoogleVoicePassword"];

			if (!String.IsNullOrEmpty(gUser) && !String.IsNullOrEmpty(gPass))
			{
				SmsEnabled = true;
				_gv = new SharpGoogleVoice(gUser, gPass);
			}
			else
				SmsEnabled = false;
		}

		public static void Send(string[] numbers, string text)
		{
			// The client is null while SMS is disabled, so each call reads the settings again.
			if (_gv == null)
				Init();

			if (!SmsEnabled)
				return;

			// Numbers that fail validation are skipped, and a failed send is ignored so the
			// remaining numbers are still tried.
			foreach (string number in numbers)
				if (SharpGoogleVoice.ValidateNumber(number))
					try
					{
						_gv.SendSMS(number, text);
					}
					catch (Exception)
					{
						//do nothing
					}
		}
	}
}

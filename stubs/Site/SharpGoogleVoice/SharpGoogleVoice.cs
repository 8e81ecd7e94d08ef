// Stand-in for the SharpGoogleVoice SMS client: no network; each message is appended to an outbox file (SMS_OUTBOX, or App_Data/sms-outbox.txt under the app's base directory).
using System;
using System.IO;
using System.Text;

/// <summary>
/// Sends text messages by writing them to the outbox file, one line each: the local time (ISO 8601), the
/// number and the text, separated by tabs; backslash, tab, CR and LF in the text are written as \\, \t, \r
/// and \n.
/// </summary>
public class SharpGoogleVoice
{
	private static readonly object OutboxLock = new object();

	/// <summary>The account is not used: nothing is sent over the network.</summary>
	public SharpGoogleVoice(string user, string password)
	{
	}

	/// <summary>
	/// A number is valid when, after dropping spaces, dots, dashes and brackets, it is 7 to 15 digits,
	/// optionally after a leading '+'.
	/// </summary>
	public static bool ValidateNumber(string number)
	{
		if (string.IsNullOrEmpty(number))
			return false;

		string rest = number.Trim();
		if (rest.StartsWith("+"))
			rest = rest.Substring(1);

		int digits = 0;
		foreach (char c in rest)
		{
			if (c >= '0' && c <= '9')
				digits++;
			else if (c != ' ' && c != '.' && c != '-' && c != '(' && c != ')')
				return false;
		}
		return digits >= 7 && digits <= 15;
	}

	public void SendSMS(string number, string text)
	{
		if (number == null)
			throw new ArgumentNullException("number");

		string line = DateTime.Now.ToString("s") + "\t" + number + "\t" + Escape(text ?? "") + Environment.NewLine;
		string path = OutboxPath();
		lock (OutboxLock)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.AppendAllText(path, line, Encoding.UTF8);
		}
	}

	private static string OutboxPath()
	{
		string path = Environment.GetEnvironmentVariable("SMS_OUTBOX");
		if (!string.IsNullOrEmpty(path))
			return Path.GetFullPath(path);
		return Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"), "sms-outbox.txt");
	}

	private static string Escape(string text)
	{
		return text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
	}
}

using System;

namespace OpenPop.Mime.Decode
{
	/// <summary>
	/// Provides methods that decodes different parts.
	/// It can provide split of header fields and other
	/// special decodings.
	/// </summary>
	internal static class Utility
	{
		/// <summary>
		/// Used to fetch the KEY and VALUE parts of a rawHeader.
		/// rawHeader must be at least "KEY:" long. If the header
		/// is on the form "KEY:VALUE" then the returned values will be
		/// {"KEY", "VALUE"} respectively
		/// </summary>
		/// <param name="rawHeader">The raw header text with format KEY:VALUE</param>
		/// <exception cref="ArgumentNullException">If rawHeader is null</exception>
		/// <returns>
		/// A string array of length 2 where position 0 is the KEY in the text. Position 1 is the VALUE in the text.
		/// </returns>
		public static string[] GetHeadersValue(string rawHeader)
		{
			if (rawHeader == null)
				throw new ArgumentNullException("rawHeader");

			const int keyPosition = 0;
			const int valuePosition = 1;
			string[] parts = new string[]{string.Empty, string.Empty};
			// Only the first colon splits: "Subject: a:b" gives {"Subject", "a:b"}.
			int keyLength = rawHeader.IndexOf(':');

			// With no colon, two empty strings are returned. "Key:" gives {"Key", ""}, since
			// Substring at the string's length returns an empty string.
			if (keyLength < 0 || rawHeader.Length < (keyLength + 1))
				// If not found or at the end of the string
				return parts;

			// Extract the key. From position 0 and length keyLength
			parts[keyPosition] = rawHeader.Substring(0, keyLength).Trim();

            // Extract the value. From position start+1 and to the end of string
			parts[valuePosition] = rawHeader.Substring(keyLength + 1).Trim();

			return parts;
		}

		/// <summary>
		/// Removes the quotes around a peace of text if present.
		/// If not present the original string is returned.
		/// </summary>
		/// <exception cref="ArgumentNullException">If the text is null</exception>
		/// <param name="text">The text that might have quotes around it</param>
		/// <returns>Text without quotes around it</returns>
		public static string RemoveQuotesIfAny(string text)
		{
			if (text == null)
				throw new ArgumentNullException("text");

			string returnString = text;
			// Each end is checked on its own, so a one-sided quote is still stripped: "\"abc"
			// becomes "abc". Only one quote per end goes, so "\"\"x\"\"" becomes "\"x\"".
			if(returnString.StartsWith("\"", StringComparison.OrdinalIgnoreCase))
				returnString = returnString.Substring(1);
			if(returnString.EndsWith("\"", StringComparison.OrdinalIgnoreCase))
				returnString = returnString.Substring(0, returnString.Length - 1);

			return returnString;
		}
	}
}

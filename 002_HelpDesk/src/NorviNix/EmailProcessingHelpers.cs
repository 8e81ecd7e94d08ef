using System.IO;

namespace NorviNix
{
	/// <summary>
	/// Helpers for raw e-mail messages received from outside (e.g. posted to the API).
	/// </summary>
	public static class EmailProcessingHelpers
	{
		/// <summary>
		/// Makes a raw message parseable as MIME: drops leading blank lines and an mbox "From " separator line, and
		/// turns every line ending (bare LF or CR, as a posted text may have) into CRLF.
		/// </summary>
		public static byte[] PrepareEmailForParsing(byte[] raw)
		{
			if (raw == null)
				return new byte[0];

			int start = 0;
			while (start < raw.Length && (raw[start] == '\r' || raw[start] == '\n' || raw[start] == ' ' || raw[start] == '\t'))
				start++;

			if (StartsWith(raw, start, "From "))
			{
				while (start < raw.Length && raw[start] != '\n' && raw[start] != '\r')
					start++;
				if (start < raw.Length && raw[start] == '\r')
					start++;
				if (start < raw.Length && raw[start] == '\n')
					start++;
			}

			using (var result = new MemoryStream(raw.Length - start + 1024))
			{
				for (int i = start; i < raw.Length; i++)
				{
					var b = raw[i];
					if (b == '\r')
					{
						if (i + 1 < raw.Length && raw[i + 1] == '\n')
							i++;
						result.WriteByte((byte)'\r');
						result.WriteByte((byte)'\n');
					}
					else if (b == '\n')
					{
						result.WriteByte((byte)'\r');
						result.WriteByte((byte)'\n');
					}
					else
					{
						result.WriteByte(b);
					}
				}
				return result.ToArray();
			}
		}

		private static bool StartsWith(byte[] data, int offset, string ascii)
		{
			if (data.Length - offset < ascii.Length)
				return false;
			for (int i = 0; i < ascii.Length; i++)
			{
				if (data[offset + i] != ascii[i])
					return false;
			}
			return true;
		}
	}
}

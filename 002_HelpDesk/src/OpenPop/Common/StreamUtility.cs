using System;
using System.IO;

namespace OpenPop.Common
{
	/// <summary>
	/// Line reading for mail protocol streams, which end lines with CRLF.
	/// </summary>
	static class StreamUtility
	{
		/// <summary>
		/// Reads a line from the Stream. A line is defines as a sequence of bytes followed by \r\n.
		/// </summary>
		/// <param name="stream">Stream to read from.</param>
		/// <returns>A line from the stream without the ending \r\n.</returns>
		public static byte[] ReadLineAsBytes(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");

			using (MemoryStream lineBytes = new MemoryStream())
			{
				while (true)
				{
					int currentByte = stream.ReadByte();
					if (currentByte == -1 && lineBytes.Length > 0)
						break;

					if (currentByte == -1 && lineBytes.Length == 0)
						return null; // No string here

					char currentChar = (char)currentByte;

					if (currentChar != '\r' && currentChar != '\n')
						lineBytes.WriteByte((byte) currentByte);

					if (currentChar == '\n')
						break;
				}

				return lineBytes.ToArray();
			}
		}


		/// <summary>
		/// Same as calling <see cref="ReadLineAsBytes"/> and encoding the result with ASCII Encoding.
		/// </summary>
		public static string ReadLineAsAscii(Stream stream)
		{
			// Bytes above 127 become '?' under ASCII decoding.
			byte[] lineBytes = ReadLineAsBytes(stream);

			if (lineBytes == null)
				return null;

			return System.Text.Encoding.ASCII.GetString(lineBytes);
		}
	}
}

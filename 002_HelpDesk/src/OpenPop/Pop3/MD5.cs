using System;
using System.Security.Cryptography;
using System.Text;

namespace OpenPop.Pop3 {
/// <summary>
/// Computes MD5 hashes as lowercase hexadecimal strings.
/// </summary>
internal static class MD5
{
	public static string ComputeHashHex(byte[] input)
	{
		if (input == null) {
			throw new ArgumentNullException("input");
		}

		using (System.Security.Cryptography.MD5 md5 = new MD5CryptoServiceProvider()) {
			byte[] result = md5.ComputeHash(input, 0, input.Length);
			// Convert each byte to hex
			StringBuilder returnValue = new StringBuilder();
			foreach (byte b in result) {
				// HexEscape gives "%XX" in uppercase. Stripping "%" and lowercasing turns byte
				// 0xAB into "ab".
				returnValue.Append(Uri.HexEscape((Char)(b)));
			}

			return returnValue.ToString().Replace("%","").ToLowerInvariant();
		}
	}
}
}

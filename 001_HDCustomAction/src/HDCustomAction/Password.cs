using System;
using System.Security.Cryptography;

namespace HDCustomAction
{
	/// <summary>
	/// Random passwords for the SQL login the setup form creates.
	/// </summary>
	public static class Password
	{
		// The password goes into a T-SQL string literal, a connection string and a web.config
		// attribute, so quotes, semicolons, equals signs, braces, ampersands and angle brackets are
		// left out.
		private const string Lower = "abcdefghijkmnopqrstuvwxyz";
		private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
		private const string Digits = "23456789";
		private const string Symbols = "!#$*-_";

		/// <summary>
		/// Returns a password of the given length with at least one lower-case letter, one
		/// upper-case letter, one digit and one symbol, so it passes SQL Server's password policy.
		/// </summary>
		public static string Generate(int length)
		{
			string[] sets = new string[] { Lower, Upper, Digits, Symbols };
			string all = Lower + Upper + Digits + Symbols;
			char[] password = new char[length];

			using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
			{
				for (int i = 0; i < length; i++)
				{
					string set = i < sets.Length ? sets[i] : all;
					password[i] = set[RandomNumber(rng, set.Length)];
				}
				//shuffle, so the required characters are not always at the start
				for (int i = length - 1; i > 0; i--)
				{
					int j = RandomNumber(rng, i + 1);
					char c = password[i];
					password[i] = password[j];
					password[j] = c;
				}
			}
			return new string(password);
		}

		private static int RandomNumber(RNGCryptoServiceProvider rng, int max)
		{
			byte[] buffer = new byte[4];
			rng.GetBytes(buffer);
			return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)max);
		}
	}
}

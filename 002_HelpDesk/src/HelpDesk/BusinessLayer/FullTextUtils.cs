using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Turns what a user types in the search box into a SQL Server full-text search condition
	/// (the @ftQuery of CONTAINS / CONTAINSTABLE).
	/// </summary>
	public class FullTextUtils
	{
		// A "quoted phrase" or a run of characters up to the next space or quote.
		private static readonly Regex _terms = new Regex("\"([^\"]*)\"|([^\\s\"]+)", RegexOptions.Compiled);

		/// <summary>
		/// Every word becomes a prefix term ("serv*" finds "server"), a quoted phrase stays a phrase,
		/// and the terms are joined with AND; the word OR between two terms joins them with OR
		/// instead. Characters with a meaning in the full-text syntax are dropped from the terms, so
		/// the result is always a valid condition: "printer OR scanner "paper jam"" gives
		/// "printer*" OR "scanner*" AND "paper jam".
		/// </summary>
		public string ToFtsQuery(string query)
		{
			var result = new List<string>();
			string joiner = null;

			foreach (Match m in _terms.Matches(query ?? ""))
			{
				bool isPhrase = m.Groups[1].Success;
				string text = Clean(isPhrase ? m.Groups[1].Value : m.Groups[2].Value);

				if (!isPhrase)
				{
					string word = text.ToUpperInvariant();
					if (word == "OR")
					{
						if (result.Count > 0) joiner = " OR ";
						continue;
					}
					if (word == "AND")
						continue;
				}

				if (text.Length == 0)
					continue;

				string term = isPhrase ? "\"" + text + "\"" : "\"" + text + "*\"";
				if (result.Count > 0)
					result.Add(joiner ?? " AND ");
				result.Add(term);
				joiner = null;
			}

			if (result.Count == 0)
				return "\"\"";
			return string.Concat(result);
		}

		/// <summary>
		/// Removes the characters the full-text grammar reserves (quotes, parentheses, operators,
		/// wildcards) and squeezes the spaces.
		/// </summary>
		private static string Clean(string s)
		{
			s = Regex.Replace(s, "[\"()\\[\\]{}&|!~*,;<>=^]", " ");
			return Regex.Replace(s, "\\s+", " ").Trim();
		}
	}
}

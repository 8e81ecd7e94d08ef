using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace NorviNix
{
	/// <summary>
	/// Text helpers: BBCode and HTML conversion, trimming, slugs, similarity, gravatars.
	/// Ticket, comment, KB and news texts are stored as BBCode in which '&lt;' and '&gt;' are already written as
	/// entities and other entities (e.g. "&amp;rarr;") may appear; the conversions keep that form.
	/// </summary>
	public static class StringUtils
	{
		private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;
		private const string NewLine = "\r\n";

		#region BBCode -> HTML

		private static readonly Regex rCode = new Regex(@"\[code\](.*?)\[/code\]", Opts);
		private static readonly Regex rCodePlaceholder = new Regex("\u0001(\\d+)\u0001", Opts);
		private static readonly Regex rList = new Regex(@"\[list(?:=([1aAiI]))?\]((?:(?!\[list(?:=[1aAiI])?\]).)*?)\[/list\]", Opts);
		private static readonly Dictionary<string, Regex> rSimpleTags = new[] { "b", "i", "u", "s" }
			.ToDictionary(t => t, t => new Regex(@"\[" + t + @"\](.*?)\[/" + t + @"\]", Opts));
		private static readonly Regex rUrl = new Regex(@"\[url\](.*?)\[/url\]", Opts);
		private static readonly Regex rUrlNamed = new Regex(@"\[url=([^\]]+)\](.*?)\[/url\]", Opts);
		private static readonly Regex rImg = new Regex(@"\[img\](.*?)\[/img\]", Opts);
		private static readonly Regex rQuote = new Regex(@"\[quote\](.*?)\[/quote\]", Opts);
		private static readonly Regex rQuoteNamed = new Regex(@"\[quote=([^\]]*)\](.*?)\[/quote\]", Opts);
		private static readonly Regex rColor = new Regex(@"\[color=([^\]]+)\](.*?)\[/color\]", Opts);
		private static readonly Regex rSize = new Regex(@"\[size=([^\]]+)\](.*?)\[/size\]", Opts);
		private static readonly Regex rHr = new Regex(@"\[hr\]", Opts);
		private static readonly Regex rNewLineAfterBlock = new Regex("(</(?:ul|ol|blockquote)>|<hr/>|\u0001\\d+\u0001)(\r\n|\n|\r)", Opts);
		private static readonly Regex rNewLine = new Regex(@"\r\n|\n|\r", Opts);

		private static readonly Regex rColorValue = new Regex(@"^(#[0-9a-f]{3,8}|[a-z]+|rgb\(\s*\d{1,3}\s*,\s*\d{1,3}\s*,\s*\d{1,3}\s*\))$", Opts);
		private static readonly Regex rSizeValue = new Regex(@"^(\d{1,3}(\.\d{1,2})?(px|pt|em|%)?|[a-z-]+)$", Opts);
		private static readonly Regex rLinkTarget = new Regex(@"^[a-z_]+$", Opts);
		private static readonly string[] SafeUrlSchemes = { "http", "https", "ftp", "mailto" };
		private static readonly string[] FontSizeKeywords = { "x-small", "small", "medium", "large", "x-large", "xx-large", "xx-large" };

		/// <summary>
		/// Renders BBCode as HTML: [b] [i] [u] [s] [url] [url=..] [img] [quote] [quote=..] [code] [color=..] [size=..]
		/// [list] [list=1] [*] [hr], line breaks become &lt;br/&gt;. Angle brackets of the text are encoded first,
		/// so no HTML of the text gets through; links and images only take http(s)/ftp/mailto or relative URLs.
		/// Links open in linkTarget (none when it is empty).
		/// </summary>
		public static string BBCode2HTML(this string s, string linkTarget = "_blank")
		{
			if (string.IsNullOrEmpty(s))
				return "";

			s = s.Replace("\u0001", "").Replace("<", "&lt;").Replace(">", "&gt;");

			// code blocks keep their text as it is
			var codeBlocks = new List<string>();
			s = rCode.Replace(s, m =>
			{
				codeBlocks.Add(m.Groups[1].Value.TrimStart('\r', '\n'));
				return "\u0001" + (codeBlocks.Count - 1) + "\u0001";
			});

			s = ReplaceRepeatedly(s, rList, m =>
			{
				var items = m.Groups[2].Value.Split(new[] { "[*]" }, StringSplitOptions.None);
				var sb = new StringBuilder();
				var lead = items[0].Trim();
				if (lead != "")
					sb.Append(lead);
				var type = m.Groups[1].Value;
				sb.Append(type == "" ? "<ul>" : "<ol type=\"" + type + "\">");
				foreach (var item in items.Skip(1))
					sb.Append("<li>").Append(item.Trim()).Append("</li>");
				sb.Append(type == "" ? "</ul>" : "</ol>");
				return sb.ToString();
			});

			foreach (var r in rSimpleTags)
				s = ReplaceRepeatedly(s, r.Value, m => "<" + r.Key + ">" + m.Groups[1].Value + "</" + r.Key + ">");

			var target = !string.IsNullOrEmpty(linkTarget) && rLinkTarget.IsMatch(linkTarget) ? " target=\"" + linkTarget + "\"" : "";
			s = rUrl.Replace(s, m => IsSafeUrl(m.Groups[1].Value)
				? "<a href=\"" + AttributeValue(m.Groups[1].Value) + "\"" + target + ">" + m.Groups[1].Value + "</a>"
				: m.Value);
			s = ReplaceRepeatedly(s, rUrlNamed, m =>
			{
				var url = m.Groups[1].Value.Trim('"', '\'', ' ');
				return IsSafeUrl(url)
					? "<a href=\"" + AttributeValue(url) + "\"" + target + ">" + m.Groups[2].Value + "</a>"
					: m.Groups[2].Value;
			});
			s = rImg.Replace(s, m => IsSafeUrl(m.Groups[1].Value)
				? "<img src=\"" + AttributeValue(m.Groups[1].Value) + "\" alt=\"\" />"
				: m.Value);

			s = ReplaceRepeatedly(s, rQuote, m => "<blockquote>" + m.Groups[1].Value + "</blockquote>");
			s = ReplaceRepeatedly(s, rQuoteNamed, m => "<blockquote><cite>" + m.Groups[1].Value.Trim('"', '\'', ' ') + "</cite>" + NewLine + m.Groups[2].Value + "</blockquote>");

			s = ReplaceRepeatedly(s, rColor, m =>
			{
				var color = m.Groups[1].Value.Trim('"', '\'', ' ');
				return rColorValue.IsMatch(color) ? "<span style=\"color:" + color + "\">" + m.Groups[2].Value + "</span>" : m.Groups[2].Value;
			});
			s = ReplaceRepeatedly(s, rSize, m =>
			{
				var size = CssFontSize(m.Groups[1].Value.Trim('"', '\'', ' '));
				return size != null ? "<span style=\"font-size:" + size + "\">" + m.Groups[2].Value + "</span>" : m.Groups[2].Value;
			});

			s = rHr.Replace(s, "<hr/>");

			s = rNewLineAfterBlock.Replace(s, "$1");
			s = rNewLine.Replace(s, "<br/>");

			s = rCodePlaceholder.Replace(s, m => "<pre>" + codeBlocks[int.Parse(m.Groups[1].Value)] + "</pre>");

			return s;
		}

		/// <summary>
		/// Repeats the replacement until nothing changes, so nested tags of the same kind are all converted.
		/// </summary>
		private static string ReplaceRepeatedly(string s, Regex r, MatchEvaluator evaluator)
		{
			for (int i = 0; i < 20; i++)
			{
				var replaced = r.Replace(s, evaluator);
				if (replaced == s)
					break;
				s = replaced;
			}
			return s;
		}

		/// <summary>
		/// A relative URL, or an absolute one with an http(s), ftp or mailto scheme. Entities and white space are
		/// taken out first, as a browser would before it reads the scheme.
		/// </summary>
		private static bool IsSafeUrl(string url)
		{
			if (string.IsNullOrWhiteSpace(url))
				return false;

			var decoded = new string(HttpUtility.HtmlDecode(url).Where(c => c > ' ').ToArray());
			var colon = decoded.IndexOf(':');
			if (colon < 0)
				return true;

			var firstSeparator = decoded.IndexOfAny(new[] { '/', '?', '#' });
			if (firstSeparator >= 0 && firstSeparator < colon)
				return true;

			var scheme = decoded.Substring(0, colon);
			return SafeUrlSchemes.Contains(scheme, StringComparer.OrdinalIgnoreCase);
		}

		private static string AttributeValue(string value)
		{
			return value.Trim().Replace("\"", "&quot;");
		}

		private static string CssFontSize(string size)
		{
			if (!rSizeValue.IsMatch(size))
				return null;

			int n;
			if (int.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out n))
			{
				if (n < 1)
					return null;
				return n <= FontSizeKeywords.Length ? FontSizeKeywords[n - 1] : n + "%";
			}
			return size;
		}

		#endregion

		#region HTML -> BBCode

		private static readonly Regex rHtmlComment = new Regex(@"<!--.*?-->", Opts);
		private static readonly Regex rHtmlNonContent = new Regex(@"<(script|style|head|title)\b[^>]*>.*?</\1\s*>", Opts);
		private static readonly Regex rHtmlTag = new Regex(@"<(/?)([a-z][a-z0-9:]*)([^>]*)>", Opts);
		private static readonly Regex rAnyHtmlTag = new Regex(@"</?[a-z][a-z0-9:]*(\s[^>]*)?/?>|<![^>]*>|<\?[^>]*>", Opts);
		private static readonly Regex rStyleColor = new Regex(@"(?<![\w-])color\s*:\s*([^;""']+)", Opts);
		private static readonly Regex rStyleFontSize = new Regex(@"font-size\s*:\s*([^;""']+)", Opts);

		private const string BlockBreak = "\u0002"; // a line break unless the text already ends with one

		/// <summary>
		/// Converts HTML (a mail body, the HTML of the rich editor) to BBCode: formatting, links, images, quotes,
		/// code, colours, sizes, lists, line and block breaks. Tags that have no BBCode form are left in place
		/// (StripHTML removes them); entities are kept, except &amp;nbsp; which becomes a space.
		/// </summary>
		public static string HTML2BBCode(string html)
		{
			if (string.IsNullOrEmpty(html))
				return "";

			var s = rHtmlComment.Replace(html, "");
			s = rHtmlNonContent.Replace(s, "");

			var sb = new StringBuilder();
			var open = new List<KeyValuePair<string, string>>(); // open tags with the text that closes them
			int pos = 0;
			foreach (Match m in rHtmlTag.Matches(s))
			{
				AppendHtmlText(sb, s.Substring(pos, m.Index - pos), open.Any(t => t.Key == "pre"));
				pos = m.Index + m.Length;

				var name = m.Groups[2].Value.ToLowerInvariant();
				var attributes = m.Groups[3].Value;

				if (m.Groups[1].Value == "/")
				{
					int i = open.FindLastIndex(t => t.Key == name);
					if (i >= 0)
					{
						for (int j = open.Count - 1; j >= i; j--)
							AppendBBCode(sb, open[j].Value);
						open.RemoveRange(i, open.Count - i);
					}
					else if (IsBlockElement(name))
					{
						AppendBBCode(sb, BlockBreak);
					}
					else if (!IsKnownElement(name))
					{
						sb.Append(m.Value);
					}
					continue;
				}

				string opening, closing;
				ConvertHtmlTag(name, attributes, m.Value, open, out opening, out closing);
				AppendBBCode(sb, opening);
				if (closing != null && !attributes.TrimEnd().EndsWith("/"))
					open.Add(new KeyValuePair<string, string>(name, closing));
			}
			AppendHtmlText(sb, s.Substring(pos), open.Any(t => t.Key == "pre"));
			for (int j = open.Count - 1; j >= 0; j--)
				AppendBBCode(sb, open[j].Value);

			return sb.ToString().Replace("&nbsp;", " ").Replace("&#160;", " ");
		}

		/// <summary>
		/// The BBCode for an opening tag, and the BBCode that its closing tag gets (null for a tag without content).
		/// </summary>
		private static void ConvertHtmlTag(string name, string attributes, string tag, List<KeyValuePair<string, string>> open,
			out string opening, out string closing)
		{
			switch (name)
			{
				case "b":
				case "strong":
					opening = "[b]"; closing = "[/b]"; return;
				case "i":
				case "em":
					opening = "[i]"; closing = "[/i]"; return;
				case "u":
				case "ins":
					opening = "[u]"; closing = "[/u]"; return;
				case "s":
				case "strike":
				case "del":
					opening = "[s]"; closing = "[/s]"; return;
				case "a":
					var href = GetHtmlAttribute(attributes, "href");
					if (!string.IsNullOrEmpty(href))
					{
						opening = "[url=" + href + "]"; closing = "[/url]";
					}
					else
					{
						opening = ""; closing = "";
					}
					return;
				case "img":
					var src = GetHtmlAttribute(attributes, "src");
					opening = string.IsNullOrEmpty(src) ? "" : "[img]" + src + "[/img]"; closing = null; return;
				case "br":
					opening = NewLine; closing = null; return;
				case "hr":
					opening = BlockBreak + "[hr]" + BlockBreak; closing = null; return;
				case "blockquote":
					opening = BlockBreak + "[quote]"; closing = "[/quote]" + BlockBreak; return;
				case "pre":
					opening = BlockBreak + "[code]"; closing = "[/code]" + BlockBreak; return;
				case "code":
					if (open.Any(t => t.Key == "pre"))
					{
						opening = ""; closing = "";
					}
					else
					{
						opening = "[code]"; closing = "[/code]";
					}
					return;
				case "ul":
					opening = BlockBreak + "[list]"; closing = "[/list]" + BlockBreak; return;
				case "ol":
					opening = BlockBreak + "[list=1]"; closing = "[/list]" + BlockBreak; return;
				case "li":
					if (open.Any(t => t.Key == "ul" || t.Key == "ol"))
					{
						opening = "[*]"; closing = "";
					}
					else
					{
						opening = BlockBreak; closing = BlockBreak;
					}
					return;
				case "h1":
				case "h2":
				case "h3":
				case "h4":
				case "h5":
				case "h6":
					opening = BlockBreak + "[b]"; closing = "[/b]" + BlockBreak; return;
				case "span":
				case "font":
					var style = GetHtmlAttribute(attributes, "style") ?? "";
					var color = GetHtmlAttribute(attributes, "color");
					var size = GetHtmlAttribute(attributes, "size");
					var mColor = rStyleColor.Match(style);
					if (mColor.Success) color = mColor.Groups[1].Value.Trim();
					var mSize = rStyleFontSize.Match(style);
					if (mSize.Success) size = mSize.Groups[1].Value.Trim();
					opening = ""; closing = "";
					if (!string.IsNullOrEmpty(color))
					{
						opening += "[color=" + color + "]"; closing = "[/color]" + closing;
					}
					if (!string.IsNullOrEmpty(size))
					{
						opening += "[size=" + size + "]"; closing = "[/size]" + closing;
					}
					return;
				case "td":
				case "th":
					opening = ""; closing = " "; return;
				case "p":
				case "div":
				case "tr":
				case "table":
				case "tbody":
				case "thead":
				case "tfoot":
				case "center":
				case "address":
				case "section":
				case "article":
				case "header":
				case "footer":
				case "body":
				case "html":
					opening = BlockBreak; closing = BlockBreak; return;
				case "area": case "base": case "col": case "embed": case "input": case "link": case "meta": case "param":
				case "source": case "track": case "wbr":
					opening = tag; closing = null; return;
				default:
					opening = tag; closing = "</" + name + ">"; return;
			}
		}

		private static bool IsBlockElement(string name)
		{
			switch (name)
			{
				case "p": case "div": case "tr": case "table": case "li": case "blockquote": case "pre": case "ul": case "ol":
				case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
					return true;
			}
			return false;
		}

		private static bool IsKnownElement(string name)
		{
			switch (name)
			{
				case "b": case "strong": case "i": case "em": case "u": case "ins": case "s": case "strike": case "del": case "a":
				case "img": case "br": case "hr": case "code": case "span": case "font": case "td": case "th": case "tbody":
				case "thead": case "tfoot": case "center": case "address": case "section": case "article": case "header":
				case "footer": case "body": case "html":
					return true;
			}
			return IsBlockElement(name);
		}

		private static void AppendHtmlText(StringBuilder sb, string text, bool preformatted)
		{
			if (text.Length == 0)
				return;

			// in HTML a line break of the source is white space, except in <pre>
			sb.Append(preformatted ? rNewLine.Replace(text, NewLine) : rNewLine.Replace(text, " "));
		}

		private static void AppendBBCode(StringBuilder sb, string bbcode)
		{
			if (string.IsNullOrEmpty(bbcode))
				return;

			var parts = bbcode.Split(BlockBreak[0]);
			for (int i = 0; i < parts.Length; i++)
			{
				if (i > 0 && sb.Length > 0 && sb[sb.Length - 1] != '\n')
					sb.Append(NewLine);
				sb.Append(parts[i]);
			}
		}

		private static string GetHtmlAttribute(string attributes, string name)
		{
			var m = Regex.Match(attributes, @"(?<![\w-])" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", Opts);
			if (!m.Success)
				return null;
			return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
		}

		#endregion

		#region Stripping

		private static readonly Regex rBBUrlNamed = new Regex(@"\[url=([^\]]+)\](.*?)\[/url\]", Opts);
		private static readonly Regex rBBTag = new Regex(@"\[/?(b|i|u|s|url|img|quote|code|color|size|list)(=[^\]]*)?\]", Opts);
		private static readonly Regex rBBListItem = new Regex(@"(\r\n|\n|\r)?\[\*\]", Opts);

		/// <summary>
		/// The text without BBCode tags (for plain-text mail and short previews). A named link keeps its address in
		/// brackets; [hr] becomes a line of dashes, list items are lines starting with "* ". Entities stay as they are.
		/// </summary>
		public static string StripBBCode(this string s)
		{
			if (string.IsNullOrEmpty(s))
				return "";

			s = rBBUrlNamed.Replace(s, m =>
			{
				var url = m.Groups[1].Value.Trim('"', '\'', ' ');
				var text = m.Groups[2].Value;
				return text.Trim() == "" || text.Trim() == url ? url : text + " (" + url + ")";
			});
			s = rHr.Replace(s, NewLine + "----" + NewLine);
			s = rBBListItem.Replace(s, NewLine + "* ");
			return rBBTag.Replace(s, "");
		}

		/// <summary>
		/// The text without HTML: comments, scripts, styles and the head go with their content, other tags go and
		/// their content stays. &amp;nbsp; becomes a space; other entities stay.
		/// </summary>
		public static string StripHTML(string s)
		{
			if (string.IsNullOrEmpty(s))
				return "";

			s = rHtmlComment.Replace(s, "");
			s = rHtmlNonContent.Replace(s, "");
			s = rAnyHtmlTag.Replace(s, "");
			return s.Replace("&nbsp;", " ").Replace("&#160;", " ");
		}

		private static readonly Regex rCommonHtmlTags = new Regex(
			@"<(/?)(html|head|body|br|p|div|span|font|b|i|u|strong|em|a|img|table|tr|td|th|ul|ol|li|blockquote|pre|h[1-6])(\s[^>]*)?/?>", Opts);

		/// <summary>
		/// Whether the text contains common HTML tags (a mail body sent as text that actually is HTML).
		/// </summary>
		public static bool HasCommonHtmlTags(string s)
		{
			return !string.IsNullOrEmpty(s) && rCommonHtmlTags.IsMatch(s);
		}

		private static readonly Regex rRepeatingLineBreaks = new Regex(@"(\r\n|\n|\r)([ \t]*(\r\n|\n|\r)){2,}", Opts);

		/// <summary>
		/// Runs of empty lines become one empty line; line breaks at the start and end go.
		/// </summary>
		public static string RemoveRepeatingCRLFs(string s)
		{
			if (string.IsNullOrEmpty(s))
				return "";

			return rRepeatingLineBreaks.Replace(s, NewLine + NewLine).Trim('\r', '\n');
		}

		#endregion

		#region Trimming, URLs, comparison

		/// <summary>
		/// The first n characters (the whole string when it is shorter).
		/// </summary>
		public static string Left(string s, int n)
		{
			if (s == null)
				return "";
			return s.Length <= n ? s : s.Substring(0, Math.Max(n, 0));
		}

		/// <summary>
		/// Cuts the text to at most n characters, at a word boundary when there is one in the second half, and adds "...".
		/// </summary>
		public static string SmartTrim(string s, int n)
		{
			if (s == null)
				return "";
			if (s.Length <= n)
				return s;

			var cut = s.Substring(0, n);
			var lastSpace = cut.LastIndexOfAny(new[] { ' ', '\t', '\r', '\n' });
			if (lastSpace > n / 2)
				cut = cut.Substring(0, lastSpace);
			return cut.TrimEnd() + "...";
		}

		/// <summary>
		/// The text as a URL segment: lower case letters and digits, everything else a single '-'.
		/// </summary>
		public static string FormatForURL(string s)
		{
			if (string.IsNullOrEmpty(s))
				return "";

			s = HttpUtility.HtmlDecode(s).ToLowerInvariant();
			var sb = new StringBuilder(s.Length);
			foreach (var c in s)
			{
				if (char.IsLetterOrDigit(c))
					sb.Append(c);
				else if (sb.Length > 0 && sb[sb.Length - 1] != '-')
					sb.Append('-');
			}
			var slug = sb.ToString().Trim('-');
			return slug.Length > 100 ? slug.Substring(0, 100).TrimEnd('-') : slug;
		}

		/// <summary>
		/// How far apart two texts are, from 0 (equal, ignoring case and surrounding spaces) to 1 (nothing in
		/// common): the edit distance divided by the length of the longer text. GetSimilarFromKB keeps articles below 0.75.
		/// </summary>
		public static float Similarity(string a, string b)
		{
			a = (a ?? "").Trim().ToLowerInvariant();
			b = (b ?? "").Trim().ToLowerInvariant();
			var longest = Math.Max(a.Length, b.Length);
			if (longest == 0)
				return 0f;

			var previous = new int[b.Length + 1];
			var current = new int[b.Length + 1];
			for (int j = 0; j <= b.Length; j++)
				previous[j] = j;
			for (int i = 1; i <= a.Length; i++)
			{
				current[0] = i;
				for (int j = 1; j <= b.Length; j++)
				{
					var cost = a[i - 1] == b[j - 1] ? 0 : 1;
					current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
				}
				var swap = previous;
				previous = current;
				current = swap;
			}
			return (float)previous[b.Length] / longest;
		}

		/// <summary>
		/// The Gravatar image URL for the e-mail (MD5 of the trimmed, lower-cased address), size in pixels.
		/// </summary>
		public static string GetGravatarUrl(string email, int size)
		{
			var normalized = (email ?? "").Trim().ToLowerInvariant();
			string hash;
			using (var md5 = MD5.Create())
			{
				var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(normalized));
				hash = string.Concat(bytes.Select(x => x.ToString("x2")));
			}
			return "https://www.gravatar.com/avatar/" + hash + "?s=" + size + "&d=mm";
		}

		/// <summary>
		/// A field of a CSV line: quoted, with its quotes doubled, when it holds a comma, a quote or a line break;
		/// as it is otherwise.
		/// </summary>
		public static string ToCsvField(this string s)
		{
			return s != null && s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
		}

		#endregion
	}
}

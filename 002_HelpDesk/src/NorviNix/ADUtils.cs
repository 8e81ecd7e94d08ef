using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Net.NetworkInformation;
using System.Text;
using System.Web.Configuration;
using System.Web.Hosting;

namespace NorviNix
{
	/// <summary>
	/// Windows authentication and Active Directory look-ups.
	/// </summary>
	public static class ADUtils
	{
		private static bool? _isWindowsAuthentication;

		/// <summary>
		/// Whether web.config sets &lt;authentication mode="Windows"&gt;. Outside the web host only an explicit
		/// setting counts (the framework's default would otherwise say Windows).
		/// </summary>
		public static bool IsWindowsAuthentication()
		{
			if (_isWindowsAuthentication == null)
			{
				var section = WebConfigurationManager.GetSection("system.web/authentication") as AuthenticationSection;
				_isWindowsAuthentication = section != null
					&& section.Mode == AuthenticationMode.Windows
					&& (HostingEnvironment.IsHosted || section.ElementInformation.IsPresent);
			}
			return _isWindowsAuthentication.Value;
		}

		/// <summary>
		/// The directory's data of the user (DOMAIN\ prefix allowed). See the 10-parameter form.
		/// </summary>
		public static bool GetUserPropertiesFromAD(string username, out string email, out string firstName, out string lastName,
			out string phone, out string location, out string notFoundAttributes)
		{
			string company, department;
			byte[] thumbnailPhoto;
			return GetUserPropertiesFromAD(username, out email, out firstName, out lastName, out phone, out location,
				out notFoundAttributes, out company, out thumbnailPhoto, out department);
		}

		/// <summary>
		/// Looks the user (DOMAIN\ prefix allowed) up in the Active Directory of the machine's domain. Returns false,
		/// with empty values, when there is no domain, the directory can't be reached or the user isn't in it.
		/// notFoundAttributes lists the attributes the user's entry lacks.
		/// </summary>
		public static bool GetUserPropertiesFromAD(string username, out string email, out string firstName, out string lastName,
			out string phone, out string location, out string notFoundAttributes, out string company, out byte[] thumbnailPhoto,
			out string department)
		{
			email = firstName = lastName = phone = location = notFoundAttributes = company = department = "";
			thumbnailPhoto = null;

			if (string.IsNullOrWhiteSpace(username))
				return false;

			var domain = GetMachineDomain();
			if (domain == null)
				return false;

			var accountName = username.Substring(username.IndexOf('\\') + 1);

			try
			{
				using (var root = new DirectoryEntry("LDAP://" + domain))
				using (var searcher = new DirectorySearcher(root))
				{
					searcher.Filter = "(&(objectCategory=person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(accountName) + "))";
					searcher.PropertiesToLoad.AddRange(new[] { "mail", "givenName", "sn", "telephoneNumber", "l", "company", "department", "thumbnailPhoto" });

					var result = searcher.FindOne();
					if (result == null)
						return false;

					var missing = new List<string>();
					email = GetString(result, "mail", missing);
					firstName = GetString(result, "givenName", missing);
					lastName = GetString(result, "sn", missing);
					phone = GetString(result, "telephoneNumber", missing);
					location = GetString(result, "l", missing);
					company = GetString(result, "company", missing);
					department = GetString(result, "department", missing);
					if (result.Properties["thumbnailPhoto"].Count > 0)
						thumbnailPhoto = result.Properties["thumbnailPhoto"][0] as byte[];
					else
						missing.Add("thumbnailPhoto");
					notFoundAttributes = string.Join(", ", missing);
					return true;
				}
			}
			catch (Exception)
			{
				email = firstName = lastName = phone = location = notFoundAttributes = company = department = "";
				thumbnailPhoto = null;
				return false;
			}
		}

		/// <summary>
		/// The DNS domain the machine belongs to, or null when it belongs to none.
		/// </summary>
		private static string GetMachineDomain()
		{
			try
			{
				var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
				if (string.IsNullOrWhiteSpace(domain) || domain == "(none)")
					return null;
				return domain.Trim();
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static string GetString(SearchResult result, string attribute, List<string> missing)
		{
			var values = result.Properties[attribute];
			if (values == null || values.Count == 0 || values[0] == null)
			{
				missing.Add(attribute);
				return "";
			}
			return values[0].ToString();
		}

		/// <summary>
		/// Escapes a value for an LDAP search filter (RFC 4515).
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			var sb = new StringBuilder(value.Length);
			foreach (var c in value)
			{
				switch (c)
				{
					case '\\': sb.Append(@"\5c"); break;
					case '*': sb.Append(@"\2a"); break;
					case '(': sb.Append(@"\28"); break;
					case ')': sb.Append(@"\29"); break;
					case '\0': sb.Append(@"\00"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}
	}
}

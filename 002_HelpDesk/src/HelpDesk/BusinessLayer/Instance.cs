using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Dapper;
using NorviNix;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// The help desk instance a request belongs to.
	///
	/// Instance 0 is the self-hosted help desk: the setup form and the installation script create
	/// its settings, users and statuses with InstanceID=0, and it has no row in Instances.
	/// The site runs hosted instances only when the appSetting "HostedInstancesDomain" names the
	/// domain whose sub-domains are the instances (e.g. "helpdesk.example.com" makes
	/// "acme.helpdesk.example.com" the instance named "acme"). Without that setting every request
	/// and every timer works on instance 0 and the Instances table is never read.
	/// With it, each hosted instance is a row of Instances, found from the request's host name:
	/// a sub-domain of HostedInstancesDomain gives the instance's Name, any other host is matched
	/// with CustomDomain. A host that matches no row throws InstanceNotFoundException, and so does
	/// asking for the current instance outside a request.
	///
	/// Trial and expiry of a hosted instance come from its Instances row as the hosting side keeps
	/// it (IsTrial, ExpirationDate, compared with the real clock). A hosted instance with no row or
	/// no expiration date is expired. The self-hosted instance has no such row: it never expires
	/// here, and is always a trial (its limits are the trial pages of the site itself).
	/// </summary>
	public static class Instance
	{
		private const string HostedDomainSetting = "HostedInstancesDomain";
		private const string RequestItemKey = "HelpDesk.CurrentInstanceID";

		/// <summary>
		/// The domain whose sub-domains are hosted instances; null for a self-hosted site.
		/// </summary>
		private static string HostedDomain
		{
			get
			{
				string domain = ConfigurationManager.AppSettings[HostedDomainSetting];
				if (string.IsNullOrWhiteSpace(domain))
					return null;
				return domain.Trim().Trim('.').ToLowerInvariant();
			}
		}

		private static bool IsHosted
		{
			get { return HostedDomain != null; }
		}

		/// <summary>
		/// ID of the instance of the current request; 0 for a self-hosted site. Looked up once per
		/// request.
		/// </summary>
		public static int CurrentInstanceID
		{
			get
			{
				if (!IsHosted)
					return 0;

				HttpContext context = HttpContext.Current;
				if (context == null)
					throw new InstanceNotFoundException("There is no request to find the help desk instance from");

				object cached = context.Items[RequestItemKey];
				if (cached != null)
					return (int)cached;

				int instanceId = FindInstanceIdByHost(context.Request.Url.Host);
				context.Items[RequestItemKey] = instanceId;
				return instanceId;
			}
		}

		private static int FindInstanceIdByHost(string host)
		{
			host = (host ?? "").Trim().ToLowerInvariant();
			string hostedDomain = HostedDomain;
			int? instanceId = null;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				if (host.EndsWith("." + hostedDomain))
				{
					string name = host.Substring(0, host.Length - hostedDomain.Length - 1);
					instanceId = cn.Query<int?>("SELECT InstanceID FROM Instances WHERE Name=@Name", new { Name = name }).FirstOrDefault();
				}
				if (instanceId == null && host != "")
				{
					instanceId = cn.Query<int?>("SELECT InstanceID FROM Instances WHERE CustomDomain=@Domain", new { Domain = host }).FirstOrDefault();
				}
			}

			if (instanceId == null)
				throw new InstanceNotFoundException("No help desk instance is found for the host name \"" + host + "\"");
			return instanceId.Value;
		}

		/// <summary>
		/// All instances this site serves: [0] for a self-hosted site, the rows of Instances for a
		/// hosted one.
		/// </summary>
		public static List<int> GetInstanceIDs()
		{
			if (!IsHosted)
				return new List<int> { 0 };

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				return cn.Query<int>("SELECT InstanceID FROM Instances ORDER BY InstanceID").ToList();
			}
		}

		private class InstanceRow
		{
			public int InstanceID { get; set; }
			public string Name { get; set; }
			public string CustomDomain { get; set; }
			public DateTime? ExpirationDate { get; set; }
			public bool IsTrial { get; set; }
			public int? CustomerID { get; set; }
			public string AvangateSubscriptionID { get; set; }
		}

		/// <summary>
		/// The Instances row of a hosted instance; null for the self-hosted instance or an unknown ID.
		/// </summary>
		private static InstanceRow GetInstanceRow(int instanceId)
		{
			if (!IsHosted)
				return null;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				return cn.Query<InstanceRow>(
					@"SELECT InstanceID, Name, CustomDomain, ExpirationDate, IsTrial, CustomerID, AvangateSubscriptionID
					FROM Instances WHERE InstanceID=@InstanceID", new { InstanceID = instanceId }).FirstOrDefault();
			}
		}

		#region Trial and expiry

		/// <summary>
		/// True while the current instance has not been paid for (its Instances row is marked as a
		/// trial, or it has no row). The self-hosted instance is the trial edition.
		/// </summary>
		public static bool IsTrial()
		{
			if (!IsHosted)
				return true;

			InstanceRow row = GetInstanceRow(CurrentInstanceID);
			return row == null || row.IsTrial;
		}

		/// <summary>
		/// A hosted instance is expired when it has no Instances row, no expiration date, or an
		/// expiration date that has been reached (by the server's clock, not the instance's time
		/// offset). The self-hosted instance 0 has no expiration record and is never expired here.
		/// </summary>
		public static bool IsInstanceExpired(int instanceId)
		{
			if (!IsHosted && instanceId == 0)
				return false;

			InstanceRow row = GetInstanceRow(instanceId);
			if (row == null || row.ExpirationDate == null)
				return true;
			return row.ExpirationDate.Value <= DateTime.Now;
		}

		public static bool IsCurrentInstanceExpired()
		{
			return IsInstanceExpired(CurrentInstanceID);
		}

		/// <summary>
		/// The end of the paid (or trial) period of the current instance; null when none is
		/// recorded, and always null for the self-hosted instance.
		/// </summary>
		public static DateTime? GetCurrentInstanceExpirationDate()
		{
			InstanceRow row = GetInstanceRow(CurrentInstanceID);
			return row == null ? null : row.ExpirationDate;
		}

		#endregion

		#region Names, domains and URLs

		/// <summary>
		/// The sub-domain name of a hosted instance; "" for the self-hosted instance or an unknown ID.
		/// </summary>
		public static string GetInstanceName(int instanceId)
		{
			InstanceRow row = GetInstanceRow(instanceId);
			return row == null ? "" : row.Name ?? "";
		}

		public static string CurrentInstanceName
		{
			get { return GetInstanceName(CurrentInstanceID); }
			set
			{
				if (!IsHosted)
					return;
				using (var cn = DBUtils.GetNewOpenConnection())
				{
					cn.Execute("UPDATE Instances SET Name=@Name WHERE InstanceID=@InstanceID",
						new { Name = (value ?? "").Trim().ToLowerInvariant(), InstanceID = CurrentInstanceID });
				}
			}
		}

		/// <summary>
		/// A name is available when it can be a host-name label (letters, digits and inner hyphens,
		/// at most 63 characters) and no other instance uses it; the current instance's own name is
		/// available to it.
		/// </summary>
		public static bool CheckInstanceNameAvailability(string name)
		{
			if (!IsHosted || name == null)
				return false;
			name = name.Trim().ToLowerInvariant();
			if (!Regex.IsMatch(name, "^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$"))
				return false;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				int count = cn.Query<int>("SELECT COUNT(*) FROM Instances WHERE Name=@Name AND InstanceID<>@InstanceID",
					new { Name = name, InstanceID = CurrentInstanceID }).Single();
				return count == 0;
			}
		}

		/// <summary>
		/// The custom domain (host name) of a hosted instance; "" when it has none.
		/// </summary>
		public static string GetInstanceCustomDomain(int instanceId)
		{
			InstanceRow row = GetInstanceRow(instanceId);
			return row == null ? "" : row.CustomDomain ?? "";
		}

		/// <summary>
		/// Stores the custom domain of a hosted instance; an empty value removes it.
		/// </summary>
		public static void SetInstanceCustomDomain(int instanceId, string domain)
		{
			if (!IsHosted)
				return;
			domain = (domain ?? "").Trim().ToLowerInvariant();
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute("UPDATE Instances SET CustomDomain=@Domain WHERE InstanceID=@InstanceID",
					new { Domain = domain == "" ? null : domain, InstanceID = instanceId });
			}
		}

		/// <summary>
		/// Root URL of the instance with this name, ending with "/" like the application URLs
		/// VariousUtils caches; "" for an empty name or a self-hosted site.
		/// </summary>
		public static string GetInstanceUrlByName(string name)
		{
			if (!IsHosted || string.IsNullOrEmpty(name))
				return "";
			return UrlScheme + "://" + name + "." + HostedDomain + "/";
		}

		/// <summary>
		/// Root URL of the instance at this custom domain, ending with "/"; "" for an empty domain.
		/// </summary>
		public static string GetInstanceUrlByCustomDomain(string domain)
		{
			if (string.IsNullOrEmpty(domain))
				return "";
			return UrlScheme + "://" + domain + "/";
		}

		/// <summary>
		/// The scheme of the current request; http outside a request.
		/// </summary>
		private static string UrlScheme
		{
			get
			{
				HttpContext context = HttpContext.Current;
				return context != null ? context.Request.Url.Scheme : "http";
			}
		}

		#endregion

		#region Billing

		/// <summary>
		/// The customer (of the hosting side's customer list) who owns the current instance; 0 when
		/// none is recorded.
		/// </summary>
		public static int CurrentInstanceCustomerID
		{
			get
			{
				InstanceRow row = GetInstanceRow(CurrentInstanceID);
				return row == null ? 0 : row.CustomerID ?? 0;
			}
		}

		/// <summary>
		/// The billing subscription cached for the current instance; null when none is known yet.
		/// </summary>
		public static string CurrentAvangateSubscriptionID
		{
			get
			{
				InstanceRow row = GetInstanceRow(CurrentInstanceID);
				return row == null ? null : row.AvangateSubscriptionID;
			}
		}

		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using HelpDesk.BusinessLayer;

namespace NorviNix
{
	/// <summary>
	/// Error pages, the error log and error reports.
	/// Error reports are mailed to the addresses of the "EmailErrorTo" appSetting (comma or semicolon separated);
	/// when none is configured, or the mail fails, the report goes to the error log (App_Data\errors.log).
	/// </summary>
	public static class ExceptionHandler
	{
		private const string ErrorReportRecipientsSetting = "EmailErrorTo";
		private const string LogFileName = "errors.log";

		private static readonly object _logLock = new object();

		/// <summary>
		/// Replaces the current response with a plain page that shows the message.
		/// With endResponse the request ends here (the rest of the caller's code doesn't run).
		/// </summary>
		public static void RenderErrorPage(string message, bool endResponse = true)
		{
			var context = HttpContext.Current;
			if (context == null)
				return;

			var response = context.Response;
			response.Clear();
			response.ContentType = "text/html";
			response.Write("<!DOCTYPE html>\r\n<html><head><title>Error</title></head><body>\r\n<div class=\"error\">"
				+ HttpUtility.HtmlEncode(message) + "</div>\r\n</body></html>");

			if (endResponse)
				response.End();
		}

		public static void SendErrorReport(Exception ex)
		{
			SendErrorReport(ex == null ? "(no exception)" : ex.ToString());
		}

		public static void SendErrorReport(string text)
		{
			SendErrorReport(text, null);
		}

		/// <summary>
		/// Mails the error text, with the details of the current request, to the configured error addresses
		/// and to additionalRecipients. The mail is sent in the background; a failure is only logged.
		/// </summary>
		public static void SendErrorReport(string text, string[] additionalRecipients)
		{
			var body = new StringBuilder();
			body.AppendLine(text);
			body.AppendLine();
			body.AppendLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			body.AppendLine("Machine: " + Environment.MachineName);
			AppendRequestDetails(body);

			var recipients = GetConfiguredRecipients();
			if (additionalRecipients != null)
				recipients.AddRange(additionalRecipients.Where(r => !string.IsNullOrWhiteSpace(r)));

			if (recipients.Count == 0)
			{
				WriteToLog("Error report (no " + ErrorReportRecipientsSetting + " address configured)", body.ToString());
				return;
			}

			var subject = "Helpdesk error report: " + FirstLine(text);
			var bodyText = body.ToString();
			var to = recipients.ToArray();
			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					// sent synchronously on this worker, so a failure comes back here and is not reported again
					SendMail.Send(to, subject, bodyText, "", instanceId: 0, sendSynchronously: true);
				}
				catch (Exception mailEx)
				{
					WriteToLog("Error report could not be mailed: " + mailEx.Message, bodyText);
				}
			});
		}

		/// <summary>
		/// Tells the administrators of a (hosted) instance about a problem with their settings, by mail.
		/// </summary>
		public static void SendInstanceErrorReport(int instanceId, string text)
		{
			try
			{
				var emails = new List<string>();
				using (var cn = DBUtils.GetNewOpenConnection())
				using (var cmd = DBUtils.GetNewCommandObject(cn))
				{
					cmd.CommandText = "SELECT Email FROM hdUsers WHERE InstanceID=@InstanceID AND IsAdministrator=1 AND Disabled=0";
					cmd.Parameters.AddWithValue("@InstanceID", instanceId);
					using (var dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							if (!dr.IsDBNull(0) && dr.GetString(0).Trim() != "")
								emails.Add(dr.GetString(0).Trim());
						}
					}
				}

				if (emails.Count == 0)
				{
					WriteToLog("Instance " + instanceId + " error report (no administrator e-mail)", text);
					return;
				}

				SendMail.Send(emails.ToArray(), "Helpdesk: a problem needs your attention", text, null, instanceId: instanceId);
			}
			catch (Exception ex)
			{
				LogException("Instance " + instanceId + " error report could not be sent: " + text, ex);
			}
		}

		/// <summary>
		/// Writes the message and the exception to the error log (App_Data\errors.log) and to the trace.
		/// </summary>
		public static void LogException(string message, Exception ex)
		{
			WriteToLog(message, ex == null ? "" : ex.ToString());
		}

		private static void WriteToLog(string message, string details)
		{
			var entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine
				+ details + Environment.NewLine + Environment.NewLine;

			System.Diagnostics.Trace.TraceError(entry);

			try
			{
				var folder = HostingEnvironment.IsHosted
					? HostingEnvironment.MapPath("~/App_Data")
					: Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
				lock (_logLock)
				{
					Directory.CreateDirectory(folder);
					File.AppendAllText(Path.Combine(folder, LogFileName), entry);
				}
			}
			catch (Exception)
			{
				// the log is the last resort: nothing else to tell
			}
		}

		private static List<string> GetConfiguredRecipients()
		{
			var setting = ConfigurationManager.AppSettings[ErrorReportRecipientsSetting] ?? "";
			return setting.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(s => s.Trim())
				.Where(s => s != "")
				.ToList();
		}

		private static void AppendRequestDetails(StringBuilder body)
		{
			try
			{
				var context = HttpContext.Current;
				if (context == null)
					return;

				var request = context.Request;
				body.AppendLine("URL: " + request.Url);
				body.AppendLine("Method: " + request.HttpMethod);
				body.AppendLine("IP: " + request.UserHostAddress);
				body.AppendLine("User agent: " + request.UserAgent);
				if (context.User != null && context.User.Identity != null)
					body.AppendLine("User: " + context.User.Identity.Name);
			}
			catch (HttpException)
			{
				// no request (e.g. called while the application starts)
			}
		}

		private static string FirstLine(string text)
		{
			if (string.IsNullOrEmpty(text))
				return "";

			var line = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
			return line.Length > 100 ? line.Substring(0, 100) : line;
		}
	}
}

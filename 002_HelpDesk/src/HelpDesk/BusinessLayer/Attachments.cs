using NorviNix;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Dapper;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Ticket attachment file
	/// </summary>
	public class TicketAttachment
	{
		private readonly string _fileName = "";
		private readonly byte[] _fileData = null;

		public string FileName {
			get {
				return _fileName;
			}
		}

		public byte[] FileData {
			get {
				return _fileData;
			}
		}

		/// <summary>
		/// Link of a file kept on Google Drive (no data stored here); null for uploaded files
		/// </summary>
		public string GoogleDriveUrl { get; private set; }

		public TicketAttachment(string fileName, byte[] fileData) {
			this._fileName = fileName;
			this._fileData = fileData;
		}

		public TicketAttachment(string fileName, string googleDriveUrl) : this(fileName, new byte[0]) {
			this.GoogleDriveUrl = googleDriveUrl;
		}
	}

	/// <summary>
	/// Contains functions related to attachments in Helpdesk project
	/// </summary>
	public static class Attachments
	{
		
		/// <summary>
		/// Adds an attachment
		/// </summary>
		/// <param name="issueID">Issue ID</param>
		/// <param name="attachment">TicketAttachment object</param>
		/// <returns>the new FileID, 0 when the file was skipped</returns>
		public static int AddAttachment(int issueID, int userID, TicketAttachment attachment, int instanceId, int commentId = 0)
		{
			int fileId = 0;
			// MaxAttachSize is in kilobytes, so 2048 allows 2,097,152 bytes. A blank name or a
			// larger file is skipped without any error.
			if (attachment.FileName != null && attachment.FileName.Trim() != "" && attachment.FileData.Length <= (Settings.GetParticularInstanceSettingsObject(instanceId).MaxAttachSize * 1024)) {
				using (SqlConnection conn = new SqlConnection(DBUtils._connStr)) {
					using (SqlCommand cmd = new SqlCommand()) {
						cmd.Connection = conn;

						conn.Open();

						// Deleting first means a file with the same name on the same issue
						// replaces the earlier one.
						cmd.CommandText = @"DELETE FROM hdFileAttachments WHERE IssueID=@IssueID AND FileName=@FileName";
						cmd.Parameters.AddWithValue("@IssueID", issueID);
						cmd.Parameters.AddWithValue("@FileName", attachment.FileName);
						cmd.ExecuteNonQuery();

						// @IssueID and @FileName stay on the command from the DELETE, so the
						// INSERT adds only the other three parameters.
						cmd.CommandText =
							@"INSERT INTO hdFileAttachments (IssueID, UserID, FileName, FileData, CommentID)
							VALUES (@IssueID, @UserID, @FileName, @FileData, @CommentID)
							SELECT @@IDENTITY";
						cmd.Parameters.AddWithValue("@UserID", userID);
						cmd.Parameters.AddWithValue("@FileData", attachment.FileData);
						cmd.Parameters.AddWithValue("@CommentID", commentId);
						fileId = Convert.ToInt32(cmd.ExecuteScalar());

						if (attachment.GoogleDriveUrl != null) {
							cmd.CommandText = "UPDATE hdFileAttachments SET GoogleDriveUrl=@GoogleDriveUrl WHERE FileID=@FileID";
							cmd.Parameters.Clear();
							cmd.Parameters.AddWithValue("@GoogleDriveUrl", attachment.GoogleDriveUrl);
							cmd.Parameters.AddWithValue("@FileID", fileId);
							cmd.ExecuteNonQuery();
						}

						conn.Close();
					}
				}
			}
			return fileId;
		}

		/// <summary>
		/// Adds an attachment given as a FileAttachment (FileName, FileData, GoogleDriveUrl are used)
		/// </summary>
		public static int AddAttachment(int issueID, int userID, FileAttachment attachment, int instanceId, int commentId)
		{
			var ticketAttachment = attachment.GoogleDriveUrl != null
				? new TicketAttachment(attachment.FileName, attachment.GoogleDriveUrl)
				: new TicketAttachment(attachment.FileName, attachment.FileData);
			return AddAttachment(issueID, userID, ticketAttachment, instanceId, commentId);
		}

		/// <summary>
		/// Reads the uploaded files of a request (files with no name are skipped)
		/// </summary>
		public static List<TicketAttachment> GetAttachmentFromPostedFiles(HttpFileCollection files)
		{
			var result = new List<TicketAttachment>();
			if (files == null)
				return result;

			for (int i = 0; i < files.Count; i++) {
				HttpPostedFile postedFile = files[i];
				if (postedFile == null || postedFile.FileName.Trim() == "")
					continue;

				string fileName = postedFile.FileName.Substring(postedFile.FileName.LastIndexOf("\\") + 1);
				int fileLen = postedFile.ContentLength;
				byte[] fileData = new byte[fileLen];
				postedFile.InputStream.Read(fileData, 0, fileLen);

				result.Add(new TicketAttachment(fileName, fileData));
			}
			return result;
		}

		/// <summary>
		/// Reads the Google Drive files picked on a form: the fields "GoogleAttachmentName" and
		/// "GoogleAttachmentUrl" are repeated once per file, in the same order.
		/// </summary>
		public static List<TicketAttachment> GetGoogleAttachmentsFromPostback(NameValueCollection form)
		{
			var result = new List<TicketAttachment>();
			if (form == null)
				return result;

			string[] names = form.GetValues("GoogleAttachmentName");
			string[] urls = form.GetValues("GoogleAttachmentUrl");
			if (names == null || urls == null)
				return result;

			for (int i = 0; i < names.Length && i < urls.Length; i++) {
				if (string.IsNullOrEmpty(names[i]) || string.IsNullOrEmpty(urls[i]))
					continue;
				result.Add(new TicketAttachment(names[i], urls[i]));
			}
			return result;
		}

		/// <summary>
		/// Gets a file, if it belongs to a ticket or KB article of the instance, or to no ticket yet
		/// </summary>
		/// <returns>the file, or null</returns>
		public static FileAttachment GetAttachment(int fileId, int instanceId)
		{
			using (var conn = DBUtils.GetNewOpenConnection()) {
				return conn.Query<FileAttachment>(@"SELECT hdFileAttachments.FileID, hdFileAttachments.IssueID, hdFileAttachments.UserID,
						hdFileAttachments.FileName, hdFileAttachments.FileData, hdFileAttachments.CommentID, hdFileAttachments.GoogleDriveUrl
					FROM hdFileAttachments
					LEFT JOIN hdIssues ON hdIssues.IssueID = hdFileAttachments.IssueID
					LEFT JOIN KBArticles ON KBArticles.ArticleID = hdFileAttachments.IssueID
					WHERE hdFileAttachments.FileID=@FileID
					AND (hdFileAttachments.IssueID=0 OR hdIssues.InstanceID=@InstanceID OR KBArticles.InstanceID=@InstanceID)",
					new { FileID = fileId, InstanceID = instanceId }).FirstOrDefault();
			}
		}

		/// <summary>
		/// Deletes the files of a KB article (they are stored under the article ID)
		/// </summary>
		public static void DeleteAllKBArticleAttachments(int articleId)
		{
			using (var conn = DBUtils.GetNewOpenConnection())
				conn.Execute("DELETE FROM hdFileAttachments WHERE IssueID=@ArticleID", new { ArticleID = articleId });
		}

		/// <summary>
		/// Files uploaded before their ticket (or KB article) existed are stored with IssueID 0 and
		/// linked from the body as GetAttachment.ashx?FileID=N; this moves those to the new ticket.
		/// </summary>
		public static void ExtractTicketlessAttachments(string body, int ticketId, int instanceId)
		{
			if (string.IsNullOrEmpty(body) || ticketId == 0)
				return;

			var fileIds = new List<int>();
			foreach (Match m in Regex.Matches(body, @"GetAttachment\.ashx\?FileID=(\d+)", RegexOptions.IgnoreCase)) {
				int id;
				if (int.TryParse(m.Groups[1].Value, out id) && !fileIds.Contains(id))
					fileIds.Add(id);
			}
			if (fileIds.Count == 0)
				return;

			// only files uploaded anonymously or by a user of this instance
			using (var conn = DBUtils.GetNewOpenConnection())
				conn.Execute(@"UPDATE hdFileAttachments SET IssueID=@IssueID
					WHERE IssueID=0 AND FileID IN @FileIDs
					AND (UserID IS NULL OR UserID=0 OR UserID IN (SELECT UserID FROM hdUsers WHERE InstanceID=@InstanceID))",
					new { IssueID = ticketId, FileIDs = fileIds, InstanceID = instanceId });
		}

		/// <summary>
		/// Gets the attachment's image url
		/// </summary>
		public static string GetAttachmentImage(object fileName)
		{
			string file = fileName.ToString();
			// The extension starts after the last dot, so "a.b.pdf" gives "pdf". A name with no
			// dot uses the whole lowercased name.
			string ext = file.Substring(file.LastIndexOf(".") + 1).ToLower();
			string smallPic = "";

			switch (ext) {
				case "jpg":
				case "jpeg":
				case "gif":
				case "bmp":
				case "png":
					smallPic = "icon_img.png";
					break;
				case "xls":
				case "xlsx":
				case "csv":
					smallPic = "icon_excel.png";
					break;
				case "pdf":
					smallPic = "icon_pdf.png";
					break;
				case "doc":
				case "docx":
				case "rtf":
					smallPic = "icon_word.png";
					break;
				default:
					smallPic = "icon_na.png";
					break;
			}
			return string.Format("<img src=\"images/{0}\"/>", smallPic);
		}

		/// <summary>
		/// Adds an attachment
		/// </summary>
		/// <param name="issueID">Issue ID</param>
		/// <param name="postedFile">Posted file</param>
		public static void AddAttachment(int issueID, int userID, HttpPostedFile postedFile, int commentId)
		{
			if (postedFile != null && postedFile.FileName.Trim() != "") {
				// The name keeps only what follows the last backslash, so "C:\docs\a.pdf" becomes
				// "a.pdf".
				string fileName = postedFile.FileName.Substring(postedFile.FileName.LastIndexOf("\\") + 1);
				int fileLen = postedFile.ContentLength;
				byte[] fileData = new byte[fileLen];
				postedFile.InputStream.Read(fileData, 0, fileLen);

				TicketAttachment attachment = new TicketAttachment(fileName, fileData);

				// The size limit comes from the current instance's settings.
				AddAttachment(issueID, userID, attachment, Instance.CurrentInstanceID, commentId);
			}

		}

		/// <summary>
		/// Deletes an attachment, if the user is authorized
		/// </summary>
		/// <param name="fileID">ID of the file to delete</param>
		/// <param name="userID">ID of the user</param>
		/// <param name="suppressComment">true to delete without the "file deleted" comment</param>
		public static void DeleteAttachment(int fileID, int userID, bool suppressComment = false)
		{
			SqlConnection conn = new SqlConnection(DBUtils._connStr);
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = conn;

			conn.Open();

			// IsAdmin is given this same command, so it runs before this method sets its own text
			// and parameters.
			bool isAdmin = BusinessLayer.User.IsAdmin(userID, cmd);

			// Only the uploader or an admin gets a row. Anyone else leaves here with nothing
			// deleted and no comment logged.
			cmd.CommandText = "SELECT FileName, IssueID FROM hdFileAttachments WHERE FileID=@FileID AND (UserID=@UserID OR @IsAdmin=1)";
			cmd.Parameters.AddWithValue("@FileID", fileID);
			cmd.Parameters.AddWithValue("@UserID", userID);
			cmd.Parameters.AddWithValue("@IsAdmin", isAdmin);
			SqlDataReader rdr = cmd.ExecuteReader();
			if (!rdr.Read()) {
				rdr.Close();
				conn.Close();
				return;
			}
			// This holds the issue ID, which AddCommentToIssue takes as its first argument.
			int issueID = Convert.ToInt32(rdr["IssueID"]);
			string fileName = rdr["FileName"].ToString();
			rdr.Close();

			cmd.CommandText = "DELETE FROM hdFileAttachments WHERE FileID=@FileID AND (UserID=@UserID OR @IsAdmin=1)";
			// The parameters are cleared and re-added with the same values as the SELECT.
			cmd.Parameters.Clear();
			cmd.Parameters.AddWithValue("@FileID", fileID);
			cmd.Parameters.AddWithValue("@UserID", userID);
			cmd.Parameters.AddWithValue("@IsAdmin", isAdmin);
			cmd.ExecuteNonQuery();
			conn.Close();

			if (suppressComment)
				return;

			string description = "";
			// If the description lookup fails, the comment is still logged with only the file
			// name.
			try {
				description = TicketEventDescription.GetEventDescription(TicketEvents.DelFile);
			} catch { }
			
			//a message, informing that a file has been deleted:
			TicketUtils.AddCommentToIssue(issueID, 0, description + " " + fileName, false, true, null, false, userID, false);
		}
	}
}

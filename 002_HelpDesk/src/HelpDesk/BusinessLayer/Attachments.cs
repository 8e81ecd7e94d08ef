using NorviNix; using System;
using System.Data.SqlClient;
using System.Web;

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

		public TicketAttachment(string fileName, byte[] fileData) {
			this._fileName = fileName;
			this._fileData = fileData;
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
		public static void AddAttachment(int issueID, int userID, TicketAttachment attachment, int instanceId, int commentId = 0)
		{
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
						Convert.ToInt32(cmd.ExecuteScalar());

						conn.Close();
					}
				}
			}
		}

		/// <summary>
		/// Gets the attachment's image url
		/// </summary>
		public static string GetAttachmentImage(object fileName)
		{
			string file = fileName.ToString();
			// The extension starts after the first dot, so "a.b.pdf" gives "b.pdf" and gets the
			// default icon. A name with no dot uses the whole lowercased name.
			string ext = file.Substring(file.IndexOf(".") + 1).ToLower();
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
		public static void DeleteAttachment(int fileID, int userID)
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
			int commentID = Convert.ToInt32(rdr["IssueID"]);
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

			string description = "";
			// If the description lookup fails, the comment is still logged with only the file
			// name.
			try {
				description = TicketEventDescription.GetEventDescription(TicketEvents.DelFile);
			} catch { }
			
			//a message, informing that a file has been deleted:
			TicketUtils.AddCommentToIssue(commentID, 0, description + " " + fileName, false, true, null, false, userID, false);
		}
	}
}

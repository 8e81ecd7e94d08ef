/*
 * Loads everything a ticket's comment view needs in the constructor, over one open connection:
 * visible comments newest first, the ticket's attachments, its author and status, subscribers and
 * comment templates. Attachments come from a separate query and are matched to comments in memory
 * by CommentID.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using HelpDesk.BusinessLayer;
using Dapper;
using NorviNix;
using Microsoft.ApplicationBlocks.Data;

namespace HelpDesk.Models
{
    public class TicketCommentsModel
    {
        public IEnumerable<TicketComment> Comments { get; private set; }
        public IEnumerable<UserInfo> Subscribers { get; private set; }
        public Boolean IsSubscriberOfThisIssue { get; private set; }
        public IEnumerable<TicketComments.CommentTemplate> Templates { get; private set; }
        public int TicketId { get; private set; }
        public int StatusId { get; private set; }
        public int TicketFromUserId { get; private set; }
        private IEnumerable<FileAttachment> Attachments { get; set; }

        public TicketCommentsModel(int ticketId)
        {

            TicketId = ticketId;

            using (var con = DBUtils.GetNewOpenConnection())
            {
                var sql = @"SELECT hdComments.IssueID, hdComments.CommentID, hdComments.CommentDate, hdComments.Body, hdComments.ForTechsOnly,
						hdUsers.UserName, hdComments.UserID, hdUsers.FirstName, hdUsers.LastName, hdComments.IsSystem, hdUsers.Email,
						hdComments.Recipients, hdComments.EmailHeaders
					FROM hdComments
					LEFT OUTER JOIN hdUsers ON hdComments.UserID = hdUsers.UserID
					WHERE hdComments.IssueID=@IssueID ";

                // Non-tech users get no tech-only comments; the filter is appended before ORDER BY
                // so the clauses stay in valid order.
                if (!UserUtils.IsCurrentUserTech())
                {
                    sql += " AND hdComments.ForTechsOnly = 0 ";
                }

                sql += "ORDER BY CommentID DESC";

                Comments = con.Query<TicketComment>(sql, new { IssueID = ticketId });

                // Attachments whose CommentID matches no loaded comment, including those on
                // comments filtered out as tech-only, end up on no comment.
                Attachments = con.Query<FileAttachment>("SELECT IssueID, UserID, FileID, FileName, CommentID, GoogleDriveUrl\r\n\t\t\t\t\tFROM hdFileAttachments\r\n\t\t\t\t\tWHERE hdFileAttachments.IssueID=@IssueID ORDER BY FileName", new { IssueID = ticketId });

                //It's faster to load everything in two queries than to join them
                foreach (var comment in Comments)
                {
                    var commentId = comment.CommentID;
                    // commentId is copied for the lambda; Where is deferred, so each comment's
                    // attachments are filtered from the in-memory list whenever enumerated.
                    comment.Attachments = Attachments.Where(x => x.CommentID == commentId);
                }

                // The ticket's row is expected to exist; its dynamic columns are cast to int for
                // the two properties below.
                var issueDetails = con.Query(@"SELECT UserID, StatusID FROM hdIssues WHERE IssueID=@IssueID", new { IssueID = ticketId }).FirstOrDefault();
                
                TicketFromUserId = (int)(issueDetails.UserID);
                StatusId = (int)(issueDetails.StatusID);

                Subscribers = TicketSubscribers.GetTicketSubscribersWithTechStatus(ticketId, con);
                // True when the current user's id appears among the subscribers' ids.
                IsSubscriberOfThisIssue = Subscribers.Select(x=>x.UserID).Contains(UserUtils.CurrentUserID);

                Templates = TicketComments.GetCommentTemplateList(Instance.CurrentInstanceID);
            }
        }
    }
}

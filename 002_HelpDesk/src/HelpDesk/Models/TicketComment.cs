/*
 * Holds one ticket comment as read from the database and derives display values from it: CSS class
 * names and a JavaScript edit call. The comment-box class depends on whether the poster wrote the
 * ticket, on the tech-only flag, and on a tech-status lookup cached process-wide.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using HelpDesk.BusinessLayer;
using NorviNix;

namespace HelpDesk.Models
{
    public class TicketComment
    {
         /// <summary>
         /// Maps a user id to its tech status; being static, it is shared by every comment instance
         /// in the process.
         /// </summary>
         static readonly ConcurrentDictionary<int, bool> _techsCache = new ConcurrentDictionary<int, bool>();
        
        public int CommentID { get; set; }
        public int IssueID { get; set; }
        public int? UserID { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public Boolean IsSystem { get; set; }
        public DateTime CommentDate { get; set; }
        public Boolean ForTechsOnly { get; set; }
        public string Body { get; set; }

        public string TicketSubject { get; set; }

        public string Recipients { get; set; }

        public string EmailHeaders { get; set; }

        public IEnumerable<FileAttachment> Attachments { get; set; } 

        public String GetCssClassName()
        {
            return (IsSystem || string.IsNullOrEmpty(UserName)) ? "grey2" : "";
        }

        /// <summary>
        /// Applies the instance overload's rule to untyped values; isSystem must hold a boxed bool
        /// or the cast throws.
        /// </summary>
        public static string GetCssClassName(object username, object isSystem)
        {
            return ((bool)isSystem || username.ToString() == "") ? "grey2" : "";
        }

        public String GetCommentEditLink()
        {
            //if this comment was posted by an end-user on public website - return nothing (not editabale)
            if (UserID == null || IsSystem) return "";

            var link = "";
            // A UserID of 0 gets no link; otherwise only admins or the comment's author get one,
            // e.g. "EditComment(5, 12);" for comment 5 on ticket 12.
            if (UserID != 0 &&
                (UserUtils.IsCurrentUserAdmin() || UserID == UserUtils.CurrentUserID))
            {
                link = String.Format("EditComment({0}, {1});", CommentID, IssueID);
            }

            return link;
        }

        public String GetCommentBoxCSSClass(int ticketFromUserId)
        {
            //if it's a comment from userwebservice - return nothing
            if (IsSystem || UserID == null) return "";

            var commentUserId = UserID.Value;

            // Order matters: a comment by the ticket's author is styled as a user comment even
            // when it is tech-only.
            if (commentUserId == ticketFromUserId)
                return "usercomment";
            if (ForTechsOnly)
                return "fortechcomment";
            return (commentUserId!=0 && IsTechUser(commentUserId)) ? "techcomment" : "lightbg";
        }

        private static bool IsTechUser(int userId)
        {
            // Concurrent first lookups may each call UserUtils.IsTech; TryAdd keeps whichever
            // result lands first.
            if (_techsCache.ContainsKey(userId)) return _techsCache[userId]; 

            var result = UserUtils.IsTech(userId);
            _techsCache.TryAdd(userId, result);
            return result;
        }
    }
}

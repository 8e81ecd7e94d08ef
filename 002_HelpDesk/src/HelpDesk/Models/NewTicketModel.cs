/*
 * Binds the new-ticket form and turns it into a stored ticket, and separately scores
 * knowledge-base article subjects against a given subject. CreateTicket first settles who owns the
 * ticket. Anonymous visitors are matched or registered by Email. Logged-in users may file on
 * behalf of someone else, given by ID or by an email posted in the form, and otherwise file for
 * themselves. It then adds the ticket and applies attachments, tags, an optional schedule and an
 * optional assignee, all keyed on the new ticket ID and the current instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using HelpDesk.BusinessLayer;
using NorviNix;
using System.Data.SqlClient;
using Dapper;

namespace HelpDesk.Models
{
    public class NewTicketModel
    {
        public String Email { get; set; }
        public int? OnBehalfUserId { get; set; }

        public Boolean OnBehalf { get; set; }
        public bool SuppressConfirmation { get; set; }
        [Required]
        public String Subject { get; set; }
        [Required]
        public String Body { get; set; }
        [Range(1, Int32.MaxValue, ErrorMessage = "Must select a category")]
        public int CategoryID { get; set; }
        public int PriorityID { get; set; }
        public String Tags { get; set; }
        public Boolean Repeat { get; set; }
        public String RepeatDateFrom { get; set; }
        public int RepeatTypeID { get; set; }
        public int? AssigneeID { get; set; }

        public int CreateTicket(HttpContext context)
        {
            // 0 means no owner has been chosen yet, and later steps test for 0 to decide whether
            // to fall back to the current user.
            var userID = 0;
            //get user (if not logged in)
            if (UserUtils.CurrentUserID == 0)
            {
                //try find user for this email
                userID = UserHelpers.GetUserIDByEmail(Email, Instance.CurrentInstanceID);
                //no user found, adding a new one!
                if (userID == 0)
                {
                    try
                    {
                        // Registers the email as a new user with a random code of length 6, so an
                        // anonymous submitter gets an account with their first ticket.
                        userID = UserUtils.AddNewUser(Email, CryptoUtils.GenerateRandomCode(6), Email, "", "", "", "", "", Instance.CurrentInstanceID, true); //registering the user
                    }
                    catch (ArgumentException ex)
                    {
                        ExceptionHandler.RenderErrorPage(ex.Message);
                    }
                }
            }
            else
            {
                if (OnBehalf)
                {
                    //use id from "OnBehalfUserId"
                    if (OnBehalfUserId.HasValue) userID = OnBehalfUserId.Value;
                    else
                    {
                        //try reading username from "OnBehalfUserId_username"
                        var username = context.Request.Form["OnBehalfUserId_username"];
                        // The posted username is used only when it parses as an email address;
                        // anything else leaves userID at 0, so the ticket falls back to the
                        // current user.
                        if (!String.IsNullOrEmpty(username) && AsyncSendMail.MailAddressTryParse(username)) //it's an email
                        {
                            //find user by email
                            var newUserID = UserHelpers.GetUserIDByEmail(username, Instance.CurrentInstanceID);
                            if (newUserID != 0) //found an existing user
                            {
                                userID = newUserID;
                            }
                            else
                            {
                                //register
                                userID = UserUtils.AddNewUser(username, CryptoUtils.GenerateRandomCode(6), username, "", "", "", "", "", Instance.CurrentInstanceID, true); //registering the user
                            }
                        }
                    }
                }

                //if didn't send "OnBehalfUserId", or received invalid id, simply use current user
                if (userID == 0) userID = UserUtils.CurrentUserID;
            }

            // Angle brackets in the subject and body are turned into entities before storing, so
            // "<b>" becomes "&lt;b&gt;". The current user's ID is passed in that argument only
            // when the owner is someone else, and null otherwise.
            var ticketID = TicketUtils.AddNewTicket(userID, CategoryID, Subject.Replace("<", "&lt;").Replace(">", "&gt;"), Body.Replace("<", "&lt;").Replace(">", "&gt;"), (TicketPriority)PriorityID, Instance.CurrentInstanceID, null, (userID == UserUtils.CurrentUserID) ? (int?)null : UserUtils.CurrentUserID, null, CustomFields.ReadCustomFieldsFromPostBack(context), null, null, SuppressConfirmation);

            // Takes the new ticket ID, so it can only run after AddNewTicket has created the
            // ticket.
            Attachments.ExtractTicketlessAttachments(Body, ticketID, HelpDesk.BusinessLayer.Instance.CurrentInstanceID);


            //add the tags, if required
            if (!string.IsNullOrEmpty(Tags))
            {
                TagUtils.MultitagTicket(Tags, Instance.CurrentInstanceID, ticketID);
            }


            //schedule a recuring ticket?
            if (Repeat) TicketScheduler.AddOrUpdateScheduledTicket(Instance.CurrentInstanceID, ticketID, DateTime.Parse(RepeatDateFrom), (TicketSchedulePeriod)RepeatTypeID);

            //set assignee?
            if (AssigneeID != null && AssigneeID != 0)
                TicketUtils.AssignTicketToUser(ticketID, AssigneeID.Value, userID);

            return ticketID;
        }

        /// <summary>
        /// Returns null for an empty subject, and otherwise a list of anonymous objects with id,
        /// title and sim. A catId of -1 means all categories, and when isTech is false, tech-only
        /// articles are left out.
        /// </summary>
        public static List<object> GetSimilarFromKB(string subj, int catId = -1, bool isTech = false)
        {
            if (String.IsNullOrEmpty(subj)) return null;

            var conn = DBUtils.GetNewOpenConnection();
            string query = "select ArticleID, Subject from KBArticles where InstanceID = @instanceId";
            if (!isTech) query += " AND ForTechsOnly = 0";
            // CatID is always passed to Query, but it is referenced only when this clause is
            // appended.
            if (catId != -1) query += " AND CategoryID = @CatID";

            var result = conn.Query(query, new { 
                instanceId = Instance.CurrentInstanceID ,
                 CatID = catId
            });

            conn.Close();

            var items = new List<object>();

            foreach (var res in result)
            {
                //loop and add sims
                if (res != null || !String.IsNullOrEmpty(res.Subject))
                {
                    float sim = NorviNix.StringUtils.Similarity(subj, res.Subject);
                    items.Add(new
                    {
                        id = res.ArticleID,
                        title = res.Subject,
                        sim = sim
                    });
                }
            }

            // Keeps only the articles whose sim score is below 0.75.
            return items.Where(res => ((dynamic)res).sim < 0.75).ToList();
        }
    }
}

/*
 * Backs the form for editing a user. CreateModel loads the stored user into this subclass of
 * UserInfo, then opens one connection to fill two category lists: those the user holds a
 * permission row for, and the rest of the instance's categories. SaveToDb writes the posted values
 * back, including the admin flag, notes and manager flag. SaveToDbExceptAdminFields passes null in
 * place of those.
 */
namespace HelpDesk.Models
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Data.SqlClient;
    using System.Web;
    using System.Web.Mvc;

    using Dapper;

    using HelpDesk.BusinessLayer;

    using HelpDesk.Resources;

    using NorviNix;

    public class EditUserModel : UserInfo
    {
        /// <summary>
        /// Redeclared with new so that [Required] applies here, and validation fails on an empty
        /// user name. The value itself is still read from and written to the base member.
        /// </summary>
        [Required]
        public new string Username
        {
            get { return base.Username; }
            set { base.Username = value; }
       }

        [Required]
        public new string Email
        {
            get { return base.Email; }
            set { base.Email = value; }
        }

        // UserInfo keeps these as fields, which the model binder does not fill; the form posts them as properties
        public new string FirstName { get { return base.FirstName; } set { base.FirstName = value; } }
        public new string LastName { get { return base.LastName; } set { base.LastName = value; } }
        public new string Phone { get { return base.Phone; } set { base.Phone = value; } }
        public new string Location { get { return base.Location; } set { base.Location = value; } }
        public new string Notes { get { return base.Notes; } set { base.Notes = value; } }
        public new bool SendEmail { get { return base.SendEmail; } set { base.SendEmail = value; } }

        /// <summary>
        /// Has a private setter and is set only in CreateModel, so it is filled only on a model
        /// built there.
        /// </summary>
        public IEnumerable<TicketCategory> AllowedCategories { get; private set; }

        public IEnumerable<TicketCategory> DeniedCategories { get; private set; }

        public static EditUserModel CreateModel(int userId)
        {
            var model = UserUtils.GetUserInfoById<EditUserModel>(userId, Instance.CurrentInstanceID);
            // When the lookup gives null the method stops here and runs no category query.
            if (model == null)
            {
                return null;
            }

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                model.AllowedCategories = conn.Query<TicketCategory>(
                    @"SELECT hdCategoryPermissions.CategoryID, ISNULL(hdSections.Name + ' \ ','') + hdCategories.Name as NameWithSection
					FROM hdCategoryPermissions
					INNER JOIN hdCategories ON hdCategoryPermissions.CategoryID = hdCategories.CategoryID
					LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
					WHERE UserID=@userId ORDER BY hdSections.Name, hdCategories.Name",
                    new { userId });


                // Lists categories of the current instance with no permission row for this user,
                // so each category of the instance lands in exactly one of the two lists.
                model.DeniedCategories = conn.Query<TicketCategory>(
                    @"SELECT hdCategories.CategoryID, ISNULL(hdSections.Name + ' \ ', '') + hdCategories.Name as NameWithSection
					FROM hdCategories
					LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
					WHERE hdCategories.InstanceID=@instanceId
					AND CategoryID NOT IN
					(SELECT CategoryID FROM hdCategoryPermissions
					WHERE UserID = @userId) ORDER BY hdSections.Name, hdCategories.Name",
                    new { instanceId = Instance.CurrentInstanceID, userId });
            }

            return model;
        }

        public void SaveToDb()
        {
            UserUtils.SetIsAdministrator(this.UserID, this.IsAdmin);

            // The null sits in the slot between Department and Signature. Here the posted Notes
            // and IsManager are passed.
            UserUtils.UpdateUser(
                this.UserID,
                this.Username,
                this.Email,
                this.FirstName,
                this.LastName,
                this.Notes,
                this.Phone,
                this.Location,
                this.Lang,
                this.SendEmail,
                this.CompanyId,
                this.Department,
                null,
                this.Signature,
                this.Greeting,
                this.IsManager);
        }

        public void SaveToDbExceptAdminFields()
        {
            // Same call as SaveToDb, but with null for Notes and IsManager and no
            // SetIsAdministrator call, so this path never writes the admin flag.
            UserUtils.UpdateUser(
                this.UserID,
                this.Username,
                this.Email,
                this.FirstName,
                this.LastName,
                null,
                this.Phone,
                this.Location,
                this.Lang,
                this.SendEmail,
                this.CompanyId,
                this.Department,
                null,
                this.Signature,
                this.Greeting,
                null);
        }
    }
}

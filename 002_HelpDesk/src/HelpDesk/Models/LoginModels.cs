/*
 * Two form models, one for signing in and one for recovering a password, each querying hdUsers in
 * the current instance over a new connection. ValidateLogin matches a name or email together with
 * the hashed password and hands back the user it finds. ResetPsw mails a newly generated password
 * to the given address and then stores it.
 */
namespace HelpDesk.Models
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Data.SqlClient;
    using System.Linq;

    using Dapper;

    using HelpDesk.BusinessLayer;
    using HelpDesk.Resources;

    using NorviNix;

    public class LoginUserModel
    {
        [Required]
        public string Username { get; set; }

        [DataType(DataType.Password)]
        [Required]
        public string Password { get; set; }

        public bool RememberMe { get; set; }

        public LoginUserModel()
        {
            // A newly created model, such as the empty login form, starts with the box checked.
            RememberMe = true;
        }

        public bool ValidateLogin(out UserInfo user)
        {
            user = null;

            bool loginSucceeded;

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                // The entered name may match either the UserName or the Email column. The password
                // is compared as its MD5Hash, and disabled accounts never match.
                var users = conn.Query<UserInfo>(
                     "SELECT UserID, Username FROM hdUsers WHERE (UserName=@UserName OR Email=@UserName) and Password=@MD5Password and InstanceID=@InstanceID and Disabled=0",
                     new { UserName = this.Username, MD5Password = CryptoUtils.MD5Hash(this.Password), InstanceID = Instance.CurrentInstanceID });

                if (users.Any())
                {
                    // Only UserID and Username are selected, so the returned user carries just
                    // those two; with several matches the first is taken.
                    user = users.First();
                }

                loginSucceeded = users.Any();
            }

            return loginSucceeded;
        }
    }

    public class LostPasswordModel
    {
        [Required]
        public string Email { get; set; }

        public bool ResetPsw(string loginUrlForEmail)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                var users = conn.Query("SELECT UserName, UserID FROM hdUsers WHERE Email=@Email AND InstanceID=@InstanceID", new { Email, InstanceID = Instance.CurrentInstanceID });

                if (users.Any())
                {
                    // The mail goes out before the password is changed, so if sending throws, the
                    // stored password stays as it was. Only the first user with this email is
                    // mailed and updated.
                    string newpsw = CryptoUtils.GenerateRandomCode(6);

                    //send email
                    var emails = new[] { this.Email };

                    // LangStrings.LostPswBody has a place for the user name only; this text (the WebForms page's) carries the new password
                    string mailBody = string.Format(global::Resources.various.LostPswBody, users.First().UserName, newpsw, " " + loginUrlForEmail + " ");
                    SendMail.Send(emails, LangStrings.LostPswSubj, mailBody, Settings.FromName);

                    //change passwd
                    int uid = Convert.ToInt32(users.First().UserID);
                    UserHelpers.UpdatePassword(uid, newpsw);

                    return true;
                }

                return false;
            }
        }
    }
}

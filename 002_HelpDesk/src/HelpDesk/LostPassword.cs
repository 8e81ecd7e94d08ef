/*
 * Resets a forgotten password. When the validators pass, the entered email is looked up among
 * users of the current instance. On a match, a six-character random code is mailed to that address
 * and saved as the user's new password. Otherwise a not-found label is shown. The query runs on
 * the command and connection inherited from HDPage.
 */
using System;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    public class LostPassword : HDPage
    {
        #region Protected members

        protected System.Web.UI.WebControls.Label lblTitle;
        protected System.Web.UI.WebControls.Label lblEmail;
        protected System.Web.UI.WebControls.TextBox tbEmail;
        protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
        protected System.Web.UI.WebControls.Label lblNotFound;
        protected System.Web.UI.WebControls.Button btnSend;
        protected System.Web.UI.WebControls.Label lblReturn;
        protected System.Web.UI.WebControls.Label lblResult;

        #endregion

        protected void Page_Load(object sender, EventArgs e)
        {
          
        }

        protected void btnSend_Click(object sender, EventArgs e)
        {
            if (!Page.IsValid)
                return;

            // Email and instance are both bound as parameters, so only a user of the current
            // instance can match. Only the first matching row is read.
            cmd.CommandText = "SELECT UserName, UserID FROM hdUsers WHERE Email=@Email AND InstanceID=@InstanceID";
            cmd.Parameters.AddWithValue("@Email", tbEmail.Text);
            cmd.Parameters.AddWithValue("@InstanceID", Instance.CurrentInstanceID);

            cn.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                string sendTo = tbEmail.Text;

                string pswd = CryptoUtils.GenerateRandomCode(6);

                string[] to = new string[] { sendTo };

                // The login link is built by lower-casing the request URL and swapping the page
                // name; for example, a request for /hd/LostPassword.aspx yields /hd/Login.aspx.
                string siteURL = Request.Url.ToString().ToLower().Replace("lostpassword.aspx", "Login.aspx");
                string body = string.Format(global::Resources.various.LostPswBody, dr["UserName"], pswd, siteURL);

                SendMail.Send(to, global::Resources.various.LostPswSubj, body, "");

                
                // The user ID comes from the same open reader row as UserName. The reader and
                // connection stay open until the end of the handler.
                int userId = Convert.ToInt32(dr["UserID"]);
                HelpDesk.BusinessLayer.User.UpdatePassword(userId, pswd);

                lblResult.Visible = true;
            }
            else
                lblNotFound.Visible = true;

            dr.Close();
            cn.Close();
        }
}
}

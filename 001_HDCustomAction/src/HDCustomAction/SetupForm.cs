/*
 * Runs a two-page setup wizard that configures the installed web application's authentication and
 * database. The first Next click swaps the authentication panel for the database panel. On the
 * second click the code asks for a SQL Server through a separate dialog, unless the manual option
 * is chosen, then runs a create or upgrade script over the shared connection cn, rewrites
 * web.config by plain string replacement, and may add a Windows admin user. InstalledAppPath must
 * be set before Finish, because every script and web.config path is built from it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Configuration.Install;
using System.IO;
using System.Data;
using System.Data.SqlClient;

namespace HDCustomAction
{
    public class SetupForm : System.Windows.Forms.Form
    {
        private string _installedAppPath;
		/// <summary>
		/// Appends a trailing backslash so the path properties below can concatenate directly. For
		/// example, "C:\App" becomes "C:\App\", giving "C:\App\sql\CreateEmptyDB.sql". A null value
		/// throws here, since EndsWith is called on it.
		/// </summary>
		public string InstalledAppPath { set { _installedAppPath = value; if (!_installedAppPath.EndsWith("\\")) _installedAppPath += "\\";}}
		internal string SQLServerName { set { _sqlservername = value; } }
		private string _sqlservername = "";

		/// <summary>
		/// Defaults to true. When true, UpgradeDB also resets the database login password and
		/// stores the new one in web.config.
		/// </summary>
		private bool _calledFromInstaller = true;
		public bool CalledFromInstaller {set { _calledFromInstaller = value; } }
        
		private string DBScriptPath { get {return _installedAppPath + @"sql\CreateEmptyDB.sql"; } }
        private string TblScriptPath { get { return _installedAppPath + @"sql\CreateTables.sql"; } }
        private string WebConfigPath { get { return _installedAppPath + @"web.config"; } }
		private string UpgradeScriptPath { get { return _installedAppPath + @"sql\UpgradeFromOlderVersions.sql"; } }


        private System.ComponentModel.IContainer components;
		/// <summary>
		/// Single connection shared by every database step. InitConnection leaves it closed after
		/// testing, and AddWinAdminUser opens it itself, so it must be closed when that method is
		/// called.
		/// </summary>
		private System.Data.SqlClient.SqlConnection cn;
		private System.Windows.Forms.GroupBox grpDB;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.GroupBox grpAuthentication;
		private System.Windows.Forms.Label lblAdminUsername;
		private System.Windows.Forms.TextBox tbAdminUsername;
		private System.Windows.Forms.RadioButton rbForms;
		private System.Windows.Forms.RadioButton rbWin;
		private System.Windows.Forms.Button btnNext;
		private System.Windows.Forms.Button btnBack;
		private System.Windows.Forms.RadioButton rbManual;
		private System.Windows.Forms.RadioButton rbUpgrade;
		private System.Windows.Forms.RadioButton rbNewDB;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label lblNote;
		private System.Windows.Forms.RadioButton rbSkipAuth;


		public SetupForm()
        {
            InitializeComponent();
        }

        #region Private functions

		private bool InitConnection()
		{
			//ask for hostname and credentials
			using (SQLServerInputForm inputForm = new SQLServerInputForm())
			{
				//if not OK - we didn't get the server name
				if (inputForm.ShowDialog(this) != DialogResult.OK) return false;

				Application.DoEvents(); //to redraw form before connecting
				Cursor.Current = Cursors.WaitCursor;
    
				// Uses Windows integrated security against master, so the test only proves the
				// current account can reach the server.
				cn.ConnectionString = "data source=" + _sqlservername + ";initial catalog=master;Integrated Security=SSPI";
    
				try 
				{
					// Opening and closing immediately is just a reachability check; the scripts
					// run later over the same connection string.
					cn.Open();
					cn.Close();
					//if no exceptions - connection ok
					return true;
				}
				catch (Exception ex)
				{
					MessageBox.Show("Error: cannot connect to an SQL-Server at \"" + _sqlservername + "\".\nPlease make sure you have SQL-Server installed and you current user account has enough permissions\n\nError: " + ex.Message , "Error" , MessageBoxButtons.OK , MessageBoxIcon.Error);
					return false;
				}
			}
        }
              
		
		private void CreateNewDB()
		{
			try 
			{
                string dbPassword = Password.Generate(8);

				using (StreamReader reader = File.OpenText(this.DBScriptPath))
				{
					string sqlscript = reader.ReadToEnd() ;
                    // Every occurrence of the literal HDPassword1 in the script is replaced with
                    // the generated password, so the login is created with a value that only this
                    // run knows.
                    sqlscript = sqlscript.Replace("HDPassword1",dbPassword);
                    SqlScriptHelper.ExecuteScript(cn, sqlscript);
                }
                // Written after the database script succeeds and before the tables script, so a
                // failed database script leaves web.config untouched. A failed tables script still
                // leaves the new password saved.
                this.ModifyWebConfigConnectionString(dbPassword);

				using (StreamReader reader = File.OpenText(this.TblScriptPath))
				{
					string sqlscript = reader.ReadToEnd() ;
                    // The prepended use/go batch makes the table script run inside the new
                    // database rather than in master.
                    sqlscript = "use JitbitHelpDesk\r\ngo\r\n" + sqlscript;
                    SqlScriptHelper.ExecuteScript(cn, sqlscript);
                }
                MessageBox.Show("Database created successfully." , "Success" , MessageBoxButtons.OK , MessageBoxIcon.Information);
				//reset cursor
				Cursor.Current = Cursors.Default;
			}
			catch (Exception ex)
			{
				MessageBox.Show("There was en error:\n\n" + ex.Message + "\n\nPlease install the database manually." , "Success" , MessageBoxButtons.OK , MessageBoxIcon.Information);
			}
			Cursor.Current = Cursors.Default;
		}
   
    
		/// <summary>
		/// Reads the whole file, then reopens it for writing. That truncates it, so the
		/// replacements must come from the string already read. Text that does not match exactly is
		/// left as it is.
		/// </summary>
		private void ModifyWebConfigConnectionString(string dbPassword)
		{
			using (StreamReader reader = File.OpenText(this.WebConfigPath))
			{
				string WebConfStr = reader.ReadToEnd();
				reader.Close();
                
				using (StreamWriter writer = new StreamWriter(WebConfigPath))
				{		
					WebConfStr = WebConfStr.Replace("data source=(local)\\;" , "data source=" + _sqlservername + ";");
                    WebConfStr = WebConfStr.Replace("password=HDPassword1\"" , "password="+dbPassword+"\""); 
					writer.Write(WebConfStr);
				}
			}	
		}

		private void ModifyWebConfigAuthentication(bool isWindows)
		{
            if (!isWindows) return;

			using (StreamReader reader = File.OpenText(this.WebConfigPath))
			{
				string WebConfStr = reader.ReadToEnd();
				reader.Close();
                
				using (StreamWriter writer = new StreamWriter(WebConfigPath))
				{		
                    WebConfStr = WebConfStr.Replace("<!--<authentication mode=\"Forms\">", "<authentication mode=\"Forms\">");
                    WebConfStr = WebConfStr.Replace("</authentication>-->", "</authentication>");		
					// The two replacements before this line first uncomment any Forms block that
					// is already commented. Without them, a second run would wrap it again and
					// produce doubled comment markers. After that, these two lines comment it out,
					// so the Forms block ends up commented exactly once.
					WebConfStr = WebConfStr.Replace("<authentication mode=\"Forms\">", "<!--<authentication mode=\"Forms\">");
                    WebConfStr = WebConfStr.Replace("</authentication>", "</authentication>-->");		
                    // Enables Windows authentication with impersonation only if the commented
                    // Windows element appears with exactly this spelling.
                    WebConfStr = WebConfStr.Replace("<!--<authentication mode=\"Windows\"/><identity impersonate=\"true\"/>-->" ,"<authentication mode=\"Windows\"/><identity impersonate=\"true\"/>");		
					writer.Write(WebConfStr);
				}
			}	
		}
		
		private void UpgradeDB()
		{
			try 
			{
                string dbPassword = Password.Generate(8);
                string sqlscript;

                if (_calledFromInstaller)
                {
                    //modify password
                    sqlscript = "use master\r\ngo\r\nexec sp_password NULL, '" + dbPassword.Replace("'", "''") + "', 'JitbitHelpDeskUser'\r\ngo\r\n";
                    SqlScriptHelper.ExecuteScript(cn, sqlscript);
                    //save new pass to web.config
                    this.ModifyWebConfigConnectionString(dbPassword);
                }

				// Runs whether or not the password was reset; outside the installer the existing
				// web.config password is kept.
				using (StreamReader reader = File.OpenText(this.UpgradeScriptPath))
				{
					sqlscript = reader.ReadToEnd();
                    sqlscript = "use JitbitHelpDesk\r\ngo\r\n" + sqlscript;
                    SqlScriptHelper.ExecuteScript(cn, sqlscript);
                }
                MessageBox.Show("Database upgraded successfully." , "Success" , MessageBoxButtons.OK , MessageBoxIcon.Information);
				//reset cursor
				Cursor.Current = Cursors.Default;

			}
			catch (Exception ex)
			{
				MessageBox.Show("There was en error:\n\n" + ex.Message + "\n\nPlease upgrade the database manually." , "Success" , MessageBoxButtons.OK , MessageBoxIcon.Information);
			}
			Cursor.Current = Cursors.Default;
		}
		#endregion


		#region Event handlers
		private void ToggleAuthControlsVisibility() 
		{
			// Enables the admin username controls only while Windows authentication is selected.
			// Checking any radio button fires CheckedChanged on both the old and the new choice,
			// so the state is recomputed from rbWin each time.
			lblNote.Enabled = lblAdminUsername.Enabled = tbAdminUsername.Enabled = rbWin.Checked;
		}

		private void rbWin_CheckedChanged(object sender, System.EventArgs e)
		{
			ToggleAuthControlsVisibility();
		}

		private void rbForms_CheckedChanged(object sender, System.EventArgs e)
		{
			ToggleAuthControlsVisibility();
		}

		private void btnNext_Click(object sender, System.EventArgs e)
		{
			// Exactly one group is visible at a time; this branch moves from the first page to the
			// second.
			if (grpAuthentication.Visible)
			{
				//switch controls
				grpDB.Visible = true;
				grpAuthentication.Visible = false;
				btnNext.Text = "Finish";
				btnBack.Enabled = true;
			}
			else if (grpDB.Visible)
			{
				// The manual option needs no server, so the connection dialog is shown only for
				// the create and upgrade options. Cancelling it or failing to connect keeps the
				// wizard open.
				if (!rbManual.Checked && !InitConnection()) 
				{
					return;
				}

				if (rbNewDB.Checked) 
				{
					CreateNewDB();
				}
				else if (rbUpgrade.Checked) 
				{
					UpgradeDB();
				}
				else if (rbManual.Checked) 
				{
					MessageBox.Show("Please remember to edit the \"Web.config\" file\nafter setting up the database manually", 
                        "Success" , MessageBoxButtons.OK , MessageBoxIcon.Information);
				}
                // Runs after the database step whatever its outcome; Forms needs no edit because
                // it is the default in the file. The manual option has no connection, so the
                // Windows admin user is then left to the manual setup as well.
                if (!rbSkipAuth.Checked) ModifyWebConfigAuthentication(rbWin.Checked);
                if (rbWin.Checked && !rbManual.Checked) AddWinAdminUser(tbAdminUsername.Text);

				this.Close();
			}
		}

		private void btnBack_Click(object sender, System.EventArgs e)
		{
			// Back only acts on the database page and restores the first page's button text and
			// state.
			if (grpDB.Visible) 
			{
				grpDB.Visible = false;
				grpAuthentication.Visible = true;
				btnNext.Text = "Next >";
				btnBack.Enabled = false;
			}
		}
        
		private void AddWinAdminUser(string userName)
        {
            //setup command with connection
            SqlCommand command = new SqlCommand();
            command.Connection = cn;
            cn.Open();

            // Runs on the same open connection as the insert, so the insert that follows targets
            // that database.
            command.CommandText = "use JitbitHelpDesk";
            command.ExecuteNonQuery();
            // The existence check keeps a rerun from adding a duplicate user. The row gets fixed
            // email and password values and IsAdministrator set to 1. The username comes straight
            // from the text box, so an empty box inserts an empty name if none exists.
            command.CommandText = @"IF not exists (SELECT UserID FROM hdUsers WHERE username=@username AND InstanceID=0)
				INSERT INTO hdUsers (username, email, password, IsAdministrator)
				VALUES (@username, 'admin@testmail', '123', 1)";

            // Passed as a parameter rather than concatenated, so backslashes and quotes in
            // DOMAIN\User names need no escaping.
            command.Parameters.AddWithValue("@username", userName);
            command.ExecuteNonQuery();
            
            cn.Close();
        }
		
		#endregion

		private void rbSkipAuth_CheckedChanged(object sender, System.EventArgs e)
		{
			ToggleAuthControlsVisibility();
		}




		#region designer-generated code

		/// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if (disposing)
            {
                // Designer components are released only on an explicit dispose, not during
                // finalization.
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SetupForm));
            this.cn = new System.Data.SqlClient.SqlConnection();
            this.grpDB = new System.Windows.Forms.GroupBox();
            this.rbManual = new System.Windows.Forms.RadioButton();
            this.rbUpgrade = new System.Windows.Forms.RadioButton();
            this.rbNewDB = new System.Windows.Forms.RadioButton();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.grpAuthentication = new System.Windows.Forms.GroupBox();
            this.rbSkipAuth = new System.Windows.Forms.RadioButton();
            this.lblNote = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.lblAdminUsername = new System.Windows.Forms.Label();
            this.tbAdminUsername = new System.Windows.Forms.TextBox();
            this.rbForms = new System.Windows.Forms.RadioButton();
            this.rbWin = new System.Windows.Forms.RadioButton();
            this.btnNext = new System.Windows.Forms.Button();
            this.btnBack = new System.Windows.Forms.Button();
            this.grpDB.SuspendLayout();
            this.grpAuthentication.SuspendLayout();
            this.SuspendLayout();
            // 
            // cn
            // 
            this.cn.FireInfoMessageEventOnUserErrors = false;
            // 
            // grpDB
            // 
            this.grpDB.Controls.Add(this.rbManual);
            this.grpDB.Controls.Add(this.rbUpgrade);
            this.grpDB.Controls.Add(this.rbNewDB);
            this.grpDB.Controls.Add(this.label5);
            this.grpDB.Controls.Add(this.label4);
            this.grpDB.Controls.Add(this.label3);
            this.grpDB.Controls.Add(this.label2);
            this.grpDB.Location = new System.Drawing.Point(12, 12);
            this.grpDB.Name = "grpDB";
            this.grpDB.Size = new System.Drawing.Size(401, 341);
            this.grpDB.TabIndex = 8;
            this.grpDB.TabStop = false;
            this.grpDB.Text = "Database setup";
            this.grpDB.Visible = false;
            // 
            // rbManual
            // 
            this.rbManual.AutoSize = true;
            this.rbManual.Location = new System.Drawing.Point(6, 287);
            this.rbManual.Name = "rbManual";
            this.rbManual.Size = new System.Drawing.Size(308, 17);
            this.rbManual.TabIndex = 5;
            this.rbManual.TabStop = true;
            this.rbManual.Text = "Option 3: Do nothing (manual setup later or already installed)";
            this.rbManual.UseVisualStyleBackColor = true;
            // 
            // rbUpgrade
            // 
            this.rbUpgrade.AutoSize = true;
            this.rbUpgrade.Location = new System.Drawing.Point(6, 186);
            this.rbUpgrade.Name = "rbUpgrade";
            this.rbUpgrade.Size = new System.Drawing.Size(322, 17);
            this.rbUpgrade.TabIndex = 4;
            this.rbUpgrade.TabStop = true;
            this.rbUpgrade.Text = "Option 2: Upgrade an existing database from an older version...";
            this.rbUpgrade.UseVisualStyleBackColor = true;
            // 
            // rbNewDB
            // 
            this.rbNewDB.AutoSize = true;
            this.rbNewDB.Checked = true;
            this.rbNewDB.Location = new System.Drawing.Point(6, 108);
            this.rbNewDB.Name = "rbNewDB";
            this.rbNewDB.Size = new System.Drawing.Size(251, 17);
            this.rbNewDB.TabIndex = 3;
            this.rbNewDB.TabStop = true;
            this.rbNewDB.Text = "Option 1: Create a new database from scratch...";
            this.rbNewDB.UseVisualStyleBackColor = true;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(6, 206);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(344, 39);
            this.label5.TabIndex = 15;
            this.label5.Text = resources.GetString("label5.Text");
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(6, 307);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(341, 26);
            this.label4.TabIndex = 14;
            this.label4.Text = "Database will not be created. Please refer to the Readme file for further\r\ninstru" +
    "ctions.";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 128);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(336, 39);
            this.label3.TabIndex = 13;
            this.label3.Text = "Setup will create \"JitbitHelpDesk\" database on your SQL server,\r\nand \"JitbitHelpD" +
    "eskUser\" SQL-login with a randomly generated strong\r\npassword (password will be " +
    "saved to the Web.config file)";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 16);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(354, 65);
            this.label2.TabIndex = 12;
            this.label2.Text = resources.GetString("label2.Text");
            // 
            // grpAuthentication
            // 
            this.grpAuthentication.Controls.Add(this.rbSkipAuth);
            this.grpAuthentication.Controls.Add(this.lblNote);
            this.grpAuthentication.Controls.Add(this.label1);
            this.grpAuthentication.Controls.Add(this.lblAdminUsername);
            this.grpAuthentication.Controls.Add(this.tbAdminUsername);
            this.grpAuthentication.Controls.Add(this.rbForms);
            this.grpAuthentication.Controls.Add(this.rbWin);
            this.grpAuthentication.Location = new System.Drawing.Point(12, 12);
            this.grpAuthentication.Name = "grpAuthentication";
            this.grpAuthentication.Size = new System.Drawing.Size(401, 341);
            this.grpAuthentication.TabIndex = 9;
            this.grpAuthentication.TabStop = false;
            this.grpAuthentication.Text = "Authenticaiton setup";
            // 
            // rbSkipAuth
            // 
            this.rbSkipAuth.AutoSize = true;
            this.rbSkipAuth.Location = new System.Drawing.Point(28, 230);
            this.rbSkipAuth.Name = "rbSkipAuth";
            this.rbSkipAuth.Size = new System.Drawing.Size(190, 14);
            this.rbSkipAuth.TabIndex = 6;
            this.rbSkipAuth.TabStop = true;
            this.rbSkipAuth.Text = "Skip this step (edit the web.config manually later)";
            this.rbSkipAuth.UseVisualStyleBackColor = true;
            this.rbSkipAuth.CheckedChanged += new System.EventHandler(this.rbSkipAuth_CheckedChanged);
            // 
            // lblNote
            // 
            this.lblNote.Enabled = false;
            this.lblNote.Location = new System.Drawing.Point(44, 142);
            this.lblNote.Name = "lblNote";
            this.lblNote.Size = new System.Drawing.Size(336, 75);
            this.lblNote.TabIndex = 5;
            this.lblNote.Text = resources.GetString("lblNote.Text");
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(196, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Please choose the authentication model";
            // 
            // lblAdminUsername
            // 
            this.lblAdminUsername.AutoSize = true;
            this.lblAdminUsername.Enabled = false;
            this.lblAdminUsername.Location = new System.Drawing.Point(44, 110);
            this.lblAdminUsername.Name = "lblAdminUsername";
            this.lblAdminUsername.Size = new System.Drawing.Size(167, 13);
            this.lblAdminUsername.TabIndex = 3;
            this.lblAdminUsername.Text = "Admin username (DOMAIN\\User):";
            // 
            // tbAdminUsername
            // 
            this.tbAdminUsername.Enabled = false;
            this.tbAdminUsername.Location = new System.Drawing.Point(275, 107);
            this.tbAdminUsername.Name = "tbAdminUsername";
            this.tbAdminUsername.Size = new System.Drawing.Size(105, 20);
            this.tbAdminUsername.TabIndex = 2;
            // 
            // rbForms
            // 
            this.rbForms.AutoSize = true;
            this.rbForms.Checked = true;
            this.rbForms.Location = new System.Drawing.Point(28, 45);
            this.rbForms.Name = "rbForms";
            this.rbForms.Size = new System.Drawing.Size(143, 14);
            this.rbForms.TabIndex = 0;
            this.rbForms.TabStop = true;
            this.rbForms.Text = "Form-based authentication (default)";
            this.rbForms.UseVisualStyleBackColor = true;
            this.rbForms.CheckedChanged += new System.EventHandler(this.rbForms_CheckedChanged);
            // 
            // rbWin
            // 
            this.rbWin.AutoSize = true;
            this.rbWin.Location = new System.Drawing.Point(28, 85);
            this.rbWin.Name = "rbWin";
            this.rbWin.Size = new System.Drawing.Size(142, 14);
            this.rbWin.TabIndex = 1;
            this.rbWin.TabStop = true;
            this.rbWin.Text = "Windows-integrated authentication";
            this.rbWin.UseVisualStyleBackColor = true;
            this.rbWin.CheckedChanged += new System.EventHandler(this.rbWin_CheckedChanged);
            // 
            // btnNext
            // 
            this.btnNext.Location = new System.Drawing.Point(338, 359);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(75, 23);
            this.btnNext.TabIndex = 7;
            this.btnNext.Text = "Next >";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // btnBack
            // 
            this.btnBack.Enabled = false;
            this.btnBack.Location = new System.Drawing.Point(257, 359);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(75, 23);
            this.btnBack.TabIndex = 6;
            this.btnBack.Text = "< Back";
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // SetupForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(427, 399);
            this.Controls.Add(this.grpAuthentication);
            this.Controls.Add(this.grpDB);
            this.Controls.Add(this.btnBack);
            this.Controls.Add(this.btnNext);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetupForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Jitbit Helpdesk setup";
            this.TopMost = true;
            this.grpDB.ResumeLayout(false);
            this.grpDB.PerformLayout();
            this.grpAuthentication.ResumeLayout(false);
            this.grpAuthentication.PerformLayout();
            this.ResumeLayout(false);

		}	



		#endregion

	}
}

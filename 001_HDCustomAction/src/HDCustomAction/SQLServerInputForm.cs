/*
 * Trims the typed server name and keeps the dialog open while it is blank; otherwise it stores the
 * name on its owner and closes with OK, and Cancel closes with Cancel. Because AcceptButton and
 * CancelButton are set, Enter and Escape run the same two handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HDCustomAction
{
	/// <summary>
	/// Asks for the SQL server to install the database on. Shown modally by SetupForm, which is
	/// its owner; on OK the name is handed to SetupForm.SQLServerName.
	/// </summary>
	public class SQLServerInputForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblServerName;
		private System.Windows.Forms.TextBox tbServerName;
		private System.Windows.Forms.Label lblHint;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public SQLServerInputForm()
		{
			InitializeComponent();
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			string serverName = tbServerName.Text.Trim();
			// Input of only spaces trims to "" and is rejected here, so the dialog stays open.
			if (serverName == "")
			{
				MessageBox.Show("Please enter the SQL-Server name", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// With no owner, or an owner that is not a SetupForm, the name is dropped but the
			// dialog still closes with OK.
			SetupForm setupForm = this.Owner as SetupForm;
			if (setupForm != null) setupForm.SQLServerName = serverName;

			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

		private void InitializeComponent()
		{
			this.lblServerName = new System.Windows.Forms.Label();
			this.tbServerName = new System.Windows.Forms.TextBox();
			this.lblHint = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblServerName
			// 
			this.lblServerName.AutoSize = true;
			this.lblServerName.Location = new System.Drawing.Point(12, 15);
			this.lblServerName.Name = "lblServerName";
			this.lblServerName.Size = new System.Drawing.Size(98, 13);
			this.lblServerName.TabIndex = 0;
			this.lblServerName.Text = "SQL-Server name:";
			// 
			// tbServerName
			// 
			this.tbServerName.Location = new System.Drawing.Point(130, 12);
			this.tbServerName.Name = "tbServerName";
			this.tbServerName.Size = new System.Drawing.Size(200, 20);
			this.tbServerName.TabIndex = 1;
			this.tbServerName.Text = "(local)";
			// 
			// lblHint
			// 
			this.lblHint.Location = new System.Drawing.Point(12, 40);
			this.lblHint.Name = "lblHint";
			this.lblHint.Size = new System.Drawing.Size(318, 42);
			this.lblHint.TabIndex = 2;
			this.lblHint.Text = "For example \"(local)\", \"MYSERVER\" or \"MYSERVER\\SQLEXPRESS\".\r\nSetup connects with your current Windows account.";
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(174, 90);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 3;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(255, 90);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 4;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// SQLServerInputForm
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(342, 125);
			this.Controls.Add(this.lblServerName);
			this.Controls.Add(this.tbServerName);
			this.Controls.Add(this.lblHint);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SQLServerInputForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "SQL-Server";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}

/*
 * A dialog that fills a checklist with SQL Server instances found on the network and lets the user
 * add more names by hand. On Load, each checked server is registered in a catalog database through
 * stored procedures run on mstrConnection. Each user database on that server is registered next,
 * and then each login user in those databases. The caller must set mstrConnection and mstrTempConn
 * before the user clicks Load, because the form never assigns them. The run also sets
 * frmSQLAccount.mblnDidAutoLoad. The form closes itself when the run ends.
 */
namespace Manage.SQL.Login.Accounts
{
    using MS_SQLAccess;
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.SqlClient;
    using System.Drawing;
    using System.Windows.Forms;

    public class AutoLoad : Form
    {
        private Button cmdAdd2List;
        private Button cmdAutoLoad;
        private Button cmdClose;
        private IContainer components;
        private CheckBox chkSelUnSel;
        private CheckedListBox chkSQLServers;
        private Label label1;
        private Label lblSQLServers;
        /// <summary>
        /// Connection string for the catalog database where usp_MSLA_Ins_Server,
        /// usp_MSLA_Ins_Database and usp_MSLA_Ins_Account are executed.
        /// </summary>
        public string mstrConnection;
        /// <summary>
        /// Template for connecting to each listed server. The server name is inserted by replacing
        /// the exact text "Data Source=;". If that text is absent, Replace leaves the string
        /// unchanged and every checked server is queried through the same connection.
        /// </summary>
        public string mstrTempConn;
        private PictureBox picDbs;
        private TextBox txtSQLServerName;

        /// <summary>
        /// components is never assigned in InitializeComponent, so the null check is what keeps
        /// this from throwing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Besides the layout, this wires AutoLoad_Load, so the server list is filled when the form
        /// is first shown.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Manage.SQL.Login.Accounts.AutoLoad));
            this.chkSQLServers = new CheckedListBox();
            this.lblSQLServers = new Label();
            this.cmdAutoLoad = new Button();
            this.cmdClose = new Button();
            this.chkSelUnSel = new CheckBox();
            this.label1 = new Label();
            this.txtSQLServerName = new TextBox();
            this.cmdAdd2List = new Button();
            this.picDbs = new PictureBox();
            ((ISupportInitialize)(this.picDbs)).BeginInit();
            base.SuspendLayout();
            this.chkSQLServers.FormattingEnabled = true;
            this.chkSQLServers.Location = new Point(12, 0x1d);
            this.chkSQLServers.Name = "chkSQLServers";
            this.chkSQLServers.Size = new Size(0xbd, 0xa9);
            this.chkSQLServers.TabIndex = 1;
            this.lblSQLServers.AutoSize = true;
            this.lblSQLServers.Location = new Point(13, 13);
            this.lblSQLServers.Name = "lblSQLServers";
            this.lblSQLServers.Size = new Size(0x66, 13);
            this.lblSQLServers.TabIndex = 1;
            this.lblSQLServers.Text = "SQL Server's Found";
            this.cmdAutoLoad.Location = new Point(0xcf, 0x1d);
            this.cmdAutoLoad.Name = "cmdAutoLoad";
            this.cmdAutoLoad.Size = new Size(0x4b, 0x17);
            this.cmdAutoLoad.TabIndex = 5;
            this.cmdAutoLoad.Text = "Load";
            this.cmdAutoLoad.UseVisualStyleBackColor = true;
            this.cmdAutoLoad.Click += new EventHandler(this.cmdAutoLoad_Click);
            this.cmdClose.DialogResult = DialogResult.Cancel;
            this.cmdClose.Location = new Point(0xcf, 0x45);
            this.cmdClose.Name = "cmdClose";
            this.cmdClose.Size = new Size(0x4b, 0x17);
            this.cmdClose.TabIndex = 6;
            this.cmdClose.Text = "Close";
            this.cmdClose.UseVisualStyleBackColor = true;
            this.cmdClose.Click += new EventHandler(this.cmdClose_Click);
            this.chkSelUnSel.AutoSize = true;
            this.chkSelUnSel.Location = new Point(0xcf, 0xb5);
            this.chkSelUnSel.Name = "chkSelUnSel";
            this.chkSelUnSel.Size = new Size(0x46, 0x11);
            this.chkSelUnSel.TabIndex = 4;
            this.chkSelUnSel.Text = "Select All";
            this.chkSelUnSel.UseVisualStyleBackColor = true;
            this.chkSelUnSel.CheckedChanged += new EventHandler(this.chkSelUnSel_CheckedChanged);
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 210);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x5d, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "SQL Server Name";
            this.txtSQLServerName.Location = new Point(0x10, 0xe2);
            this.txtSQLServerName.MaxLength = 100;
            this.txtSQLServerName.Name = "txtSQLServerName";
            this.txtSQLServerName.Size = new Size(0xb8, 20);
            this.txtSQLServerName.TabIndex = 2;
            this.cmdAdd2List.Location = new Point(0xcf, 0xe2);
            this.cmdAdd2List.Name = "cmdAdd2List";
            this.cmdAdd2List.Size = new Size(0x4b, 0x17);
            this.cmdAdd2List.TabIndex = 3;
            this.cmdAdd2List.Text = "Add To List";
            this.cmdAdd2List.UseVisualStyleBackColor = true;
            this.cmdAdd2List.Click += new EventHandler(this.cmdAdd2List_Click);
            this.picDbs.Image = Manage.SQL.Login.Accounts.Properties.Resources.servicerunning;
            this.picDbs.Location = new Point(0xe8, 0x7e);
            this.picDbs.Name = "picDbs";
            this.picDbs.Size = new Size(0x10, 0x10);
            this.picDbs.SizeMode = PictureBoxSizeMode.AutoSize;
            this.picDbs.TabIndex = 0x10;
            this.picDbs.TabStop = false;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0x11f, 0x100);
            base.Controls.Add(this.picDbs);
            base.Controls.Add(this.cmdAdd2List);
            base.Controls.Add(this.txtSQLServerName);
            base.Controls.Add(this.label1);
            base.Controls.Add(this.chkSelUnSel);
            base.Controls.Add(this.cmdClose);
            base.Controls.Add(this.cmdAutoLoad);
            base.Controls.Add(this.lblSQLServers);
            base.Controls.Add(this.chkSQLServers);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "AutoLoad";
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Auto Load SQL Login Accounts";
            base.Load += new EventHandler(this.AutoLoad_Load);
            ((ISupportInitialize)(this.picDbs)).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public AutoLoad()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Forces every item to match the box's state; with an empty list neither loop runs.
        /// Checking items one by one does not change the box.
        /// </summary>
        private void chkSelUnSel_CheckedChanged(object sender, EventArgs e)
        {
            int num;
            if (this.chkSelUnSel.Checked)
            {
                for (num = 0; num < this.chkSQLServers.Items.Count; num++)
                {
                    this.chkSQLServers.SetItemChecked(num, true);
                }
            }
            else
            {
                for (num = 0; num < this.chkSQLServers.Items.Count; num++)
                {
                    this.chkSQLServers.SetItemChecked(num, false);
                }
            }
        }

        private void cmdAdd2List_Click(object sender, EventArgs e)
        {
            // Whitespace-only input counts as empty because of the Trim.
            if (this.txtSQLServerName.Text.Trim().Equals(""))
            {
                MessageBox.Show("SQL Server Name can not be empty!", "Missing Data", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                this.txtSQLServerName.Focus();
            }
            else
            {
                try
                {
                    int num;
                    // The duplicate check ignores case and surrounding spaces, so typing " srv1 "
                    // matches an existing "SRV1".
                    for (num = 0; num < this.chkSQLServers.Items.Count; num++)
                    {
                        if (this.chkSQLServers.Items[num].ToString().ToLower().Equals(this.txtSQLServerName.Text.Trim().ToLower()))
                        {
                            MessageBox.Show("SQLServer [ " + this.txtSQLServerName.Text + " ] already in list!", "Dupe Data", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            this.txtSQLServerName.Focus();
                            this.txtSQLServerName.Text = "";
                            return;
                        }
                    }
                    // New names are stored upper-cased and checked at once, so they are included
                    // in the next load. Count - 1 is the index of the item just added.
                    this.chkSQLServers.Items.Add(this.txtSQLServerName.Text.Trim().ToUpper());
                    this.chkSQLServers.SetItemChecked(this.chkSQLServers.Items.Count - 1, true);
                    this.txtSQLServerName.Text = "";
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        /// <summary>
        /// Items are added one at a time, and DoEvents lets the form repaint between them while the
        /// wait cursor is shown.
        /// </summary>
        private void AutoLoad_Load(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            NetworkManagement.Servers servers = new NetworkManagement.Servers(NetworkManagement.ServerType.SQLServer);
            foreach (string serverName in servers)
            {
                this.chkSQLServers.Items.Add(serverName);
                Application.DoEvents();
            }
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// For each checked server: insert the server, read back its id, list its databases, insert
        /// each user database, then insert each login user of that database with a generated
        /// password. Per-server failures are shown and the loop moves on.
        /// </summary>
        private void cmdAutoLoad_Click(object sender, EventArgs e)
        {
            string serverId = "";
            string databaseId = "";
            SqlParameter[] commandParameters = null;
            SqlDataReader reader = null;
            SqlDataReader reader2 = null;
            try
            {
                // Set before any work, so the flag is true even if every server fails.
                frmSQLAccount.mblnDidAutoLoad = true;
                this.Cursor = Cursors.WaitCursor;
                foreach (object server in this.chkSQLServers.CheckedItems)
                {
                    Application.DoEvents();
                    try
                    {
                        try
                        {
                            // Cleared for each server so a failed insert cannot reuse the previous
                            // server's id.
                            serverId = "";
                            commandParameters = new SqlParameter[] { new SqlParameter("@Server_Name", server.ToString()), new SqlParameter("@Server_Notes", "Added by AutoLoader.") };
                            reader = SqlHelper.ExecuteReader(this.mstrConnection, CommandType.StoredProcedure, "usp_MSLA_Ins_Server", commandParameters);
                            // The procedure returns MSLA_Server_Id in its first row. With no row,
                            // serverId stays empty and the server's databases are skipped.
                            if (reader.Read())
                            {
                                serverId = reader["MSLA_Server_Id"].ToString();
                            }
                            // Closed here because reader is reassigned to the sp_databases result
                            // below.
                            if (!reader.IsClosed)
                            {
                                reader.Close();
                            }
                            if (!serverId.Equals(""))
                            {
                                // For example, "Data Source=;Integrated Security=true" with server
                                // SRV1 becomes "Data Source=SRV1;Integrated Security=true".
                                string serverConn = this.mstrTempConn.Replace("Data Source=;", "Data Source=" + server.ToString() + ";");
                                reader = SqlHelper.ExecuteReader(serverConn, CommandType.StoredProcedure, "sp_databases");
                                while (reader.Read())
                                {
                                    string databaseName = reader["DATABASE_NAME"].ToString();
                                    // The four system databases are never registered.
                                    if ((!databaseName.Equals("master") && !databaseName.Equals("model")) && (!databaseName.Equals("msdb") && !databaseName.Equals("tempdb")))
                                    {
                                        commandParameters = new SqlParameter[] { new SqlParameter("@MSLA_Server_Id", serverId), new SqlParameter("@Database_Name", databaseName), new SqlParameter("@Database_Notes", "Added by AutoLoader.") };
                                        reader2 = SqlHelper.ExecuteReader(this.mstrConnection, CommandType.StoredProcedure, "usp_MSLA_Ins_Database", commandParameters);
                                        // With no returned id row, reader2 is closed in the else
                                        // branch and that database's users are skipped.
                                        if (reader2.Read())
                                        {
                                            databaseId = reader2["MSLA_Database_Id"].ToString();
                                            // Must close before reader2 is reassigned to the
                                            // sysusers query on the next statement.
                                            if (!reader2.IsClosed)
                                            {
                                                reader2.Close();
                                            }
                                            // The builder keeps the server and credentials from
                                            // serverConn and only swaps the catalog, e.g. Initial
                                            // Catalog=Sales.
                                            SqlConnectionStringBuilder databaseConn = new SqlConnectionStringBuilder(serverConn);
                                            databaseConn.InitialCatalog = databaseName;
                                            // Selects entries flagged as logins that have database
                                            // access, leaving out dbo.
                                            reader2 = SqlHelper.ExecuteReader(databaseConn.ConnectionString, CommandType.Text, "select [name] from sysusers where islogin=1 and hasdbaccess=1 and [name] <> 'dbo'");
                                            while (reader2.Read())
                                            {
                                                // Each account insert has its own try, so one
                                                // failure shows a message and the remaining users
                                                // are still processed.
                                                try
                                                {
                                                    // The stored password is the result of
                                                    // Crypto.Encrypt called with this server's and
                                                    // database's ids. The note tells the user to replace
                                                    // it with the real password.
                                                    commandParameters = new SqlParameter[] { new SqlParameter("@MSLA_Database_Id", databaseId), new SqlParameter("@Account_Type", "Auto Loaded"), new SqlParameter("@Login_Id", reader2["name"].ToString()), new SqlParameter("@Password", Manage.SQL.Login.Accounts.Crypto.Encrypt("PASSPHRASE_PLACEHOLDER", serverId, databaseId, "SHA1", 2, "IV_PLACEHOLDER16", 0x100)), new SqlParameter("@Account_Notes", "Added by AutoLoader.\r\nAccount password set to password...\r\nPlease change it to the correct password!") };
                                                    SqlHelper.ExecuteNonQuery(this.mstrConnection, CommandType.StoredProcedure, "usp_MSLA_Ins_Account", commandParameters);
                                                }
                                                catch (Exception exception)
                                                {
                                                    MessageBox.Show(exception.Message);
                                                }
                                            }
                                            if (!reader2.IsClosed)
                                            {
                                                reader2.Close();
                                            }
                                        }
                                        else
                                        {
                                            reader2.Close();
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            MessageBox.Show(exception.Message);
                        }
                    }
                    finally
                    {
                        // Closes whatever reader an exception left open, so the next server starts
                        // with no open result sets.
                        if ((reader != null) && !reader.IsClosed)
                        {
                            reader.Close();
                        }
                        if ((reader2 != null) && !reader2.IsClosed)
                        {
                            reader2.Close();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // After the outer catch, execution still reaches the completion message and Close
                // below.
                this.Cursor = Cursors.Default;
                MessageBox.Show(exception.Message);
            }
            // Reached after a full run and after an outer exception alike, so "Auto Load Complete"
            // appears in both cases.
            this.Cursor = Cursors.Default;
            MessageBox.Show("Auto Load Complete", "Auto Load", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            base.Close();
        }

        /// <summary>
        /// cmdClose also has DialogResult Cancel, so a modal caller sees Cancel when the dialog is
        /// closed this way.
        /// </summary>
        private void cmdClose_Click(object sender, EventArgs e)
        {
            base.Close();
        }
    }
}

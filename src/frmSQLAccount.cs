/*
 * A main window whose single button opens the AutoLoad dialog modally, after handing it two
 * connection strings read from the application configuration.
 */
namespace Manage.SQL.Login.Accounts
{
    using System;
    using System.Configuration;
    using System.Drawing;
    using System.Windows.Forms;

    public class frmSQLAccount : Form
    {
        private Button cmdAutoLoad;
        /// <summary>
        /// Set by AutoLoad once its Load has run.
        /// </summary>
        public static bool mblnDidAutoLoad;

        public frmSQLAccount()
        {
            this.cmdAutoLoad = new Button();
            this.cmdAutoLoad.Location = new Point(12, 12);
            this.cmdAutoLoad.Name = "cmdAutoLoad";
            // This is 75 by 23 pixels.
            this.cmdAutoLoad.Size = new Size(0x4b, 0x17);
            this.cmdAutoLoad.Text = "Auto Load";
            this.cmdAutoLoad.Click += new EventHandler(this.cmdAutoLoad_Click);
            base.Controls.Add(this.cmdAutoLoad);
            base.Name = "frmSQLAccount";
            this.Text = "Manage SQL Login Accounts";
        }

        private void cmdAutoLoad_Click(object sender, EventArgs e)
        {
            // ShowDialog does not dispose the form when it closes, so the using block disposes it
            // once the dialog returns.
            using (AutoLoad load = new AutoLoad())
            {
                // The indexer gives null for a connection string name that is not configured, so a
                // missing Catalogue or Servers entry throws here before the dialog opens.
                load.mstrConnection = ConfigurationManager.ConnectionStrings["Catalogue"].ConnectionString;
                load.mstrTempConn = ConfigurationManager.ConnectionStrings["Servers"].ConnectionString;
                load.ShowDialog(this);
            }
        }

        [STAThread]
        private static void Main()
        {
            Application.Run(new frmSQLAccount());
        }
    }
}

/*
 * Drives the main window and the AutoLoad dialog under xUnit, against Server instances from
 * SqlServerStandIn listening on loopback ports, and then checks what the catalogue server recorded
 * in its tables. CloseModals ties the tests together: it runs an action that blocks on a modal
 * form, closes each modal form from a timer, and returns what it saw. No Server is ever stopped,
 * so each test that starts one uses ports of its own.
 */
namespace Manage.SQL.Login.Accounts.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using SqlServerStandIn;
    using Xunit;

    public class AutoLoadTests
    {
        /// <summary>
        /// Runs action and closes each modal form (dialog or message box) that it shows; returns
        /// the caption of each, followed by the items of its lists.
        /// </summary>
        private static List<string> CloseModals(Action action)
        {
            List<string> seen = new List<string>();
            // This is the Windows Forms timer, whose Tick runs on the UI thread from the message
            // loop. The modal form's own loop keeps that loop pumping while action is blocked, so
            // the closing happens inside action. An action that shows nothing returns before any
            // tick and leaves the list empty.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // ToList takes a copy first, because closing a form removes it from
                // Application.OpenForms while the loop would still be enumerating it.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                {
                    // For example, a form captioned Auto Load SQL Login Accounts whose list holds
                    // localhost,1440 is recorded as the caption, a space and then that item.
                    seen.Add(string.Join(" ", new[] { form.Text }.Concat(form.Controls.OfType<CheckedListBox>().SelectMany(list => list.Items.Cast<string>()))));
                    form.Close();
                }
            };
            timer.Start();
            action();
            timer.Stop();
            return seen;
        }

        private static AutoLoad ShowAutoLoad()
        {
            AutoLoad autoLoad = new AutoLoad();
            autoLoad.Show();
            return autoLoad;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // The string indexer searches only the form's direct controls, so each named control
            // must sit on the form itself. A name that is not found gives null, and the failure
            // shows up later at the caller.
            return (T)form.Controls[name];
        }

        private static List<string> AddToList(AutoLoad autoLoad, string name)
        {
            Find<TextBox>(autoLoad, "txtSQLServerName").Text = name;
            return CloseModals(Find<Button>(autoLoad, "cmdAdd2List").PerformClick);
        }

        [Fact]
        public void MainWindowOpensTheDialogWithTheServersFound()
        {
            // A second listener on a port that is already in use would fail to start, so this port
            // differs from the ones the other tests use.
            new Server(new[] { "1440" });
            frmSQLAccount main = new frmSQLAccount();
            main.Show();
            List<string> dialogs = CloseModals(Find<Button>(main, "cmdAutoLoad").PerformClick);
            main.Close();
            Assert.StartsWith("Auto Load SQL Login Accounts ", Assert.Single(dialogs));
            Assert.Contains(" localhost,1440", dialogs[0]);
        }

        [Fact]
        public void AddToListRefusesEmptyAndDuplicateNamesAndChecksNewOnes()
        {
            AutoLoad autoLoad = ShowAutoLoad();
            CheckedListBox list = Find<CheckedListBox>(autoLoad, "chkSQLServers");
            int count = list.Items.Count;
            // Worked trace: blank input gets Missing Data. " db01 " is trimmed and upper-cased to
            // DB01 and appended, checked, at index count. "Db01  " normalises to the same name and
            // gets Dupe Data, after which the text box is expected to be empty and the list one
            // item longer.
            Assert.Equal(new[] { "Missing Data" }, AddToList(autoLoad, "   "));
            Assert.Empty(AddToList(autoLoad, " db01 "));
            Assert.Equal("DB01", list.Items[count]);
            Assert.True(list.GetItemChecked(count));
            Assert.Equal(new[] { "Dupe Data" }, AddToList(autoLoad, "Db01  "));
            Assert.Equal("", Find<TextBox>(autoLoad, "txtSQLServerName").Text);
            Assert.Equal(count + 1, list.Items.Count);
            autoLoad.Close();
        }

        [Fact]
        public void SelectAllChecksEveryItemAndUncheckingClearsThem()
        {
            AutoLoad autoLoad = ShowAutoLoad();
            CheckedListBox list = Find<CheckedListBox>(autoLoad, "chkSQLServers");
            list.Items.Add("A");
            list.Items.Add("B", true);
            CheckBox selectAll = Find<CheckBox>(autoLoad, "chkSelUnSel");
            selectAll.Checked = true;
            Assert.Equal(list.Items.Count, list.CheckedItems.Count);
            selectAll.Checked = false;
            Assert.Empty(list.CheckedItems);
            autoLoad.Close();
        }

        [Fact]
        public void CloseClosesTheDialog()
        {
            AutoLoad autoLoad = ShowAutoLoad();
            Find<Button>(autoLoad, "cmdClose").PerformClick();
            Assert.True(autoLoad.IsDisposed);
        }

        [Fact]
        public void LoadPutsEachCheckedServersDatabasesAndUsersInTheCatalogue()
        {
            // The server at 1443 records the inserts, the one at 1444 serves Sales with ALICE and
            // BOB and HR with CAROL, and nothing listens on 1445.
            Server catalogue = new Server(new[] { "1443", "MSLA" });
            new Server(new[] { "1444", "Sales=ALICE,BOB", "HR=CAROL" });
            // The flag is static and outlives earlier tests, so it is reset here to show that this
            // run sets it.
            frmSQLAccount.mblnDidAutoLoad = false;
            AutoLoad autoLoad = ShowAutoLoad();
            autoLoad.mstrConnection = "Data Source=localhost,1443;Initial Catalog=MSLA;User ID=msla;Password=msla;";
            autoLoad.mstrTempConn = "Data Source=;User ID=msla;Password=msla;";
            AddToList(autoLoad, "localhost,1445");
            AddToList(autoLoad, "localhost,1444");
            Assert.Equal(new[] { "", "Auto Load" }, CloseModals(Find<Button>(autoLoad, "cmdAutoLoad").PerformClick));
            Assert.True(autoLoad.IsDisposed);
            Assert.True(frmSQLAccount.mblnDidAutoLoad);
            // LOCALHOST,1445 and LOCALHOST,1444 get server ids 1 and 2, and only server 2 answers.
            // Its Sales and HR become database ids 1 and 2, and the system databases are expected
            // to be left out. Each id is the row count Server returns.
            Assert.Equal(new[] { "LOCALHOST,1445", "LOCALHOST,1444" }, catalogue.Tables["MSLA_Server"].Select(row => row["Server_Name"]));
            Assert.Equal(new[] { "2 Sales", "2 HR" }, catalogue.Tables["MSLA_Database"].Select(row => row["MSLA_Server_Id"] + " " + row["Database_Name"]));
            Assert.Equal(new[] { "1 ALICE", "1 BOB", "2 CAROL" }, catalogue.Tables["MSLA_Account"].Select(row => row["MSLA_Database_Id"] + " " + row["Login_Id"]));
            Assert.All(catalogue.Tables["MSLA_Account"], row => Assert.Equal("Auto Loaded", row["Account_Type"]));
            string[] passwords = catalogue.Tables["MSLA_Account"].Select(row => row["Password"]).ToArray();
            // The expected passwords for ALICE and CAROL differ only in the third argument, 1 and
            // 2, which match their database ids. The second argument, 2, matches the id of
            // LOCALHOST,1444, and changing it to 1 must give a different value.
            Assert.Equal(Crypto.Encrypt("PASSPHRASE_PLACEHOLDER", "2", "1", "SHA1", 2, "IV_PLACEHOLDER16", 0x100), passwords[0]);
            Assert.Equal(Crypto.Encrypt("PASSPHRASE_PLACEHOLDER", "2", "2", "SHA1", 2, "IV_PLACEHOLDER16", 0x100), passwords[2]);
            Assert.NotEqual(passwords[0], passwords[2]);
            Assert.NotEqual(Crypto.Encrypt("PASSPHRASE_PLACEHOLDER", "1", "1", "SHA1", 2, "IV_PLACEHOLDER16", 0x100), passwords[0]);
        }
    }
}

using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Npgsql;
using SpindleSSMSAddInCore;
using Ssms;
using Xunit;

namespace SpindleTests
{
    public class SpindleTests
    {
        private static string _server = ConfigurationManager.AppSettings["Server"];
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own database and
        /// folder. The "N" format has no hyphens, so the name works as an unquoted identifier.
        /// </summary>
        private string _db = "spindle_test_" + Guid.NewGuid().ToString("N");
        private string _folder = Path.GetTempPath() + Guid.NewGuid();

        private SsmsForm Start(string sql)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(_server))
            {
                con.Open();
                new NpgsqlCommand("CREATE DATABASE " + _db, con).ExecuteNonQuery();
                con.ChangeDatabase(_db);
                new NpgsqlCommand(sql, con).ExecuteNonQuery();
            }
            // Relies on the Server setting containing "=spindle" to point the form at the new
            // database.
            SsmsForm ssms = new SsmsForm(_server.Replace("=spindle", "=" + _db));
            ssms.Show();
            return ssms;
        }

        [Fact]
        public void ScriptObjectOpensTheCreateScriptOrShowsNotFound()
        {
            SsmsForm ssms = Start("CREATE TABLE customer (price numeric(9,2) NOT NULL, name varchar(50))");
            TabControl tabs = ssms.Controls.OfType<TabControl>().Single();
            ToolStripItem button = ssms.Controls.OfType<ToolStrip>().Single().Items[0];
            ((TextBox)tabs.TabPages[0].Controls[0]).AppendText("select * from customer");
            // AppendText leaves the caret at the end, so the current word is customer.
            button.PerformClick();
            // Tab 0 is the blank script opened at start. Tab 1 is the one the command created.
            Assert.Equal("CREATE TABLE \"public\".\"customer\" (\r\n    \"price\" numeric(9,2) NOT NULL,\r\n    \"name\" character varying(50) NULL\r\n)", tabs.TabPages[1].Controls[0].Text);
            ((TextBox)tabs.TabPages[1].Controls[0]).AppendText(" nosuch");
            // Not found opens no tab, so the count stays at 2 and the info form shows the message.
            button.PerformClick();
            Assert.Equal(2, tabs.TabCount);
            Assert.Equal("'nosuch' not found", Application.OpenForms.OfType<InfoShower>().Single().Controls[0].Text);
        }

        [Fact]
        public void DatabaseNodeMenuHasSpindleItems()
        {
            TreeView tree = Start("SELECT 1").Controls.OfType<TreeView>().Single();
            // Nodes are keyed by Name, which HierarchyObject sets to the database name.
            tree.SelectedNode = tree.Nodes[0].Nodes[_db];
            ToolStripMenuItem menu = (ToolStripMenuItem)((IMenuHandler)((INodeInformation)tree.SelectedNode).GetService(typeof(IMenuHandler))).GetContextMenu().Items[0];
            // The three items are Script, Deploy and Register.
            Assert.Equal(3, menu.DropDownItems.Count);
        }

        [Fact]
        public void ScriptDatabaseWritesAFolderPerKind()
        {
            // One object of each kind should give one folder per kind.
            Start("CREATE TABLE t (id int); CREATE VIEW v AS SELECT 1; CREATE FUNCTION f() RETURNS int AS 'SELECT 1' LANGUAGE sql; CREATE PROCEDURE p() AS '' LANGUAGE sql");
            Assert.Equal(4, DatabaseScripter.ScriptDatabase(_server, _db, _folder));
            Assert.Equal(new[] { "Functions", "Procedures", "Tables", "Views" }, Directory.GetDirectories(_folder).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void DeployRunsEachGoBatch()
        {
            Directory.CreateDirectory(_folder + "/Tables");
            // The GO line is lower case and padded with spaces but still splits. The view needs
            // the table from the first batch.
            File.WriteAllText(_folder + "/Tables/a.sql", "CREATE TABLE a (id int)\r\n go \r\nCREATE VIEW v AS SELECT id FROM a");
            Start("SELECT 1");
            // Returns 1 because it counts files, even though two batches ran.
            Assert.Equal(1, DatabaseScripter.DeployDatabase(_server, _db, _folder));
            // Finding v shows the second batch ran.
            Assert.NotNull(DatabaseScripter.ScriptObject(_server.Replace("=spindle", "=" + _db), "v"));
        }

        [Fact]
        public void RegisterRefusesEmptyFieldsAndUnknownKeys()
        {
            // The new folder has no settings file, so this starts unregistered.
            AddinSettings.Init(_folder);
            Assert.Equal("Enter your name and key.", RegisterForm.Register("", "ABC-123"));
            Assert.Equal("Registration failed.", RegisterForm.Register("Ann", "ABC-123"));
            // A refused key leaves the flag unset.
            Assert.False(AddinSettings.Instance.IsRegistered);
        }
    }
}

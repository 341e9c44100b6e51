/*
 * Provides the WinForms pieces the add-in shows. These are three menu entries wired to handlers
 * the caller supplies, and a borderless popup for short messages. A folder form runs a script or
 * deploy job and reports the file count it returns. A registration form records a successful
 * registration through AddinSettings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SpindleSSMSAddInCore
{
    public static class ToolStripMenuItemsFactory
    {
        /// <summary>
        /// Items keep this order, and each handler runs on its own item's Click.
        /// </summary>
        public static ToolStripItem[] GetMenuItems(EventHandler scriptDatabaseTo, EventHandler deployDatabaseFrom, EventHandler register)
        {
            return new ToolStripItem[] { new ToolStripMenuItem("Script Database To...", null, scriptDatabaseTo),
                new ToolStripMenuItem("Deploy Database From...", null, deployDatabaseFrom), new ToolStripMenuItem("Register...", null, register) };
        }
    }

    public class InfoShower : Form
    {
        public void Show(Control owner, string text)
        {
            Label label = new Label { Text = text, AutoSize = true };
            label.Click += (sender, e) => Close();
            Controls.Add(label);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ClientSize = label.PreferredSize;
            // PointToScreen(Point.Empty) gives the owner's client origin in screen coordinates,
            // which the manual start position needs.
            Location = owner.PointToScreen(Point.Empty);
            Show(owner);
        }
    }

    public class ScriptForm : Form
    {
        private TextBox _folder = new TextBox { Bounds = new Rectangle(10, 10, 310, 24) };

        /// <summary>
        /// Binds the shared folder layout to ScriptDatabase for one database; DeployForm reuses it
        /// with DeployDatabase.
        /// </summary>
        public ScriptForm(string dbName, string connStr) : this("Script", folder => DatabaseScripter.ScriptDatabase(connStr, dbName, folder))
        {
        }

        /// <summary>
        /// run receives the trimmed folder path and returns the number of files handled, which is
        /// shown to the user.
        /// </summary>
        protected ScriptForm(string action, Func<string, int> run)
        {
            ClientSize = new Size(420, 72);
            Button browse = new Button { Text = "Browse...", Bounds = new Rectangle(330, 8, 80, 26) };
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            // Cancelling the dialog keeps whatever text was already there.
            browse.Click += (sender, e) => _folder.Text = dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : _folder.Text;
            Button button = new Button { Text = action, Bounds = new Rectangle(330, 38, 80, 26) };
            button.Click += (sender, e) =>
            {
                try
                {
                    // An empty folder is refused before run is called; a job returning 12 shows
                    // "12 files done.". Any exception from run, such as a failed connection or an
                    // SQL error, is shown as its message rather than escaping the click handler.
                    MessageBox.Show(_folder.Text.Trim() == "" ? "Choose a folder." : run(_folder.Text.Trim()) + " files done.");
                }
                catch (Exception er)
                {
                    MessageBox.Show(er.Message);
                }
            };
            Controls.AddRange(new Control[] { _folder, browse, button });
        }
    }

    public class DeployForm : ScriptForm
    {
        public DeployForm(string dbName, string connStr) : base("Deploy", folder => DatabaseScripter.DeployDatabase(connStr, dbName, folder))
        {
        }
    }

    public class RegisterForm : Form
    {
        private TextBox _name = new TextBox { Bounds = new Rectangle(60, 10, 250, 24) };
        private TextBox _key = new TextBox { Bounds = new Rectangle(60, 40, 250, 24) };

        public RegisterForm()
        {
            ClientSize = new Size(320, 104);
            Button register = new Button { Text = "Register", Bounds = new Rectangle(230, 70, 80, 26) };
            // Register returns null only on success, so "Registered." appears only then; otherwise
            // its error text is shown.
            register.Click += (sender, e) => MessageBox.Show(Register(_name.Text.Trim(), _key.Text.Trim()) ?? "Registered.");
            Controls.AddRange(new Control[] { new Label { Text = "Name", Bounds = new Rectangle(10, 13, 50, 20) }, _name,
                new Label { Text = "Key", Bounds = new Rectangle(10, 43, 50, 20) }, _key, register });
        }

        /// <summary>
        /// Checks run in order: blank fields first, then the server call. Only after the server
        /// accepts is the flag set and written to settings.xml, which needs AddinSettings.Init to
        /// have run.
        /// </summary>
        public static string Register(string name, string key)
        {
            if (name == "" || key == "")
            {
                return "Enter your name and key.";
            }
            if (!RegistrationServer.Register(name, key))
            {
                return "Registration failed.";
            }
            AddinSettings.Instance.IsRegistered = true;
            AddinSettings.Instance.Save();
            return null;
        }
    }
}

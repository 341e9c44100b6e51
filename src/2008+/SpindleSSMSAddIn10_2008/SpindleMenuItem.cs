/*
 * Adds a "SPINDLE Scripting Tools" entry to Object Explorer's database context menu, whose submenu
 * opens script, deploy and registration dialogs modally. Parent is set when Connect injects the
 * item and supplies the database name and connection string.
 */
using System;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System.Windows.Forms;
using SpindleSSMSAddInCore;
using Microsoft.SqlServer.Management.Smo;


namespace SpindleSSMSAddIn10_2008
{
    class SpindleMenuItem : ToolsMenuItemBase, IWinformsMenuHandler
    {
        public SpindleMenuItem()
        {
            Text = "SPINDLE Scripting Tools";
        }

        /// <summary>
        /// Does nothing; the work happens through the submenu items from GetMenuItems.
        /// </summary>
        protected override void Invoke()
        {
            
        }

        /// <summary>
        /// The copy has no Parent, so its handlers depend on it being set again.
        /// </summary>
        public override object Clone()
        {
            return new SpindleMenuItem();
        }

        public ToolStripItem[] GetMenuItems()
        {
            return ToolStripMenuItemsFactory.GetMenuItems(ScriptDatabaseTo, DeployDatabaseFrom, RegisterSpindle);
        }

        private void ScriptDatabaseTo(object sender, EventArgs e)
        {
            // Parent is the database node, so its Name is the database name.
            string dbName = Parent.Name;
            string connStr = Parent.Connection.ConnectionString;
            ScriptForm frm = new ScriptForm(dbName, connStr);
            frm.ShowDialog();
            frm = null;
        }

        private void DeployDatabaseFrom(object sender, EventArgs e)
        {
            string dbName = Parent.Name;
            string connStr = Parent.Connection.ConnectionString;
            DeployForm frm = new DeployForm(dbName, connStr);
            frm.ShowDialog();
            frm = null;
        }

        private void RegisterSpindle(object sender, EventArgs e)
        {
            // Registration form opens only while unregistered; otherwise the click does nothing.
            if (!AddinSettings.Instance.IsRegistered)
            {
                RegisterForm frm = new RegisterForm();
                frm.ShowDialog();
                frm = null;
            }
        }
    }
}

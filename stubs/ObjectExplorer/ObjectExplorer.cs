// Stands in for the add-in API of SQL Server Management Studio 2008.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.SqlServer.Management.Smo.RegSvrEnum
{
    public class UIConnectionInfo
    {
        public string ConnectionString { get; set; }
    }

    public class UIConnectionGroupInfo : List<UIConnectionInfo>
    {
    }
}

namespace Microsoft.SqlServer.Management.UI.ConnectionDlg
{
    public class UIConnectionInfoUtil
    {
        public static UIConnectionInfoUtil GetServerType(UIConnectionInfo ci) => new UIConnectionInfoUtil();

        public IDbConnection GetConnectionObject(UIConnectionInfo ci)
        {
            IDbConnection con = System.Data.Common.DbProviderFactories.GetFactory(System.Configuration.ConfigurationManager.AppSettings["SpindleDbProvider"] ?? "System.Data.SqlClient").CreateConnection();
            con.ConnectionString = ci.ConnectionString;
            return con;
        }
    }
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration.Editors
{
    public static class ServiceCache
    {
        public static object ExtensibilityModel { get; set; }
        public static IServiceProvider ServiceProvider { get; set; }
        public static IScriptFactory ScriptFactory { get; set; }
        public static IVsExternalFilesManager VsExternalFilesManager { get; set; }
        public static IVsMonitorSelection VSMonitorSelection { get; set; }
    }

    public static class VSITEMID_CONST
    {
        public const uint VSITEMID_ROOT = 0xFFFFFFFE;
    }

    public enum ScriptType { Sql }

    public class CurrentlyActiveWndConnectionInfo
    {
        public UIConnectionInfo UIConnectionInfo { get; set; }
        public UIConnectionGroupInfo UIConnectionGroupInfo { get; set; }
    }

    public interface IScriptFactory
    {
        CurrentlyActiveWndConnectionInfo CurrentlyActiveWndConnectionInfo { get; }
        void CreateNewBlankScript(ScriptType scriptType, UIConnectionGroupInfo group, IDbConnection connection);
    }
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer
{
    public interface IObjectExplorerService
    {
        void GetSelectedNodes(out int arraySize, out INodeInformation[] nodes);
    }

    public interface IObjectExplorerEventProvider
    {
        event EventHandler SelectionChanged;
    }

    public interface INodeInformation : IServiceProvider
    {
        string Name { get; }
        string UrnPath { get; }
        UIConnectionInfo Connection { get; }
    }

    public interface IMenuHandler
    {
        ContextMenuStrip GetContextMenu();
    }

    public interface IWinformsMenuHandler
    {
        ToolStripItem[] GetMenuItems();
    }

    public abstract class ToolsMenuItemBase
    {
        public string Text { get; set; }
        public INodeInformation Parent { get; set; }

        protected abstract void Invoke();

        public abstract object Clone();
    }

    public class DefaultMenuHandler : IMenuHandler
    {
        private ArrayList menuItemsInOrder = new ArrayList();

        public ContextMenuStrip GetContextMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (ToolsMenuItemBase item in menuItemsInOrder)
            {
                menu.Items.Add(new ToolStripMenuItem(item.Text, null, ((IWinformsMenuHandler)item).GetMenuItems()));
            }
            return menu;
        }
    }

    public class HierarchyObject : TreeNode, INodeInformation
    {
        private DefaultMenuHandler _menuHandler = new DefaultMenuHandler();

        public HierarchyObject(string name, string urnPath, UIConnectionInfo connection) : base(name)
        {
            Name = name;
            UrnPath = urnPath;
            Connection = connection;
        }

        public string UrnPath { get; }
        public UIConnectionInfo Connection { get; }

        public object GetService(Type serviceType) => serviceType == typeof(IMenuHandler) ? _menuHandler : null;
    }
}

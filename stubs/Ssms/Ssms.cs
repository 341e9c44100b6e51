// Stands in for SQL Server Management Studio 2008: the window that loads the add-in.
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EnvDTE;
using Extensibility;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.SqlServer.Management.UI.ConnectionDlg;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.VisualStudio.Shell.Interop;
using SpindleSSMSAddIn10_2008;

namespace Ssms
{
    public class SsmsForm : Form, IServiceProvider, IScriptFactory, IObjectExplorerService, IObjectExplorerEventProvider
    {
        private TreeView _tree = new TreeView { Dock = DockStyle.Left };
        private TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private Connect _addIn = new Connect();

        public SsmsForm(string connectionString)
        {
            SetBounds(0, 0, 900, 600);
            Controls.AddRange(new Control[] { _tabs, _tree, new ToolStrip { Text = "SQL Editor" } });
            UIConnectionInfo server = new UIConnectionInfo { ConnectionString = connectionString };
            using (DbConnection con = (DbConnection)UIConnectionInfoUtil.GetServerType(server).GetConnectionObject(server))
            {
                CreateNewBlankScript(ScriptType.Sql, new UIConnectionGroupInfo { server }, con);
                con.Open();
                _tree.Nodes.Add(new HierarchyObject(con.DataSource, "Server", server));
                _tree.Nodes[0].Nodes.AddRange(con.GetSchema("Databases").Rows.Cast<DataRow>().Select(row => new HierarchyObject((string)row["database_name"], "Server/Database", server)).ToArray());
            }
            _tree.AfterSelect += (sender, e) => SelectionChanged?.Invoke(this, e);
            _tree.NodeMouseClick += (sender, e) =>
            {
                _tree.SelectedNode = e.Node;
                if (e.Button == MouseButtons.Right)
                {
                    ((IMenuHandler)((HierarchyObject)e.Node).GetService(typeof(IMenuHandler))).GetContextMenu().Show(_tree, e.Location);
                }
            };
            object dte = Forwarder.Wrap(this);
            ServiceCache.ExtensibilityModel = dte;
            ServiceCache.ServiceProvider = this;
            ServiceCache.ScriptFactory = this;
            ServiceCache.VsExternalFilesManager = (IVsExternalFilesManager)dte;
            ServiceCache.VSMonitorSelection = (IVsMonitorSelection)dte;
            Array custom = null;
            _addIn.OnConnection(dte, ext_ConnectMode.ext_cm_Startup, dte, ref custom);
        }

        public event EventHandler SelectionChanged;

        public object ActiveDocument => _tabs.SelectedTab.Tag;
        public object Commands => this;
        public object CommandBars => Controls.OfType<ToolStrip>().ToDictionary(bar => (object)bar.Text);
        public string ProgID => "SpindleSSMSAddIn10_2008.Connect";
        public CurrentlyActiveWndConnectionInfo CurrentlyActiveWndConnectionInfo { get; private set; }

        [STAThread]
        public static void Main()
        {
            Application.Run(new SsmsForm(System.Configuration.ConfigurationManager.AppSettings["Server"]));
        }

        /// <summary>
        /// Returns the form itself for every service type, whereas the IServiceProvider contract
        /// gives null for a service it doesn't offer.
        /// </summary>
        object IServiceProvider.GetService(Type serviceType) => this;

        public void GetSelectedNodes(out int arraySize, out INodeInformation[] nodes)
        {
            nodes = new INodeInformation[] { (HierarchyObject)_tree.SelectedNode };
            arraySize = _tree.SelectedNode == null ? 0 : 1;
        }

        public void CreateNewBlankScript(ScriptType scriptType, UIConnectionGroupInfo group, IDbConnection connection)
        {
            GenerateUniqueItemName(0, "", "", out string name);
            TextBox editor = new TextBox { Multiline = true, Dock = DockStyle.Fill };
            CurrentlyActiveWndConnectionInfo = new CurrentlyActiveWndConnectionInfo { UIConnectionInfo = new UIConnectionInfo { ConnectionString = connection.ConnectionString }, UIConnectionGroupInfo = group };
            TabPage page = new TabPage(name) { Tag = new Editor { m_Editor = editor }, Controls = { editor } };
            _tabs.TabPages.Add(page);
            _tabs.SelectedTab = page;
        }

        public object AddNamedCommand2(object addIn, string name, string buttonText, string toolTip, bool msoButton, object bitmap, ref object[] contextGuids, int status, int style, object controlType)
        {
            object variant = null;
            bool handled = false;
            vsCommandStatus state = 0;
            CommandButton button = new CommandButton { Name = ProgID + "." + name, Text = buttonText, ToolTipText = toolTip };
            button.Click += (sender, e) => _addIn.Exec(button.Name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variant, ref variant, ref handled);
            _addIn.QueryStatus(button.Name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref state, ref variant);
            button.Enabled = state.HasFlag(vsCommandStatus.vsCommandStatusEnabled);
            return button;
        }

        public int GetExternalFilesProject(out object project)
        {
            project = Forwarder.Wrap(this);
            return 0;
        }

        public int GenerateUniqueItemName(uint itemId, string extension, string suggestedRoot, out string itemName)
        {
            // itemId, extension and suggestedRoot are ignored; with two tabs open this gives
            // SQLQuery3.sql.
            itemName = "SQLQuery" + (_tabs.TabCount + 1) + ".sql";
            return 0;
        }

        public int GetCurrentElementValue(uint elementId, out object value)
        {
            value = Forwarder.Wrap(ActiveDocument);
            return 0;
        }
    }

    // A named command and its button
    internal class CommandButton : ToolStripButton
    {
        public object AddControl(object owner, int position)
        {
            ((ToolStrip)((Forwarder)RemotingServices.GetRealProxy(owner)).Target).Items.Insert(position - 1, this);
            return this;
        }
    }

    // A query window's Document, TextSelection, IVsWindowFrame and caret points
    internal class Editor
    {
        internal TextBox m_Editor;

        public object Selection => this;
        public object ActivePoint => this;
        public string Text => m_Editor.SelectedText;

        public int GetProperty(int propertyId, out object value)
        {
            // Any property id yields this same Editor, unlike IVsWindowFrame, which returns the
            // requested property.
            value = this;
            return 0;
        }

        public object CreateEditPoint() => this;

        public void Insert(string text, int flags) => m_Editor.SelectedText = text;

        /// <summary>
        /// Ignores both arguments and only collapses the selection at its start, unlike DTE, which
        /// moves to the given point.
        /// </summary>
        public void MoveToPoint(object point, bool extend) => m_Editor.SelectionLength = 0;

        /// <summary>
        /// count is ignored: this moves to the start of the word before the caret.
        /// </summary>
        public void WordLeft(int count) => m_Editor.Select(Regex.Match(m_Editor.Text.Substring(0, m_Editor.SelectionStart), @"\w*$").Index, 0);

        /// <summary>
        /// extend and count are ignored: this always selects the word characters right of the
        /// caret.
        /// </summary>
        public void WordRight(bool extend, int count) => m_Editor.SelectionLength = Regex.Match(m_Editor.Text.Substring(m_Editor.SelectionStart), @"^\w*").Length;
    }

    // Hands an interface call on to the target's member of that name
    internal class Forwarder : RealProxy, IRemotingTypeInfo
    {
        public object Target { get; }

        private Forwarder(object target) : base(typeof(MarshalByRefObject))
        {
            Target = target;
        }

        public string TypeName { get; set; }

        public static object Wrap(object target) => new Forwarder(target).GetTransparentProxy();

        public bool CanCastTo(Type fromType, object o) => true;

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            object[] args = call.Args;
            object result = Target.GetType().GetMethod(call.MethodName).Invoke(Target, args);
            return new ReturnMessage(result == null || result is string || result is ValueType ? result : Wrap(result), args, args.Length, call.LogicalCallContext, call);
        }
    }
}

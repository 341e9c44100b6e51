/*
 * Hooks a set of scripting commands into SQL Server Management Studio. OnConnection takes the
 * host's DTE object from ServiceCache and wraps it in an AddIn10Wrapper, which gives the shared
 * command classes access to the active query window and its connection. It then initializes
 * settings, registers one named command per SpindleCommand on that command's bar, and subscribes
 * by reflection to Object Explorer's SelectionChanged event. Each selection change runs
 * CreateMenuHandler, which injects a SpindleMenuItem into the context menu of a selected database
 * node. Exec and QueryStatus match incoming names against ProgID plus "." plus the command name.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.Shell.Interop;
using SpindleSSMSAddInCore;
using System.Linq;
using System.IO;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.SqlServer.Management.UI.ConnectionDlg;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using System.Runtime.InteropServices;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System.Data.SqlClient;
using System.Linq.Expressions;


namespace SpindleSSMSAddIn10_2008
{
    /// <summary>
    /// Adapts an EnvDTE Document for the shared commands; every member works on the document's
    /// current TextSelection, so results depend on where the caret and selection are at call time.
    /// </summary>
    internal class AddIn10DocumentWrapper : IDocumentWrapper
    {
        private Document _doc;

        public AddIn10DocumentWrapper(Document doc)
        {
            _doc = doc;
        }

        public string Text
        {
            get 
            {
                // Returns only the selected text, not the whole document; an empty selection gives
                // an empty string.
                TextSelection sel = (TextSelection)_doc.Selection;
                return sel.Text;
            }
            set
            {
                TextSelection sel = (TextSelection)_doc.Selection;
                // Inserts at the selection and collapses it to the end of the new text, so the
                // caret ends after what was written.
                sel.Insert(value, (int)vsInsertFlags.vsInsertFlagsCollapseToEnd);
            }
        }

        public string CurrentWord
        {
            get 
            {
                TextSelection sel = (TextSelection)_doc.Selection;
                string word = sel.Text;
                // With nothing selected, the word at the caret is selected first, so reading this
                // property changes the visible selection.
                if (string.IsNullOrEmpty(word))
                {
                    SelectCurrentWord();
                    word = sel.Text;
                }
                return word;
            }
        }

        /// <summary>
        /// Uses a separate EditPoint to find the word start without disturbing the selection, moves
        /// the selection there, then extends it right by one word; with the caret inside "orders",
        /// the whole word ends up selected.
        /// </summary>
        internal void SelectCurrentWord()
        {
            TextSelection sel = (TextSelection)_doc.Selection;
            VirtualPoint ap = sel.ActivePoint;
            EditPoint ep = ap.CreateEditPoint();
            ep.WordLeft();
            sel.MoveToPoint(ep);
            sel.WordRight(true, 1);
        }
    }

    /// <summary>
    /// Exposes the host to the shared commands: new and active query documents, the active window's
    /// connection string, and an info popup over the editor.
    /// </summary>
    internal class AddIn10Wrapper : IAddInWrapper
    {
        private DTE2 _dte;
        private IWin32Window _parent;
        private ToolTip _tt;

        public AddIn10Wrapper(DTE2 dte, IWin32Window parentWindow)
        {
            _dte = dte;
            _parent = parentWindow;
        }

        /// <summary>
        /// Failing HRESULTs from the external-files project become exceptions before any script is
        /// created. A new blank SQL script is then opened on the active window's connection.
        /// </summary>
        public IDocumentWrapper CreateDocument()
        {
            IVsProject prj;
            int hr = ServiceCache.VsExternalFilesManager.GetExternalFilesProject(out prj);
            Marshal.ThrowExceptionForHR(hr);
            string name;
            hr = prj.GenerateUniqueItemName(VSITEMID_CONST.VSITEMID_ROOT, string.Empty, string.Empty, out name);
            Marshal.ThrowExceptionForHR(hr); 

            IScriptFactory factory = ServiceCache.ScriptFactory;
            UIConnectionInfo ci = factory.CurrentlyActiveWndConnectionInfo.UIConnectionInfo;
            IDbConnection connection = UIConnectionInfoUtil.GetServerType(ci).GetConnectionObject(ci);
            factory.CreateNewBlankScript(ScriptType.Sql, factory.CurrentlyActiveWndConnectionInfo.UIConnectionGroupInfo, connection);
            
            // Works only because CreateNewBlankScript makes the new script the active document;
            // calling this earlier would wrap the previous window.
            return CurrentDocument();
        }

        public IDocumentWrapper CurrentDocument()
        {
            return new AddIn10DocumentWrapper(_dte.ActiveDocument);
        }

        /// <summary>
        /// Recomputed from the active query window on every read, so it follows whichever window
        /// has focus.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                IScriptFactory factory = ServiceCache.ScriptFactory;
                UIConnectionInfo ci = factory.CurrentlyActiveWndConnectionInfo.UIConnectionInfo;
                IDbConnection con = UIConnectionInfoUtil.GetServerType(ci).GetConnectionObject(ci);
                return con.ConnectionString;
            }
        }

        /// <summary>
        /// Resolves the current window frame, takes its document view, reads that view's private
        /// m_Editor field by reflection and shows the InfoShower over that control; a view without
        /// that field makes the cast or GetValue throw.
        /// </summary>
        public void ShowInfo(string text)
        {
            object o = null;
            ServiceCache.VSMonitorSelection.GetCurrentElementValue(1, out o);
            Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame window = (Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame)o;

            object oparent;
            window.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out oparent);

            FieldInfo fi = oparent.GetType().GetField("m_Editor", BindingFlags.NonPublic | BindingFlags.Instance);
            Control c = (Control)fi.GetValue(oparent);

            InfoShower frm = new InfoShower();
            frm.Show(c, text);
        }

        public string AppName
        {
            // Also names the settings subfolder created in OnConnection.
            get { return "SpindleSSMSAddIn10_2008"; }
        }
    }

	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	public class Connect : IDTExtensibility2, IDTCommandTarget, IWin32Window
	{
        private Regex _dbRegex = new Regex(@"^Server\[[^\]]*\]/Database\[[^\]]*\]$");
        private HierarchyObject _dbMenu = null;
        
		/// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
		public Connect()
		{
        }

		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
            // Any failure during setup is reported in a message box instead of reaching the host.
            try
            {
                _addInInstance = (AddIn)addInInst;
                _applicationObject = (DTE2)ServiceCache.ExtensibilityModel;
                _addinwrapper = new AddIn10Wrapper(_applicationObject, this);
                // Settings live under CommonApplicationData\Spindle\SpindleSSMSAddIn10_2008.
                AddinSettings.Init(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Spindle"), _addinwrapper.AppName));

                if (ServiceCache.ServiceProvider != null)
                {
                    IObjectExplorerService os = (IObjectExplorerService)ServiceCache.ServiceProvider.GetService(typeof(IObjectExplorerService));

                    if (os != null)
                    {
                        Type osType = os.GetType();
                        // The event is looked up by interface name on the runtime type; if that
                        // interface is absent no handler is attached, but the commands are still
                        // registered below.
                        Type osInterface = osType.GetInterface("IObjectExplorerEventProvider");
                        if (osInterface != null)
                        {
                            EventInfo ei = osInterface.GetEvent("SelectionChanged");

                            // The lambda ignores both arguments; CreateDelegate binds its target
                            // and method to the event's own handler type, which needs a signature
                            // compatible with (object, object).
                            Action<object, object> act = (object sender, object e) =>
                            {
                                CreateMenuHandler();
                            };

                            ei.AddEventHandler(os, Delegate.CreateDelegate(ei.EventHandlerType, act.Target, act.Method));
                        }

                        CreateSingleScripterMenuItem();
                    }
                }
            }
            catch (Exception er)
            {
                MessageBox.Show(er.Message);
            }
		}

        /// <summary>
        /// Runs on every Object Explorer selection change and acts only when the first selected
        /// node is a database (UrnPath "Server/Database"). It reads the private menuItemsInOrder
        /// list of the node's DefaultMenuHandler and appends a SpindleMenuItem.
        /// </summary>
        private static void CreateMenuHandler()
        {
            INodeInformation[] nodes;
            int nSelNodes = 0;
            IObjectExplorerService os = (IObjectExplorerService)ServiceCache.ServiceProvider.GetService(typeof(IObjectExplorerService));
            os.GetSelectedNodes(out nSelNodes, out nodes);
            // With several nodes selected only the first counts; with none, nothing happens.
            INodeInformation ni = nSelNodes > 0 ? nodes[0] : null;
            if (ni != null && ni.UrnPath == "Server/Database")
            {
                try
                {
                    SpindleMenuItem handler = new SpindleMenuItem();
                    object oIMenuHandler = ni.GetService(typeof(IMenuHandler));
                    Assembly oMenuHandlerAssembly = Assembly.Load("ObjectExplorer");
                    Type oMenuHandleType = oMenuHandlerAssembly.GetType("Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer.DefaultMenuHandler");
                    FieldInfo fi = oMenuHandleType.GetField("menuItemsInOrder", BindingFlags.NonPublic | BindingFlags.Instance);
                    ArrayList al = (ArrayList)fi.GetValue(oIMenuHandler);
                    // Checked by exact type, so repeated selections of the same node never add a
                    // second entry; Parent is set only on the item that was added.
                    if (!al.ToArray().Any(e => e.GetType() == handler.GetType()))
                    {
                        al.Add(handler);
                        handler.Parent = ni;
                    }
                }
                catch (Exception er)
                {
                    MessageBox.Show(er.Message);
                }
            }
        }

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
            // Detaches the handler recorded in ei and del from objectExplorerContext when one is
            // recorded, then drops every reference.
            _dbMenu = null;
            if (ei != null)
            {
                ei.RemoveEventHandler(objectExplorerContext, del);
            }
            ei = null;
            objectExplorerContext = null;
            del = null;
		}

		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification that the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref Array custom)
		{
		}

		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
		}

		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{
		}

        /// <summary>
        /// Acts only on default execution; the first command whose full name matches runs with the
        /// wrapper. Handled is set true even when the command throws, since its error has already
        /// been shown.
        /// </summary>
        public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool Handled)
        {
            Handled = false;
            if (ExecuteOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {
                foreach (SpindleCommand cmd in SpindleCommandsFactory.Commands)
                {
                    if (CmdName == _addInInstance.ProgID + "." + cmd.Name)
                    {
                        try
                        {
                            cmd.Exec(_addinwrapper);
                        }
                        catch (Exception er)
                        {
                            MessageBox.Show(er.Message);
                        }
                        Handled = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Marks any of this add-in's commands as supported and enabled, only for queries that want
        /// no text; other names leave StatusOption untouched.
        /// </summary>
        public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText)
        {
            if (NeededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
            {
                foreach (SpindleCommand cmd in SpindleCommandsFactory.Commands)
                {
                    if (CmdName == _addInInstance.ProgID + "." + cmd.Name)
                    {
                        StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Handler, event and event source kept for unsubscribing in OnDisconnection.
        /// </summary>
        private Delegate del;
        private EventInfo ei;
        private object objectExplorerContext;
        private DTE2 _applicationObject;
        private AddIn _addInInstance;
        private IAddInWrapper _addinwrapper;

        /// <summary>
        /// For each command, an existing command of the same name is deleted first, so
        /// AddNamedCommand2 does not collide with one already registered. Only ArgumentException is
        /// caught here; other errors reach OnConnection's handler.
        /// </summary>
        private void CreateSingleScripterMenuItem()
        {
            try
            {
                Commands2 commands = (Commands2)_applicationObject.Commands;

                object[] contextGUIDS = new object[] { };
                foreach (SpindleCommand cmd in SpindleCommandsFactory.Commands)
                {
                    CommandBar oExtSubmenu = ((CommandBars)_applicationObject.CommandBars)[cmd.CommandBar];
                    Command command = null;
                    try
                    {
                        // Item throws when the command does not exist, which is treated the same
                        // as null.
                        command = commands.Item(_addInInstance.ProgID + "." + cmd.Name);
                    }
                    catch (Exception) { }

                    if (command != null)
                    {
                        command.Delete();
                    }
                    command = commands.AddNamedCommand2(_addInInstance, cmd.Name,
                        cmd.ButtonText, cmd.ToolTip, true, 59, ref contextGUIDS, (int)vsCommandStatus.vsCommandStatusSupported | (int)vsCommandStatus.vsCommandStatusEnabled,
                        (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
                    // Position 1 places the button first on the command's bar.
                    command.AddControl(oExtSubmenu, 1);
                }
            }
            catch (ArgumentException ae)
            {
                MessageBox.Show("ArgumentException " + ae.Message + ae.StackTrace);
            }
        }

        /// <summary>
        /// Lets Connect serve as the parent window passed to AddIn10Wrapper, using the host main
        /// window handle.
        /// </summary>
        public IntPtr Handle 
        {
            get
            {
                return _applicationObject.MainWindow.HWnd;
            }
        }
    }
}

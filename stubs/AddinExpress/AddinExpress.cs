/*
 * Stand-in for Add-in Express (AddinExpress.MSO and AddinExpress.OL), which needs Office on Windows.
 * It holds just the members that MelleMex and the host example call. The host connects a module to
 * the Outlook stand-in as Office connects a COM add-in (OnConnection, OnStartupComplete,
 * OnBeginShutdown); the module's ADXOutlookAppEvents are then wired to the application's events and
 * its forms manager shows the enabled explorer form regions. An exception from an add-in's event
 * handler is written to standard error, not thrown into the host. ADXRegister and ADXUnregister
 * keep the registered add-ins in a per-user file, the registry's part, which the host reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public enum ADXOfficeHostApp { ohaOutlook }
    public enum ADXOlDefaultFolders { olFolderSentMail = 5, olFolderInbox = 6 }

    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXSendMessage_EventHandler(object sender, ADXSendMessageEventArgs e);
    public delegate void ADXOlItemSend_EventHandler(object sender, ADXOlItemSendEventArgs e);
    public delegate void ADXOlNewMailEx_EventHandler(object sender, string entryIDCollection);
    public delegate void ADXOlSyncObjectEnd_EventHandler(object sender, object syncObject);

    public class ADXSendMessageEventArgs : EventArgs
    {
        public int Message;
    }

    public class ADXOlItemSendEventArgs : EventArgs
    {
        public object Item;
    }

    public class ADXAddinModule : Component
    {
        public static ADXAddinModule CurrentInstance;
        public object HostApplication;
        public string AddinName;
        public ADXOfficeHostApp SupportedApps;

        public event ADXEvents_EventHandler AddinStartupComplete;
        public event ADXEvents_EventHandler AddinBeginShutdown;
        public event ADXSendMessage_EventHandler OnSendMessage;

        public virtual IContainer GetContainer() { return null; }
        public virtual void UninstallControls() { }

        // Raised at once here; Add-in Express posts it to its own window first.
        public void SendMessage(int message, IntPtr wParam, IntPtr lParam)
        {
            ADXSendMessageEventArgs e = new ADXSendMessageEventArgs();
            e.Message = message;
            Raise(OnSendMessage, this, e);
        }

        public static string RegistrationFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AddinExpress", "addins.txt"); }
        }

        // One line an add-in: its module's type name, '|', the path of its assembly.
        public static void ADXRegister(Type t)
        {
            ADXUnregister(t);
            File.AppendAllText(RegistrationFile, t.FullName + "|" + t.Assembly.Location + Environment.NewLine);
        }

        public static void ADXUnregister(Type t)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RegistrationFile));
            List<string> lines = new List<string>(File.Exists(RegistrationFile) ? File.ReadAllLines(RegistrationFile) : new string[0]);
            lines.RemoveAll(l => l.StartsWith(t.FullName + "|"));
            File.WriteAllLines(RegistrationFile, lines);
        }

        public void OnConnection(object application)
        {
            HostApplication = application;
            CurrentInstance = this;
            foreach (IComponent component in GetContainer().Components)
            {
                if (component is ADXOutlookAppEvents)
                    ((ADXOutlookAppEvents)component).Connect((Outlook.Application)application);
                if (component is AddinExpress.OL.ADXOlFormsManager)
                    ((AddinExpress.OL.ADXOlFormsManager)component).ShowExplorerForms();
            }
        }

        public void OnStartupComplete() { Raise(AddinStartupComplete, this, EventArgs.Empty); }
        public void OnBeginShutdown() { Raise(AddinBeginShutdown, this, EventArgs.Empty); }

        internal static void Raise(Delegate handler, params object[] args)
        {
            try
            {
                if (handler != null) handler.DynamicInvoke(args);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }
    }

    public class ADXOutlookAppEvents : Component
    {
        public event ADXOlItemSend_EventHandler ItemSend;
        public event ADXOlNewMailEx_EventHandler NewMailEx;
        public event ADXOlSyncObjectEnd_EventHandler SyncEnd;

        public ADXOutlookAppEvents(IContainer container) { container.Add(this); }

        internal void Connect(Outlook.Application application)
        {
            application.ItemSend += delegate(object item, ref bool cancel)
            {
                ADXOlItemSendEventArgs e = new ADXOlItemSendEventArgs();
                e.Item = item;
                ADXAddinModule.Raise(ItemSend, this, e);
            };
            application.NewMailEx += delegate(string ids) { ADXAddinModule.Raise(NewMailEx, this, ids); };
            application.SyncEnd += delegate { ADXAddinModule.Raise(SyncEnd, this, null); };
        }
    }

    /// <summary>
    /// Connects to the items of one of Outlook's default folders.
    /// </summary>
    public class ADXOutlookItemsEvents : IDisposable
    {
        private ADXAddinModule module;
        private Outlook.MAPIFolder folder;

        public ADXOutlookItemsEvents(ADXAddinModule module) { this.module = module; }

        public void ConnectTo(ADXOlDefaultFolders folderType, bool eventsOfItems)
        {
            // In this stub, ConnectTo only looks the folder up and ignores eventsOfItems, so no
            // item event is ever raised. Add-in Express's class, once connected, raises the
            // folder's item events, such as an item being added.
            folder = ((Outlook._Application)module.HostApplication).GetNamespace("MAPI").GetDefaultFolder((Outlook.OlDefaultFolders)folderType);
        }

        public void RemoveConnection() { folder = null; }
        public void Dispose() { RemoveConnection(); }
    }
}

namespace AddinExpress.OL
{
    using AddinExpress.MSO;

    public enum ADXOlCachingStrategy { OnePerItemAndLayout }
    public enum ADXOlExplorerItemTypes { MailItem }
    public enum ADXOlExplorerLayout { Unknown, FormRegion }
    public enum ADXOlInspectorItemTypes { MailReadAfterSend }
    public enum ADXOlInspectorLayout { FormRegion }
    public enum ADXOlInspectorMode { New }

    public class ADXOlForm : Form
    {
        public object ExplorerObj;
        public object OutlookItem;
        public bool Active;
        public event EventHandler ADXSelectionChange;

        internal void SelectionChanged(object item)
        {
            OutlookItem = item;
            ADXAddinModule.Raise(ADXSelectionChange, this, EventArgs.Empty);
        }
    }

    public class ADXOlFormsCollectionItem : Component
    {
        internal List<ADXOlForm> forms = new List<ADXOlForm>();

        public ADXOlFormsCollectionItem(IContainer container) { container.Add(this); }

        public ADXOlCachingStrategy Cached;
        public ADXOlExplorerItemTypes ExplorerItemTypes;
        public ADXOlExplorerLayout ExplorerLayout;
        public string FormClassName;
        public ADXOlInspectorItemTypes InspectorItemTypes;
        public ADXOlInspectorLayout InspectorLayout;
        public ADXOlInspectorMode InspectorMode;
        public bool UseOfficeThemeForBackground;
        public bool Enabled = true;

        public int FormInstanceCount { get { return forms.Count; } }
        public ADXOlForm FormInstances(int index) { return forms[index]; }
    }

    public class ADXOlFormsManager : Component
    {
        private ADXAddinModule owner;
        public List<ADXOlFormsCollectionItem> Items = new List<ADXOlFormsCollectionItem>();

        public ADXOlFormsManager(IContainer container) { container.Add(this); }

        public void SetOwner(ADXAddinModule owner) { this.owner = owner; }

        /// <summary>
        /// Shows each enabled explorer form region under the active explorer's reading pane, with
        /// the explorer's selection as its OutlookItem, and hands on every change of the selection.
        /// </summary>
        internal void ShowExplorerForms()
        {
            Outlook.Explorer explorer = ((Outlook._Application)owner.HostApplication).ActiveExplorer();
            foreach (ADXOlFormsCollectionItem item in Items)
            {
                if (!item.Enabled || item.ExplorerLayout != ADXOlExplorerLayout.FormRegion)
                    continue;
                ADXOlForm form = (ADXOlForm)Activator.CreateInstance(owner.GetType().Assembly.GetType(item.FormClassName));
                form.ExplorerObj = explorer;
                form.OutlookItem = explorer.Selection.Count > 0 ? explorer.Selection[0] : null;
                form.Active = true;
                item.forms.Add(form);
                explorer.SelectionChange += delegate { form.SelectionChanged(explorer.Selection.Count > 0 ? explorer.Selection[0] : null); };
                // Form.Show opens the region as a separate top-level window. Add-in Express
                // instead embeds the form region inside the Outlook explorer window.
                ADXAddinModule.Raise(new MethodInvoker(form.Show));
            }
        }
    }
}

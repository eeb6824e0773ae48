/*
 * Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook), which only Outlook on
 * Windows provides. It holds just the members that MelleMex, the Add-in Express stand-in and the
 * host example call, working on an in-memory mailbox: every account is a top-level folder of the
 * MAPI namespace with an Inbox and Sent Items, and every folder and item has a unique EntryID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0 }
    public enum OlDefaultFolders { olFolderSentMail = 5, olFolderInbox = 6 }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void ApplicationEvents_11_NewMailExEventHandler(string EntryIDCollection);
    public delegate void SyncObjectEvents_SyncEndEventHandler();
    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();

    public interface _Application
    {
        NameSpace GetNamespace(string Type);
        Explorer ActiveExplorer();
        object CreateItem(OlItemType ItemType);
    }

    public class Application : _Application
    {
        private NameSpace session = new NameSpace();
        private Explorer explorer = new Explorer();

        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;
        // Outlook raises it on its SyncObject when a send/receive ends.
        public event SyncObjectEvents_SyncEndEventHandler SyncEnd;

        public NameSpace GetNamespace(string Type) { return session; }
        public Explorer ActiveExplorer() { return explorer; }
        public object CreateItem(OlItemType ItemType) { return new MailItem(this); }

        /// <summary>
        /// Adds an account: a top-level folder named by its address, with Inbox and Sent Items.
        /// </summary>
        public MAPIFolder AddAccount(string email)
        {
            MAPIFolder account = session.Folders.Add(email);
            account.Folders.Add("Inbox");
            account.Folders.Add("Sent Items");
            return account;
        }

        /// <summary>
        /// A message from the sender arrives in the first account's Inbox, then the send/receive ends.
        /// </summary>
        public MailItem Deliver(string from, string subject)
        {
            MailItem mail = new MailItem(this);
            mail.SenderEmailAddress = from;
            mail.SenderName = from;
            mail.Subject = subject;
            mail.Sent = true;
            mail.ReceivedByName = session.Folders.Item(1).Name;
            mail.ReceivedTime = DateTime.Now;
            session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).Items.Add(mail);
            if (NewMailEx != null) NewMailEx(mail.EntryID);
            if (SyncEnd != null) SyncEnd();
            return mail;
        }

        internal bool OnItemSend(MailItem mail)
        {
            bool cancel = false;
            if (ItemSend != null) ItemSend(mail, ref cancel);
            return !cancel;
        }
    }

    public class NameSpace
    {
        public Folders Folders;

        public NameSpace() { Folders = new Folders(this); }

        public object GetItemFromID(string EntryIDItem, object EntryIDStore)
        {
            return Find(Folders, EntryIDItem);
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return Folders.Item(1).Folders.Item(FolderType == OlDefaultFolders.olFolderInbox ? "Inbox" : "Sent Items");
        }

        private static MailItem Find(Folders folders, string entryID)
        {
            for (int i = 1; i <= folders.Count; i++)
            {
                MAPIFolder folder = folders.Item(i);
                MailItem found = folder.Items.list.Find(m => m.EntryID == entryID) ?? Find(folder.Folders, entryID);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Folders
    {
        private object parent;
        private List<MAPIFolder> list = new List<MAPIFolder>();

        internal Folders(object parent) { this.parent = parent; }

        public int Count { get { return list.Count; } }

        /// <summary>
        /// Index is a position counted from 1 or a folder name.
        /// </summary>
        public MAPIFolder Item(object Index)
        {
            return Index is string ? list.Find(f => f.Name == (string)Index) : list[(int)Index - 1];
        }

        public MAPIFolder Add(string Name)
        {
            MAPIFolder folder = new MAPIFolder(Name, parent);
            list.Add(folder);
            return folder;
        }
    }

    public class MAPIFolder
    {
        internal MAPIFolder(string name, object parent)
        {
            Name = name;
            Parent = parent;
            // Built from the folder's path, so an account keeps its EntryID from one start to the next.
            EntryID = (parent is MAPIFolder ? ((MAPIFolder)parent).EntryID : "") + BitConverter.ToString(Encoding.UTF8.GetBytes(name)).Replace("-", "");
            Folders = new Folders(this);
            Items = new Items(this);
        }

        public string Name { get; private set; }
        public string EntryID { get; private set; }
        public object Parent { get; private set; }
        public Folders Folders { get; private set; }
        public Items Items { get; private set; }
        public OlItemType DefaultItemType { get { return OlItemType.olMailItem; } }
    }

    public class Items
    {
        private MAPIFolder folder;
        internal List<MailItem> list = new List<MailItem>();

        internal Items(MAPIFolder folder) { this.folder = folder; }

        public int Count { get { return list.Count; } }
        public object Item(object Index) { return list[(int)Index - 1]; }

        /// <summary>
        /// Takes the one filter form "[ReceivedTime] >= '<date in the current culture>'"; any other
        /// filter throws, as Outlook does for a filter it cannot parse.
        /// </summary>
        public Items Restrict(string Filter)
        {
            Match match = Regex.Match(Filter, @"^\[ReceivedTime\] >= '(.+)'$");
            DateTime from = DateTime.Parse(match.Groups[1].Value, CultureInfo.CurrentCulture);
            Items found = new Items(folder);
            found.list = list.FindAll(m => m.ReceivedTime >= from);
            return found;
        }

        internal void Add(MailItem mail)
        {
            mail.Parent = folder;
            list.Add(mail);
        }
    }

    public interface _MailItem
    {
        string Subject { get; set; }
        string HTMLBody { get; set; }
        string To { get; set; }
        void Display(object Modal);
        void Send();
    }

    public class MailItem : _MailItem
    {
        private Application application;

        internal MailItem(Application application)
        {
            this.application = application;
            EntryID = Guid.NewGuid().ToString("N").ToUpper();
            HTMLBody = "<html><body></body></html>";
        }

        public string EntryID { get; private set; }
        public object Parent { get; internal set; }
        public string Subject { get; set; }
        public string HTMLBody { get; set; }
        public string To { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SenderName { get; set; }
        public string ReceivedByName { get; set; }
        public DateTime ReceivedTime { get; set; }
        public bool Sent { get; set; }
        public Recipients Recipients { get { return new Recipients(To); } }

        // No inspector window is drawn here.
        public void Display(object Modal) { }

        /// <summary>
        /// Raises the application's ItemSend; unless a handler cancels, files the item in Sent Items.
        /// </summary>
        public void Send()
        {
            if (application.OnItemSend(this))
            {
                Sent = true;
                ReceivedTime = DateTime.Now;
                application.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderSentMail).Items.Add(this);
            }
        }
    }

    public class Recipients
    {
        private List<Recipient> list = new List<Recipient>();

        internal Recipients(string to)
        {
            foreach (string address in (to ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                list.Add(new Recipient(address.Trim()));
        }

        public int Count { get { return list.Count; } }
        public Recipient Item(object Index) { return list[(int)Index - 1]; }
    }

    public class Recipient
    {
        public AddressEntry AddressEntry = new AddressEntry();

        // An address Outlook cannot resolve shows as itself, in Name and Address alike.
        internal Recipient(string address)
        {
            AddressEntry.Name = address;
            AddressEntry.Address = address;
        }
    }

    public class AddressEntry
    {
        public string Name;
        public string Address;
    }

    public class Explorer
    {
        public List<object> Selection = new List<object>();
        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;

        public void ClearSelection() { Selection.Clear(); }

        public void AddToSelection(object Item)
        {
            Selection.Add(Item);
            if (SelectionChange != null) SelectionChange();
        }
    }
}

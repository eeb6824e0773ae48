/*
 * Keeps the received messages already seen and, for each Outlook account, the time up to which its
 * folders were scanned, and mirrors both lists to an XML file beside the settings file. Add keeps a
 * message once, by EntryID, and raises NewMailReceived for each new one. Save rebuilds the whole
 * file from the lists; Load reads it back and lets a malformed file throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MelleMex
{
    class SyncItems
    {
        public delegate void NewMailReceivedHandler(object sender, SyncItem e);
        public event NewMailReceivedHandler NewMailReceived;

        public List<SyncItem> Items;
        public List<SyncTime> SyncTimes;

        public SyncItems()
        {
            this.Items = new List<SyncItem>();
            this.SyncTimes = new List<SyncTime>();
        }

        private string DirectoryName
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                   Environment.SpecialFolder.ApplicationData),
                   "Alvimex");
            }
        }
        public string FileName
        {
            get
            {
                return Path.Combine(DirectoryName,
                    "AlvimexSync.xml");
            }
        }

        /// <summary>
        /// A missing file, a missing attribute or a time that does not parse throws to the caller.
        /// </summary>
        public void Load()
        {
            this.Items.Clear();
            this.SyncTimes.Clear();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(this.FileName);
            foreach (XmlNode node in doc.DocumentElement)
            {
                if (string.Compare(node.Name, "item", true) == 0)
                {
                    SyncItem item = new SyncItem();
                    item.EntryID = node.Attributes["entryid"].Value;
                    item.ReceivedTime = XmlConvert.ToDateTime(node.Attributes["receivedtime"].Value, XmlDateTimeSerializationMode.RoundtripKind);
                    item.SenderSubject = node.Attributes["subject"].Value;
                    item.AccountID = node.Attributes["accountid"].Value;
                    item.SenderEmailAddress = node.Attributes["senderemail"].Value;
                    item.SenderName = node.Attributes["sendername"].Value;
                    this.Items.Add(item);
                }
                else if (string.Compare(node.Name, "synctime", true) == 0)
                {
                    SyncTime time = new SyncTime();
                    time.AccountID = node.Attributes["accountid"].Value;
                    time.LatestTime = XmlConvert.ToDateTime(node.Attributes["latesttime"].Value, XmlDateTimeSerializationMode.RoundtripKind);
                    this.SyncTimes.Add(time);
                }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(DirectoryName);
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement root = doc.CreateElement("SyncItems");
            doc.AppendChild(root);
            foreach (SyncItem item in this.Items)
            {
                XmlElement element = doc.CreateElement("item");
                element.SetAttribute("entryid", item.EntryID);
                element.SetAttribute("receivedtime", XmlConvert.ToString(item.ReceivedTime, XmlDateTimeSerializationMode.RoundtripKind));
                element.SetAttribute("subject", item.SenderSubject);
                element.SetAttribute("accountid", item.AccountID);
                element.SetAttribute("senderemail", item.SenderEmailAddress);
                element.SetAttribute("sendername", item.SenderName);
                root.AppendChild(element);
            }
            foreach (SyncTime time in this.SyncTimes)
            {
                XmlElement element = doc.CreateElement("synctime");
                element.SetAttribute("accountid", time.AccountID);
                element.SetAttribute("latesttime", XmlConvert.ToString(time.LatestTime, XmlDateTimeSerializationMode.RoundtripKind));
                root.AppendChild(element);
            }
            doc.Save(this.FileName);
        }

        /// <summary>
        /// Starts the list afresh: every account, a top-level folder of the MAPI namespace keyed by
        /// its EntryID, gets the given time.
        /// </summary>
        public void InitializeSyncTimesAccounts(DateTime time, Outlook._Application app)
        {
            this.SyncTimes.Clear();
            AddNewSyncTimesAccounts(time, app);
        }

        /// <summary>
        /// Only accounts not yet listed get the given time; the others keep theirs.
        /// </summary>
        public void AddNewSyncTimesAccounts(DateTime time, Outlook._Application app)
        {
            Outlook.Folders folders = app.GetNamespace("MAPI").Folders;
            for (int i = 1; i <= folders.Count; i++)
            {
                string accountId = folders.Item(i).EntryID;
                if (this.SyncTimes.Find(s => s.AccountID == accountId) == null)
                {
                    SyncTime syncTime = new SyncTime();
                    syncTime.AccountID = accountId;
                    syncTime.LatestTime = time;
                    this.SyncTimes.Add(syncTime);
                }
            }
        }

        public void SetSyncTime(DateTime time, string accountId)
        {
            SyncTime syncTime = this.SyncTimes.Find(s => s.AccountID == accountId);
            if (syncTime != null)
            {
                syncTime.LatestTime = time;
            }
        }

        /// <summary>
        /// A message whose EntryID is already held is ignored.
        /// </summary>
        public void Add(SyncItem item)
        {
            if (this.Items.Exists(i => i.EntryID == item.EntryID))
            {
                return;
            }
            this.Items.Add(item);
            if (NewMailReceived != null)
            {
                NewMailReceived(this, item);
            }
        }
    }
}

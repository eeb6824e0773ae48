/*
 * Outlook add-in module that watches incoming and outgoing mail for tracked contacts and reports
 * it to a web service. On startup it hooks Sent Items events and loads or builds per-account sync
 * times in SyncItems. A ten-second timer then posts message 16385 to the module, and the handler
 * for that message stops the timer and scans every account's folder tree for mail received since
 * that account's stored time, advancing the stored time. Outlook's SyncEnd event starts the timer
 * again. New-mail events are recorded straight into SyncItems, and outgoing mail has its name
 * placeholders filled and any tracked recipients posted to the server.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using Microsoft.Office.Interop.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.IO;
using System.Reflection;

namespace MelleMex {
  [ProgId("MelleMex.AddinModule")]
  [GuidAttribute("3DB5DDB0-4AE0-4119-960A-E1C438A78645")]
  public class AddinModule : ADXAddinModule {
    /// <summary>
    /// Holds both form collection items; updateTrackingandDisplay walks them to find the live form
    /// instances to refresh.
    /// </summary>
    private ADXOlFormsManager adxOlFormsManager1;
    private ADXOlFormsCollectionItem adxOlFormsCollectionItem2;
    private ADXOlFormsCollectionItem adxOlFormsCollectionItem1;
    private ADXOutlookAppEvents adxOutlookEvents;
    private OutlookItemsEventsClass1 itemsEvents;
    /// <summary>
    /// Ticks every 10000 ms (10 s). Each scan stops it, and only startup and SyncEnd start it
    /// again, so after a scan no further tick comes until an Outlook sync finishes.
    /// </summary>
    private System.Windows.Forms.Timer mailCheckTimer;
    /// <summary>
    /// Reset to DateTime.MinValue before each account's scan and raised by ScanFolder to the newest
    /// ReceivedTime it records, so MinValue afterwards means the scan recorded nothing.
    /// </summary>
    private DateTime LastReceivedDate = DateTime.Now;
    /// <summary>
    /// Shared store of received-mail records and per-account sync times, filled by both the timed
    /// scan and NewMailEx and saved to syncItems.FileName.
    /// </summary>
    private SyncItems syncItems = new SyncItems();
    private IContainer components;

    public AddinModule() {
      System.Windows.Forms.Application.EnableVisualStyles();
      InitializeComponent();
    }

    #region Add-in Express automatic code
    // Required by Add-in Express - do not modify
    // the methods within this region

    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      this.adxOlFormsManager1 = new AddinExpress.OL.ADXOlFormsManager(this.components);
      this.adxOlFormsCollectionItem2 = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
      this.adxOlFormsCollectionItem1 = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
      this.adxOutlookEvents = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
      this.mailCheckTimer = new System.Windows.Forms.Timer(this.components);
      // 
      // adxOlFormsManager1
      // 
      this.adxOlFormsManager1.Items.Add(this.adxOlFormsCollectionItem2);
      this.adxOlFormsManager1.Items.Add(this.adxOlFormsCollectionItem1);
      this.adxOlFormsManager1.SetOwner(this);
      // 
      // adxOlFormsCollectionItem2
      // 
      this.adxOlFormsCollectionItem2.Cached = AddinExpress.OL.ADXOlCachingStrategy.OnePerItemAndLayout;
      this.adxOlFormsCollectionItem2.ExplorerItemTypes = AddinExpress.OL.ADXOlExplorerItemTypes.MailItem;
      this.adxOlFormsCollectionItem2.ExplorerLayout = AddinExpress.OL.ADXOlExplorerLayout.FormRegion;
      this.adxOlFormsCollectionItem2.FormClassName = "MelleMex.ADXOlForm2";
      this.adxOlFormsCollectionItem2.InspectorItemTypes = AddinExpress.OL.ADXOlInspectorItemTypes.MailReadAfterSend;
      this.adxOlFormsCollectionItem2.InspectorLayout = AddinExpress.OL.ADXOlInspectorLayout.FormRegion;
      this.adxOlFormsCollectionItem2.UseOfficeThemeForBackground = true;
      // 
      // adxOlFormsCollectionItem1
      // 
      this.adxOlFormsCollectionItem1.Cached = AddinExpress.OL.ADXOlCachingStrategy.OnePerItemAndLayout;
      this.adxOlFormsCollectionItem1.Enabled = false;
      this.adxOlFormsCollectionItem1.FormClassName = "MelleMex.ADXOlForm2";
      this.adxOlFormsCollectionItem1.InspectorItemTypes = AddinExpress.OL.ADXOlInspectorItemTypes.MailReadAfterSend;
      this.adxOlFormsCollectionItem1.InspectorLayout = AddinExpress.OL.ADXOlInspectorLayout.FormRegion;
      this.adxOlFormsCollectionItem1.InspectorMode = AddinExpress.OL.ADXOlInspectorMode.New;
      this.adxOlFormsCollectionItem1.UseOfficeThemeForBackground = true;
      // 
      // adxOutlookEvents
      // 
      this.adxOutlookEvents.ItemSend += new AddinExpress.MSO.ADXOlItemSend_EventHandler(this.adxOutlookEvents_ItemSend);
      this.adxOutlookEvents.NewMailEx += new AddinExpress.MSO.ADXOlNewMailEx_EventHandler(this.adxOutlookEvents_NewMailEx);
      this.adxOutlookEvents.SyncEnd += new AddinExpress.MSO.ADXOlSyncObjectEnd_EventHandler(this.adxOutlookEvents_SyncEnd);
      // 
      // mailCheckTimer
      // 
      this.mailCheckTimer.Enabled = true;
      this.mailCheckTimer.Interval = 10000;
      this.mailCheckTimer.Tick += new System.EventHandler(this.mailCheckTimer_Tick);
      // 
      // AddinModule
      // 
      this.AddinName = "MelleMex";
      this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
      this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
      this.AddinBeginShutdown += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);
      this.OnSendMessage += new ADXSendMessage_EventHandler(this.AddinModule_OnSendMessage);

    }

    /// <summary>
    /// Creates the container on first request if InitializeComponent has not already set it.
    /// </summary>
    public override IContainer GetContainer() {
      if (components == null)
        components = new Container();
      return components;
    }

    [System.Runtime.InteropServices.ComRegisterFunctionAttribute()]
    public static void AddinRegister(Type t) {
      AddinExpress.MSO.ADXAddinModule.ADXRegister(t);
    }

    [System.Runtime.InteropServices.ComUnregisterFunctionAttribute()]
    public static void AddinUnregister(Type t) {
      AddinExpress.MSO.ADXAddinModule.ADXUnregister(t);
    }

    public override void UninstallControls() {
      base.UninstallControls();
    }

    #endregion

    // the member is used to get the reference to the instance of the add-in
    // be sure that the member is declared as static
    public static new AddinModule CurrentInstance {
      get {
        return ADXAddinModule.CurrentInstance as AddinModule;
      }
    }

    // you can access the host Outlook application via the HostApplication property
    public Outlook._Application OutlookApp {
      get {
        return HostApplication as Outlook._Application;
      }
    }

    private void AddinModule_AddinBeginShutdown(object sender, EventArgs e) {
      if (itemsEvents != null) {
        itemsEvents.RemoveConnection();
        itemsEvents.Dispose();
      }
    }

    /// <summary>
    /// Sync times are seeded with the current time when no file exists, so mail already in the
    /// mailbox is not reported. If loading or adding accounts fails, the stored data is cleared and
    /// reseeded from now rather than left half-loaded.
    /// </summary>
    private void AddinModule_AddinStartupComplete(object sender, EventArgs e) {
      //the default folder to connect to - Sent Items
      itemsEvents = new OutlookItemsEventsClass1(this);
      itemsEvents.ConnectTo(ADXOlDefaultFolders.olFolderSentMail, true);

      syncItems.NewMailReceived += new SyncItems.NewMailReceivedHandler(syncItems_NewMailReceived);
      if (!File.Exists(syncItems.FileName)) {
        syncItems.InitializeSyncTimesAccounts(DateTime.Now, this.OutlookApp);
        syncItems.Save();
      }
      else {
        try {
          syncItems.Load();
          syncItems.AddNewSyncTimesAccounts(DateTime.Now, OutlookApp);
          syncItems.Save();
        }
        catch {
          syncItems.Items.Clear();
          syncItems.InitializeSyncTimesAccounts(DateTime.Now, this.OutlookApp);
          syncItems.Save();
        }
      }
      mailCheckTimer.Start();
    }

    /// <summary>
    /// Only senders found in the tracked list are posted. The key is the hash of the account ID
    /// joined with GlobalClass.Hash, and the receive time is sent as a Unix timestamp, after which
    /// the open form is refreshed.
    /// </summary>
    private void syncItems_NewMailReceived(object sender, SyncItem e) {
      MyTracked tracked = new MyTracked();
      tracked.Email = e.SenderEmailAddress;
      if (GlobalClass.GlobalSettings.ContainsTracked(tracked)) {
        WebPostRequest wpr = new WebPostRequest(GlobalClass.webURL + "func/mail_received.php");
        String em = GlobalClass.GlobalSettings.GetEmail;
        String myID = GlobalClass.GlobalSettings.GetAccountID;
        String key = GlobalClass.ComputeHash(myID + GlobalClass.Hash);
        wpr.Add("em", em);
        wpr.Add("key", key);
        wpr.Add("contact", e.SenderEmailAddress);
        wpr.Add("subj", e.SenderSubject);
        wpr.Add("rec", Convert.ToString(GlobalClass.DateTimeToUnixTimestamp(e.ReceivedTime)));
        wpr.GetResponse();
        updateTrackingandDisplay();
      }
    }

    /// <summary>
    /// Besides startup, this is the only place the timer is started again after a scan has stopped
    /// it.
    /// </summary>
    private void adxOutlookEvents_SyncEnd(object sender, object syncObject) {
      mailCheckTimer.Start();
    }

    /// <summary>
    /// Walks the top-level folders of the MAPI namespace with 1-based COM indexing, matching each
    /// folder's EntryID against the stored sync times; folders without a stored time are not
    /// scanned.
    /// </summary>
    private void LoopThroughAccountFolders() {
      //get namespace and a list of accounts
      NameSpace nameSpace = OutlookApp.GetNamespace("MAPI");
      Folders folders = nameSpace.Folders;

      //loop through accounts
      for (int i = 1; i <= folders.Count; i++) {
        //get an account folder
        MAPIFolder accountFolder = folders.Item(i);
        //get the sync time for the current account, if one
        SyncTime findSyncTimes = syncItems.SyncTimes.Find(s => s.AccountID == accountFolder.EntryID);
        if (findSyncTimes != null) {
          //scan each root folder for an account
          LastReceivedDate = DateTime.MinValue;
          ScanFolder(accountFolder, findSyncTimes.LatestTime, accountFolder.EntryID);
        }
        //check to see if any new received mail was found in each account
        if (LastReceivedDate > DateTime.MinValue) {
          // The stored time only moves forward, and is only saved, when the scan recorded mail
          // newer than MinValue.
          syncItems.SetSyncTime(LastReceivedDate, accountFolder.EntryID);
          syncItems.Save();
        }
        if (accountFolder != null)
          Marshal.ReleaseComObject(accountFolder);
      }
      if (folders != null)
        Marshal.ReleaseComObject(folders);
      if (nameSpace != null)
        Marshal.ReleaseComObject(nameSpace);
    }

    /// <summary>
    /// Recurses depth-first through the folder tree, and each level swallows its own errors, so one
    /// unreadable folder does not stop its sibling folders from being scanned.
    /// </summary>
    private void ScanFolder(MAPIFolder folder, DateTime receivedTime, String accountId) {
      try {
        //scan current folder
        if (folder.DefaultItemType == OlItemType.olMailItem) {
          try {
            // The filter formats the stored time minus one minute with the "g" short date/time
            // pattern, so a stored time of 10:05 selects items received at or after 10:04.
            Items items = folder.Items;
            //1 minute buffer
            Items restrictItems = items.Restrict(String.Format("[ReceivedTime] >= '{0}'", receivedTime.AddMinutes(-1).ToString("g")));
            // Restrict returns its own collection, so the source Items wrapper can be released at
            // once.
            Marshal.ReleaseComObject(items);
            for (int i = 1; i <= restrictItems.Count; i++) {
              Object o = restrictItems.Item(i);
              // Skips anything IsSentItem reports as true, which includes every item that is not a
              // MailItem.
              if (!IsSentItem(o) && o is MailItem) {
                MailItem mail = (MailItem)o;
                SyncItem item = new SyncItem();
                item.EntryID = mail.EntryID;
                item.SenderSubject = mail.Subject;
                item.ReceivedTime = mail.ReceivedTime;
                item.AccountID = accountId;
                // SenderEmailAddress is read late-bound. Addresses containing "/" are passed to
                // GlobalClass.GetSMTPAddress, and an empty value becomes "unknown".
                item.SenderEmailAddress = mail.GetType().InvokeMember("SenderEmailAddress", BindingFlags.GetProperty, null, mail, null).ToString();
                if (item.SenderEmailAddress.Contains("/")) {
                  item.SenderEmailAddress = GlobalClass.GetSMTPAddress(item.SenderEmailAddress);
                }
                else if (item.SenderEmailAddress == string.Empty || item.SenderEmailAddress == null) {
                  item.SenderEmailAddress = "unknown";
                }
                item.SenderName = mail.SenderName;
                syncItems.Add(item);
                if (item.ReceivedTime > LastReceivedDate) {
                  LastReceivedDate = item.ReceivedTime;
                }
              }
              // Released on every pass, whether or not the item was recorded.
              Marshal.ReleaseComObject(o);
            }
            Marshal.ReleaseComObject(restrictItems);
          }
          catch {
            //just catch potential runtime error
          }
        }

        //check if the current folder has folders
        try {
          // Subfolders are scanned with the same start time and account ID as their parent.
          Folders folders = folder.Folders;
          for (int i = 1; i <= folders.Count; i++) {
            MAPIFolder f = folders.Item(i);
            ScanFolder(f, receivedTime, accountId);
            Marshal.ReleaseComObject(f);
          }
          Marshal.ReleaseComObject(folders);
        }
        catch {
          //just catch potential runtime error
        }
      }
      catch {
        //just catch potential runtime error
      }
    }

    private void AddinModule_OnSendMessage(object sender, ADXSendMessageEventArgs e) {
      // 16385 is the message posted by mailCheckTimer_Tick. The pending-update flag is read before
      // the daily check, so both refreshes may run in the same pass.
      if (e.Message == 16385) {
        bool updateTracking = GlobalClass.CheckTrackingUpdate;
        // When today's date reaches DailyUpdate, it moves to the next midnight; for example, a run
        // at 09:00 sets it to 00:00 of the following day.
        if (DateTime.Now.Date >= GlobalClass.DailyUpdate) {
          GlobalClass.DailyUpdate = DateTime.Now.AddDays(1).Date;
          updateTrackingandDisplay();
        }

        if (updateTracking) {
          updateTrackingandDisplay();
        }

        // The timer is stopped before the scan and stays stopped until SyncEnd fires.
        mailCheckTimer.Stop();
        LoopThroughAccountFolders();
      }
    }

    /// <summary>
    /// Work is handed to OnSendMessage through a posted message. When not logged in, stopping and
    /// starting the timer restarts its countdown, so the login check repeats after another 10 s.
    /// </summary>
    private void mailCheckTimer_Tick(object sender, EventArgs e) {
      if (GlobalClass.isLoggedIn) {
        SendMessage(16385, IntPtr.Zero, IntPtr.Zero);
      }
      else {
        mailCheckTimer.Stop();
        mailCheckTimer.Start();
      }
    }

    /// <summary>
    /// entryIDCollection is a comma-separated list of EntryIDs. Each MailItem is recorded and saved
    /// at once with its account found by GetItemAccountID, and any exception abandons the IDs that
    /// remain while still releasing the namespace.
    /// </summary>
    private void adxOutlookEvents_NewMailEx(object sender, string entryIDCollection) {
      NameSpace nameSpace = null;
      object item = null;
      try {
        nameSpace = OutlookApp.GetNamespace("MAPI");
        String[] entryIDs = entryIDCollection.Split(',');
        for (int i = 0; i < entryIDs.Length; i++) {
          item = nameSpace.GetItemFromID(entryIDs[i], Type.Missing);
          if (item != null) {
            if (item is MailItem) {
              MailItem mail = (MailItem)item;
              SyncItem syncItem = new SyncItem();
              syncItem.EntryID = mail.EntryID;
              syncItem.SenderSubject = mail.Subject;
              syncItem.ReceivedTime = mail.ReceivedTime;
              syncItem.AccountID = GetItemAccountID(item);
              syncItem.SenderEmailAddress = mail.GetType().InvokeMember("SenderEmailAddress", BindingFlags.GetProperty, null, mail, null).ToString();
              if (syncItem.SenderEmailAddress.Contains("/")) {
                syncItem.SenderEmailAddress = GlobalClass.GetSMTPAddress(syncItem.SenderEmailAddress);
              }
              else if (syncItem.SenderEmailAddress == string.Empty || syncItem.SenderEmailAddress == null) {
                syncItem.SenderEmailAddress = "unknown";
              }
              syncItem.SenderName = mail.SenderName;
              syncItems.Add(syncItem);
              syncItems.Save();
            }
            Marshal.ReleaseComObject(item);
          }
        }
      }
      catch {
        //just catch potential runtime error
      }
      finally {
        if (nameSpace != null)
          Marshal.ReleaseComObject(nameSpace);
      }
    }

    private bool IsNamespace(object Folder) {
      if (Folder is NameSpace)  //User has no root folder
        return true;
      else
        return false;
    }

    /// <summary>
    /// Follows Parent upward recursively until the parent is the NameSpace, then returns the
    /// EntryID of the object just below it. That is the top-level store folder whose EntryID
    /// LoopThroughAccountFolders matches, and the result is empty if that EntryID is null. Each
    /// parent is released after the deeper call returns.
    /// </summary>
    private String GetItemAccountID(object item) {
      String ret = String.Empty;
      object parent = null;
      try {
        //Retrieve the folder where MailItem is stored
        parent = item.GetType().InvokeMember("Parent", BindingFlags.GetProperty, null, item, null);
        if (IsNamespace(parent)) {
          object entryID = item.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, item, null);
          if (entryID != null) {
            ret = entryID.ToString();
          }
        }
        else {
          //Root is still not reached, check upper-level folder
          ret = GetItemAccountID(parent);
        }
      }
      finally {
        if (parent != null)
          Marshal.ReleaseComObject(parent);
      }
      return ret;
    }

    /// <summary>
    /// Returns false only for a MailItem whose Sent flag is set and whose ReceivedByName is
    /// non-empty; every other object returns true.
    /// </summary>
    private bool IsSentItem(object item) {
      bool sent = false;
      string receivedByName = string.Empty;
      if (item is MailItem) {
        MailItem mail = (MailItem)item;
        sent = mail.Sent;
        receivedByName = mail.ReceivedByName;
      }

      if (!sent || string.IsNullOrEmpty(receivedByName)) {
        return true;
      }
      else {
        return false;
      }
    }

    /// <summary>
    /// For each recipient, the contact is the address entry's Address when its display name has no
    /// "@", and otherwise the display name. Values containing "/" go through GetSMTPAddress,
    /// falling back to "unknown" on failure.
    /// </summary>
    private void adxOutlookEvents_ItemSend(object sender, ADXOlItemSendEventArgs e) {
      MailItem newMail = e.Item as MailItem;
      String em = GlobalClass.GlobalSettings.GetEmail;
      String myID = GlobalClass.GlobalSettings.GetAccountID;
      String key = GlobalClass.ComputeHash(myID + GlobalClass.Hash);
      String contact = "";
      bool updateTracking = false;

      if (newMail != null) {
        MyTracked tracked = new MyTracked();
        Recipients recipients = newMail.Recipients;
        if (recipients != null) {
          try {
            for (int i = 1; i <= recipients.Count; i++) {
              Recipient recipient = recipients.Item(i);
              if (recipient != null) {
                try {
                  AddressEntry addressEntry = recipient.AddressEntry;
                  if (addressEntry != null) {
                    try {
                      if (addressEntry.Name.IndexOf("@") < 0) {
                        contact = addressEntry.Address;
                      }
                      else {
                        contact = addressEntry.Name;
                      }
                      if (contact.Contains("/")) {
                        try {
                          contact = GlobalClass.GetSMTPAddress(contact);
                        }
                        catch {
                          contact = "unknown";
                        }
                      }
                      else if (contact == string.Empty || contact == null) {
                        contact = "unknown";
                      }

                      tracked.Email = contact;
                      // For tracked contacts, %%FNAME%% gets the first word of the contact name.
                      // Because the body is changed in place, once the first tracked recipient has
                      // filled the placeholders, later recipients find none.
                      if (GlobalClass.GlobalSettings.ContainsTracked(tracked)) {
                        updateTracking = true;
                        MyTracked t = GlobalClass.GlobalSettings.GetTracked(tracked);
                        string[] names = t.ContactName.Split(' ');
                        if (newMail.HTMLBody.Contains("%%FNAME%%")) {
                          newMail.HTMLBody = newMail.HTMLBody.Replace("%%FNAME%%", names[0]);
                        }
                        if (newMail.HTMLBody.Contains("%%LNAME%%")) {
                          // For "Ana Maria Lopez", FNAME is "Ana" and LNAME is "Maria Lopez"; a
                          // one-word name leaves LNAME empty.
                          string lName = names.Length > 1 ? t.ContactName.Replace(names[0] + " ", "") : "";
                          newMail.HTMLBody = newMail.HTMLBody.Replace("%%LNAME%%", lName);
                        }

                        // The reply is deserialized into webJson. When its errors field is empty,
                        // a 1x1 image tag built from the returned link is placed before "</body>"
                        // unless it is already present; a body without "</body>" is left
                        // unchanged.
                        WebPostRequest wpr = new WebPostRequest(GlobalClass.webURL + "func/mail_sent.php");
                        wpr.Add("em", em);
                        wpr.Add("key", key);
                        wpr.Add("contact", contact);
                        wpr.Add("subj", newMail.Subject);
                        wpr.Add("sent", Convert.ToString(GlobalClass.DateTimeToUnixTimestamp(DateTime.Now)));
                        wpr.Add("msg_type", "0");
                        string webResponse = wpr.GetResponse();
                        webJson sp_return = Newtonsoft.Json.JsonConvert.DeserializeObject<webJson>(webResponse);

                        if (sp_return != null && sp_return.errors == string.Empty) {
                          string line="<img src=\"http://www.alvimex.example/verify/" + sp_return.link + ".gif\" alt=\"--- E-mail verified by Alvimex.example\" height=\"1\" width=\"1\" />";
                          if (!newMail.HTMLBody.Contains(line))
                            newMail.HTMLBody = newMail.HTMLBody.Replace("</body>", Environment.NewLine + line + "</body>");
                        }
                        wpr = null;

                        if (updateTracking) {
                          updateTrackingandDisplay();
                        }
                      }
                      else {
                        // Untracked recipients get the placeholders removed so they are not sent
                        // as literal text.
                        if (newMail.HTMLBody.Contains("%%FNAME%%")) {
                          newMail.HTMLBody = newMail.HTMLBody.Replace("%%FNAME%%", "");
                        }
                        if (newMail.HTMLBody.Contains("%%LNAME%%")) {
                          newMail.HTMLBody = newMail.HTMLBody.Replace("%%LNAME%%", "");
                        }
                      }
                    }
                    finally {
                      // The COM wrappers are released in finally blocks, so they are freed even
                      // when the web call or a body edit throws.
                      Marshal.ReleaseComObject(addressEntry);
                    }
                  }
                }
                finally {
                  Marshal.ReleaseComObject(recipient);
                }
              }
            }
          }
          finally {
            Marshal.ReleaseComObject(recipients);
          }
        }
      }
    }

    /// <summary>
    /// Only collection items whose ExplorerLayout is FormRegion are searched, and only a form
    /// instance attached to the active explorer and marked Active is refreshed. It runs stages,
    /// tracking, display and next contacts in that order, then clears CheckTrackingUpdate.
    /// </summary>
    private void updateTrackingandDisplay() {
      foreach (ADXOlFormsCollectionItem a in adxOlFormsManager1.Items) {
        if (a.ExplorerLayout == ADXOlExplorerLayout.FormRegion) {
          for (int n = 0; n < a.FormInstanceCount; n++) {
            ADXOlForm2 f = (ADXOlForm2)a.FormInstances(n);
            if (f.ExplorerObj == OutlookApp.ActiveExplorer() && f.Active) {
              f.updateStages();
              f.updateTracking();
              f.updateDisplay();
              f.updateNextContacts();
              GlobalClass.CheckTrackingUpdate = false;
            }
          }
        }
      }
    }
  }
}

/*
 * Tests what starting the add-in does with Outlook: it hooks up item events, keeps one sync time
 * per account in the sync file, starts the mail-check timer, and reports received mail. Each test
 * builds an Outlook application with the given account emails and starts the module through
 * helpers from AddinTest. The tests then reload SyncItems from its file, or read the module's
 * private fields, to see what startup left behind.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MelleMex.Tests
{
    public class StartupTests : AddinTest
    {
        /// <summary>
        /// Outlook collections count from 1, so index 1 is the first top-level folder of the MAPI
        /// namespace.
        /// </summary>
        private static string Account(Outlook.Application app, int index)
        {
            return app.GetNamespace("MAPI").Folders.Item(index).EntryID;
        }

        [Fact]
        public void Startup_ConnectsSentItems_WritesASyncTimePerAccount_AndStartsTheTimer()
        {
            Outlook.Application app = Outlook("me@example.com", "other@example.com");
            AddinModule module = Start(app);

            Assert.IsType<OutlookItemsEventsClass1>(Field<object>(module, "itemsEvents"));
            SyncItems saved = new SyncItems();
            saved.Load();
            // The sync file holds one entry per account, in the same order as the top-level
            // folders.
            Assert.Equal(new[] { Account(app, 1), Account(app, 2) }, saved.SyncTimes.Select(s => s.AccountID));
            Assert.True(Field<System.Windows.Forms.Timer>(module, "mailCheckTimer").Enabled);
        }

        [Fact]
        public void NextStartup_KeepsTheKnownAccountsTime_AndAddsANewAccount()
        {
            Start(Outlook("me@example.com"));
            SyncItems first = new SyncItems();
            first.Load();

            Outlook.Application app = Outlook("me@example.com", "new@example.com");
            Start(app);
            SyncItems second = new SyncItems();
            second.Load();
            // The account that is already known keeps its first entry and its original time. The
            // new account is appended after it, with a later time because it was recorded during
            // the second start.
            Assert.Equal(first.SyncTimes.Single().AccountID, second.SyncTimes[0].AccountID);
            Assert.Equal(first.SyncTimes.Single().LatestTime, second.SyncTimes[0].LatestTime);
            Assert.Equal(Account(app, 2), second.SyncTimes[1].AccountID);
            Assert.True(second.SyncTimes[1].LatestTime > first.SyncTimes[0].LatestTime);
        }

        [Fact]
        public void CorruptSyncFile_IsReplacedAtStartup()
        {
            SyncItems syncItems = new SyncItems();
            Directory.CreateDirectory(Path.GetDirectoryName(syncItems.FileName));
            // Writes XML that breaks off partway, so the sync file can't be read.
            File.WriteAllText(syncItems.FileName, "<SyncItems><item entryid=");
            Outlook.Application app = Outlook("me@example.com");
            Start(app);

            // Reading the file after startup gives a single entry for the one account, so startup
            // has replaced the broken content.
            syncItems.Load();
            Assert.Equal(Account(app, 1), syncItems.SyncTimes.Single().AccountID);
        }

        [Fact]
        public void TheTimersDailyRefresh_AlsoRunsAfterADayAsleep()
        {
            AddinModule module = Start(Outlook(Email));
            SignIn(FormRegion(module), Key);
            // Moves the due date for the daily refresh two days back, so it is overdue by more
            // than a day when the message below arrives.
            GlobalClass.DailyUpdate = DateTime.Today.AddDays(-2);
            module.SendMessage(16385, IntPtr.Zero, IntPtr.Zero);
            // The next refresh is expected to be due tomorrow, not one day after the stale date.
            Assert.Equal(DateTime.Today.AddDays(1), GlobalClass.DailyUpdate);
        }

        private static SyncItem Received(string entryId, string sender, DateTime time)
        {
            SyncItem item = new SyncItem();
            item.EntryID = entryId;
            item.SenderEmailAddress = sender;
            item.SenderSubject = "Re: offer";
            item.ReceivedTime = time;
            return item;
        }

        [Fact]
        public void ReceivedMail_IsReportedOnce_AndOnlyFromTrackedContacts()
        {
            AddinModule module = Start(Outlook(Email));
            SignIn(FormRegion(module), Key);
            SyncItems syncItems = Field<SyncItems>(module, "syncItems");

            // Known to the service but no longer tracked here: kept, not reported.
            GlobalClass.GlobalSettings.RemoveTracked("anna.berg@example.org");
            syncItems.Add(Received("1", "anna.berg@example.org", DateTime.Now));
            Assert.Equal("", ServiceContact("anna.berg@example.org").lastreceived);

            DateTime received = DateTime.Now.AddHours(-1);
            // The sender address is in mixed case but still matches the tracked contact, and the
            // time reported is the mail's own received time.
            syncItems.Add(Received("2", "Eva.Lund@example.net", received));
            string reported = ServiceContact("eva.lund@example.net").lastreceived;
            Assert.Equal(Convert.ToString(GlobalClass.DateTimeToUnixTimestamp(received)), reported);

            // The same EntryID arriving again, now with a newer time, changes neither the reported
            // time nor the item list.
            syncItems.Add(Received("2", "eva.lund@example.net", DateTime.Now));
            Assert.Equal(reported, ServiceContact("eva.lund@example.net").lastreceived);
            Assert.Equal(new[] { "1", "2" }, syncItems.Items.Select(i => i.EntryID));
        }
    }
}

/*
 * Tests that drive the add-in's form region end to end through the in-memory Outlook and the
 * CrmServer. They cover signing in with the right and the wrong key, what sign-in saves and how a
 * later start reloads it, how sending through the host takes a contact off the due list, and what
 * the sender label shows for a selected mail.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MelleMex.Tests
{
    public class FormRegionTests : AddinTest
    {
        [Fact]
        public void SignIn_BringsStagesAndContacts_AndTheNextStartIsSignedInFromTheFile()
        {
            // With first_load set, starting the add-in is expected to open one FormMultiSend as
            // well as the form region.
            GlobalClass.first_load = true;
            ADXOlForm2 form = FormRegion(Start(Outlook(Email)));
            Assert.Single(Application.OpenForms.OfType<FormMultiSend>());
            Assert.True(Control<Panel>(form, "panelLogin").Visible);

            SignIn(form, Key);
            Assert.True(GlobalClass.isLoggedIn);
            Assert.True(Control<Panel>(form, "panelTracking").Visible);
            // A new Settings loaded from the file shows what sign-in wrote to disk, not only what
            // it kept in memory.
            Settings saved = new Settings();
            saved.Load();
            Assert.Equal(Email, saved.GetEmail);
            Assert.Equal(new[] { "Lead", "Prospect", "Customer" }, saved.Stage.Select(s => s.Stage));
            Assert.Equal("Carl de Vries", saved.GetTracked(new MyTracked { Email = "carl.de.vries@example.org" }).ContactName);

            // Dropping the in-memory settings and sign-in flag before the second start proves that
            // this start signs in from the saved file alone.
            GlobalClass.GlobalSettings = new Settings();
            GlobalClass.isLoggedIn = false;
            form = FormRegion(Start(Outlook(Email)));
            Assert.True(GlobalClass.isLoggedIn);
            Assert.True(Control<Panel>(form, "panelTracking").Visible);
            Assert.Equal(3, GlobalClass.GlobalSettings.Tracked.Count);
        }

        [Fact]
        public void SignIn_WithAWrongKey_ShowsTheServicesErrors_AndStaysSignedOut()
        {
            ADXOlForm2 form = FormRegion(Start(Outlook(Email)));
            // The server refuses any key other than the hash of the sample key and returns its
            // error JSON, which the form shows in labelErrors.
            SignIn(form, "1234");

            Assert.Equal("Invalid email or key.", Control<Label>(form, "labelErrors").Text);
            Assert.False(GlobalClass.isLoggedIn);
            Assert.Equal("-1", GlobalClass.GlobalSettings.GetEmail);
            Assert.True(Control<Panel>(form, "panelLogin").Visible);
            // The email is checked on disk as well as in memory, so a failed sign-in must not have
            // saved the account.
            Settings saved = new Settings();
            saved.Load();
            Assert.Equal("-1", saved.GetEmail);
        }

        [Fact]
        public void SendingToADueContact_TakesItOffTheDueList()
        {
            Outlook.Application app = Outlook(Email);
            ADXOlForm2 form = FormRegion(Start(app));
            SignIn(form, Key);
            Assert.Contains("anna.berg@example.org", ADXOlForm2.EmailMultiList);

            // The host's send command takes address, subject and HTML body separated by '|'.
            OutlookHost.Program.Run(app, "send anna.berg@example.org|Follow-up|<html><body>Hello</body></html>");
            Assert.DoesNotContain("anna.berg@example.org", ADXOlForm2.EmailMultiList);
            Assert.DoesNotContain(Control<ListBox>(form, "listBoxNextContacts").Items.Cast<string>(), i => i.Contains("anna.berg@example.org"));
        }

        [Fact]
        public void SelectingAMail_ShowsTheSendersStage_OrThatTheSenderIsNotTracked()
        {
            Outlook.Application app = Outlook(Email);
            ADXOlForm2 form = FormRegion(Start(app));
            SignIn(form, Key);
            // Two mails arrive, one from a tracked contact and one from an address the add-in does
            // not track, so the selections below see both cases.
            OutlookHost.Program.Run(app, "mail carl.de.vries@example.org|Offer");
            OutlookHost.Program.Run(app, "mail nobody@example.com|Hello");

            OutlookHost.Program.Run(app, "select 1");
            Assert.Contains("Stage: Prospect", Control<Label>(form, "labelSender").Text);
            OutlookHost.Program.Run(app, "select 2");
            Assert.Equal("nobody@example.com is not tracked", Control<Label>(form, "labelSender").Text);
            // The History button is expected to open a FormMultiSend.
            Control<Button>(form, "buttonHistory").PerformClick();
            Assert.Single(Application.OpenForms.OfType<FormMultiSend>());
        }
    }
}

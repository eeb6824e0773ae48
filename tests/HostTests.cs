/*
 * Tests of the Outlook host and of the add-in's sending path. Registering or unregistering the
 * add-in decides whether a host start loads it. A send fills the %%FNAME%% and %%LNAME%%
 * placeholders for tracked contacts and blanks them for others, and adds a tracking image only
 * when the service returns a link. The tests also check how WebPostRequest encodes its body.
 * Listen points the default proxy at a bare HttpListener, so that the test can answer or read
 * requests itself instead of the CrmServer.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MelleMex.Tests
{
    public class HostTests : AddinTest
    {
        private const string Body = "<html><body>Dear %%FNAME%% %%LNAME%%</body></html>";

        [Fact]
        public void Register_ThenStart_OpensTheFormRegion_AndUnregister_LoadsNothing()
        {
            string dll = typeof(AddinModule).Assembly.Location;
            OutlookHost.Program.Register(dll, true);
            Assert.Single(OutlookHost.Program.Start(Outlook(Email)));
            Assert.True(Application.OpenForms.OfType<ADXOlForm2>().Single().Visible);

            // After unregistering, a start of a new Outlook must load no add-in at all.
            OutlookHost.Program.Register(dll, false);
            Assert.Empty(OutlookHost.Program.Start(Outlook(Email)));
        }

        [Fact]
        public void Send_ToATrackedContact_FillsItsNames_AndTracks_ToOthers_RemovesThePlaceholders()
        {
            Outlook.Application app = Outlook(Email);
            SignIn(FormRegion(Start(app)), Key);

            string sent = OutlookHost.Program.Run(app, "send carl.de.vries@example.org|Offer|" + Body);
            // The image name is 32 lowercase hex digits, which is the form of the GUID link that
            // mail_sent.php returns.
            Assert.Matches(@"^<html><body>Dear Carl de Vries\s+<img src=""http://www\.alvimex\.example/verify/[0-9a-f]{32}\.gif"" [^>]*/></body></html>$", sent);
            // The server stores lastsent only when mail_sent.php names a known contact, so a
            // changed value shows that the send was reported.
            Assert.NotEqual("1764633600", ServiceContact("carl.de.vries@example.org").lastsent);

            sent = OutlookHost.Program.Run(app, "send nobody@example.com|Offer|" + Body);
            // For an untracked address both placeholders become empty, which leaves two spaces,
            // and no tracking image is added.
            Assert.Equal("<html><body>Dear  </body></html>", sent);
            // The history page lists only sends reported through mail_sent.php, so the untracked
            // address must not appear in it.
            string history = new WebClient().DownloadString(GlobalClass.webURL + "email-history.php");
            Assert.Contains("carl.de.vries@example.org", history);
            Assert.DoesNotContain("nobody@example.com", history);

            // A contact known by one name has no last name.
            GlobalClass.GlobalSettings.GetTracked(new MyTracked { Email = "eva.lund@example.net" }).ContactName = "Eva";
            sent = OutlookHost.Program.Run(app, "send eva.lund@example.net|Offer|" + Body);
            Assert.Matches(@"^<html><body>Dear Eva\s+<img ", sent);

            // A service that answers nothing: the names are still filled, with no tracking image,
            // and the form region refreshes, keeping the contacts it has.
            HttpListener silent = Listen();
            // This listener closes every response without a body, so the send gets no tracking
            // link back.
            Task.Run(() => { while (true) silent.GetContext().Response.Close(); });
            // It is set beforehand so that the assertion below shows the send cleared it during
            // the refresh.
            GlobalClass.CheckTrackingUpdate = true;
            sent = OutlookHost.Program.Run(app, "send carl.de.vries@example.org|Offer|" + Body);
            silent.Close();
            Assert.Equal("<html><body>Dear Carl de Vries</body></html>", sent);
            Assert.False(GlobalClass.CheckTrackingUpdate);
            Assert.Equal(3, GlobalClass.GlobalSettings.Tracked.Count);
        }

        /// <summary>
        /// Each call moves the default proxy, so every later request in the test goes to this
        /// listener instead of the CrmServer.
        /// </summary>
        private static HttpListener Listen()
        {
            int port = FreePort();
            HttpListener service = new HttpListener();
            service.Prefixes.Add("http://*:" + port + "/");
            service.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            return service;
        }

        [Fact]
        public async Task WebPostRequest_SendsTheFieldsInOrder_WithTheValuesEscaped()
        {
            HttpListener service = Listen();
            WebPostRequest wpr = new WebPostRequest(GlobalClass.webURL + "func/mail_sent.php");
            wpr.Add("subj", "Re: a&b=c d");
            wpr.Add("key", "ab+/=");
            wpr.Add("subj", null);
            // GetResponse blocks until the listener answers, so it runs on another task while this
            // thread accepts the request.
            Task<string> answer = Task.Run(() => wpr.GetResponse());

            HttpListenerContext context = service.GetContext();
            string received = new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.Close();
            await answer;
            service.Close();
            // The fields keep the order in which they were added, including the repeated name.
            // Spaces become %20 and reserved characters are escaped, and the null value is sent as
            // empty.
            Assert.Equal("subj=Re%3A%20a%26b%3Dc%20d&key=ab%2B%2F%3D&subj=", received);
        }
    }
}

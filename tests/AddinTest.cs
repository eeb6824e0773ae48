/*
 * Base fixture for the add-in tests. Each test instance gets its own configuration folder through
 * XDG_CONFIG_HOME, a CrmServer on a free loopback port reached through the default web proxy, and
 * freshly reset GlobalClass statics. Dispose closes every open form, stops the server and deletes
 * the folder. The helpers build an in-memory Outlook with accounts, register and start the add-in
 * through OutlookHost, reach private fields and named controls, sign in, and read a contact back
 * from the server. Parallel runs are turned off for the assembly because this setup changes
 * process-wide state: an environment variable, the default proxy and static fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using AddinExpress.OL;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelleMex.Tests
{
    /// <summary>
    /// Each test gets its own settings folder and a CRM stand-in with the sample data on loopback,
    /// reached through the proxy setting; add-ins are registered and loaded as the host does.
    /// </summary>
    public abstract class AddinTest : IDisposable
    {
        /// <summary>
        /// The account that signs in; ServiceContact hashes Key with GlobalClass.Hash to build the
        /// service key.
        /// </summary>
        protected const string Email = "user@example.com";
        protected const string Key = "4711";
        /// <summary>
        /// A GUID in the name gives every test its own folder, so no test reads settings that
        /// another one saved.
        /// </summary>
        private readonly string configDir = Path.Combine(Path.GetTempPath(), "mellemex-" + Guid.NewGuid().ToString("N"));
        private readonly CrmServer.CrmServer server = new CrmServer.CrmServer("sample-data.json");

        protected AddinTest()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configDir);
            int port = FreePort();
            server.Start(port);
            // Every WebRequest is sent to the CrmServer through this proxy, whatever host
            // GlobalClass.webURL names, because the server listens on every host name for its
            // port.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            // The statics would otherwise carry sign-in state and settings over from the previous
            // test.
            GlobalClass.GlobalSettings = new Settings();
            GlobalClass.isLoggedIn = false;
            GlobalClass.first_load = false;
        }

        public void Dispose()
        {
            // ToList takes a copy first, because disposing a form can change OpenForms while it is
            // being looped over.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            server.Stop();
            if (Directory.Exists(configDir))
                Directory.Delete(configDir, true);
        }

        protected static int FreePort()
        {
            // Port 0 lets the operating system pick a free port, which is read back and then
            // released for the caller to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static Outlook.Application Outlook(params string[] accounts)
        {
            Outlook.Application app = new Outlook.Application();
            foreach (string account in accounts)
                app.AddAccount(account);
            return app;
        }

        /// <summary>
        /// Registers the add-in and starts it in the given Outlook, as start.sh does.
        /// </summary>
        protected static AddinModule Start(Outlook.Application app)
        {
            OutlookHost.Program.Register(typeof(AddinModule).Assembly.Location, true);
            // Single throws unless the host started exactly one add-in.
            return (AddinModule)OutlookHost.Program.Start(app).Single();
        }

        protected static T Field<T>(object owner, string name)
        {
            // GetField gives null for an unknown name, so a misspelt field fails here with a
            // NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        protected static ADXOlForm2 FormRegion(AddinModule module)
        {
            // The first form item's first instance is the form region the add-in opened in the
            // active explorer.
            return (ADXOlForm2)Field<ADXOlFormsManager>(module, "adxOlFormsManager1").Items[0].FormInstances(0);
        }

        protected static T Control<T>(Form form, string name) where T : Control
        {
            // Find with true also searches nested containers, and Single fails if the name matches
            // no control or several.
            return (T)form.Controls.Find(name, true).Single();
        }

        protected static void SignIn(ADXOlForm2 form, string key)
        {
            Control<TextBox>(form, "textBoxEmail").Text = Email;
            Control<TextBox>(form, "textBoxKey").Text = key;
            Control<Button>(form, "buttonSignIn").PerformClick();
        }

        /// <summary>
        /// The service's record of a tracked contact, read with the sample account's key.
        /// </summary>
        protected static webJson ServiceContact(string email)
        {
            WebPostRequest wpr = new WebPostRequest(GlobalClass.webURL + "func/tracking.php");
            wpr.Add("em", Email);
            wpr.Add("key", GlobalClass.ComputeHash(Key + GlobalClass.Hash));
            // The server answers tracking.php with the contacts array; Single requires exactly one
            // entry whose email matches the argument exactly, case included.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<webJson[]>(wpr.GetResponse()).Single(c => c.email == email);
        }
    }
}

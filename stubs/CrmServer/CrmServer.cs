/*
 * Stand-in for the CRM web service (http://www.crmservice.example/) that MelleMex talks to, which
 * cannot be had here. Started as CrmServer.exe <data.json> [port], it listens on every host name for
 * that port, so the add-in reaches it through a proxy setting. It keeps the one account of the data
 * file (its stages and contacts) in memory and answers the service's func/ calls, which it refuses
 * unless em is the account's email and key is Base64(SHA-256(UTF-16LE(accountid + secret))), and
 * serves plain versions of the pages that FormMultiSend shows.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CrmServer
{
    public class CrmServer
    {
        private const string Menu = "<ul><li id=\"menu-settings\">Settings</li><li id=\"menu-account\">Account</li>"
            + "<li id=\"menu-template\">Templates</li><li id=\"menu-history\">History</li></ul>";
        private JObject data;
        private JArray sends = new JArray();
        private HttpListener listener = new HttpListener();

        public static void Main(string[] args)
        {
            new CrmServer(args[0]).Start(args.Length > 1 ? int.Parse(args[1]) : 8080);
            Console.WriteLine("CRM service stand-in listening on port {0}", args.Length > 1 ? args[1] : "8080");
            Thread.Sleep(Timeout.Infinite);
        }

        public CrmServer(string dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string page = context.Request.Url.AbsolutePath.TrimStart('/');
                string answer;
                if (page.StartsWith("func/"))
                {
                    context.Response.ContentType = "application/json";
                    answer = Function(page, ReadForm(context.Request));
                }
                else
                {
                    context.Response.ContentType = "text/html; charset=utf-8";
                    answer = Page(page, context.Request.QueryString);
                }
                if (answer == null)
                {
                    context.Response.StatusCode = 404;
                    answer = "Not found";
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            NameValueCollection form = new NameValueCollection();
            foreach (string field in new StreamReader(request.InputStream).ReadToEnd().Split('&'))
            {
                string[] pair = field.Split(new char[] { '=' }, 2);
                form.Add(Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
            }
            return form;
        }

        private string Key()
        {
            byte[] hash = SHA256.Create().ComputeHash(Encoding.Unicode.GetBytes((string)data["accountid"] + (string)data["secret"]));
            return Convert.ToBase64String(hash);
        }

        private JObject Contact(string email)
        {
            foreach (JObject contact in data["contacts"])
                if (string.Equals((string)contact["email"], email, StringComparison.OrdinalIgnoreCase))
                    return contact;
            return null;
        }

        private string Function(string page, NameValueCollection form)
        {
            bool list = page == "func/stages.php" || page == "func/tracking.php";
            if (form["em"] != (string)data["email"] || form["key"] != Key())
            {
                string refused = "{\"errors\":\"Invalid email or key.\"}";
                return list ? "[" + refused + "]" : refused;
            }
            JObject contact = Contact(form["contact"]);
            switch (page)
            {
                case "func/stages.php":
                    return data["stages"].ToString();
                case "func/tracking.php":
                    return data["contacts"].ToString();
                case "func/mail_sent.php":
                    string link = Guid.NewGuid().ToString("N");
                    if (contact != null) contact["lastsent"] = form["sent"];
                    sends.Add(new JObject { { "link", link }, { "contact", form["contact"] }, { "subject", form["subj"] }, { "sent", form["sent"] } });
                    return new JObject { { "errors", "" }, { "link", link } }.ToString();
                case "func/mail_received.php":
                    if (contact != null) contact["lastreceived"] = form["rec"];
                    return "{\"errors\":\"\"}";
            }
            return null;
        }

        private string Page(string page, NameValueCollection query)
        {
            string body;
            switch (page)
            {
                case "ol-multi.php":
                    body = "<h1>Send to due contacts</h1><ul id=\"divEmails\"></ul><input id=\"messageSubject\" />"
                        + "<textarea id=\"messageBody\"></textarea><button id=\"btn_send\">Send</button>";
                    break;
                case "email-compose.php":
                    body = "<h1>Templates</h1><button id=\"savedModalButton\">OK</button>";
                    break;
                case "my-account.php":
                    body = "<h1>My account</h1><p>E-mail: " + WebUtility.HtmlEncode((string)data["email"]) + "</p><p>Key: "
                        + WebUtility.HtmlEncode((string)data["accountid"]) + "</p><button id=\"savedModalButton\">OK</button>";
                    break;
                case "email-contact-type.php":
                    body = "<h1>Settings</h1><button id=\"savedModalButton\">OK</button><button id=\"savedModalButton2\">Close</button>"
                        + "<button id=\"btn_login\">Update</button>";
                    break;
                case "email-history.php":
                    body = "<h1>History</h1><ul>";
                    foreach (JObject send in sends)
                        if (string.IsNullOrEmpty(query["email"]) || string.Equals((string)send["contact"], query["email"], StringComparison.OrdinalIgnoreCase))
                            body += "<li>" + WebUtility.HtmlEncode(send["contact"] + ": " + send["subject"]) + "</li>";
                    body += "</ul>";
                    break;
                default:
                    return null;
            }
            return "<html><body>" + Menu + body + "</body></html>";
        }
    }
}

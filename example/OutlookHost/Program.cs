/*
 * The example that plays Outlook for MelleMex, on the Outlook and Add-in Express stand-ins.
 *   OutlookHost register <add-in dll>     runs the add-in's [ComRegisterFunction], as regasm does
 *   OutlookHost unregister <add-in dll>   runs its [ComUnregisterFunction]
 *   OutlookHost <account email>...        an Outlook with those accounts: loads the registered
 *       add-ins, shows their form regions, then reads commands from standard input until quit:
 *       mail <from>|<subject>                       a message arrives in the first account's Inbox
 *       send <to>[;<to>...]|<subject>|<html body>  the user sends; prints the body as sent
 *       select <n>                                  selects the n-th Inbox message
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length == 2 && (args[0] == "register" || args[0] == "unregister"))
            {
                Register(args[1], args[0] == "register");
                return;
            }
            Outlook.Application app = new Outlook.Application();
            foreach (string account in args)
                app.AddAccount(account);
            List<ADXAddinModule> addins = Start(app);
            Console.WriteLine("{0} add-in(s) loaded", addins.Count);

            Control ui = new Control();
            IntPtr handle = ui.Handle;
            Thread input = new Thread(delegate()
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                    ui.Invoke(new MethodInvoker(delegate { Console.WriteLine(Run(app, line.Trim())); }));
                ui.Invoke(new MethodInvoker(delegate
                {
                    foreach (ADXAddinModule addin in addins)
                        addin.OnBeginShutdown();
                    System.Windows.Forms.Application.ExitThread();
                }));
            });
            input.IsBackground = true;
            input.Start();
            System.Windows.Forms.Application.Run();
        }

        public static void Register(string dll, bool register)
        {
            Type attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            foreach (Type type in Assembly.LoadFrom(dll).GetExportedTypes())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    if (method.IsDefined(attribute, false))
                        method.Invoke(null, new object[] { type });
        }

        /// <summary>
        /// Loads and connects every registered add-in, as Outlook does at its start.
        /// </summary>
        public static List<ADXAddinModule> Start(Outlook.Application app)
        {
            List<ADXAddinModule> addins = new List<ADXAddinModule>();
            if (!File.Exists(ADXAddinModule.RegistrationFile))
                return addins;
            foreach (string line in File.ReadAllLines(ADXAddinModule.RegistrationFile))
            {
                string[] entry = line.Split('|');
                // The add-in's own folder serves what it needs, as it does under Office.
                AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
                {
                    string path = Path.Combine(Path.GetDirectoryName(entry[1]), new AssemblyName(e.Name).Name + ".dll");
                    return File.Exists(path) ? Assembly.LoadFrom(path) : null;
                };
                ADXAddinModule addin = (ADXAddinModule)Activator.CreateInstance(Assembly.LoadFrom(entry[1]).GetType(entry[0]));
                addin.OnConnection(app);
                addin.OnStartupComplete();
                addins.Add(addin);
            }
            return addins;
        }

        public static string Run(Outlook.Application app, string command)
        {
            string[] words = command.Split(new char[] { ' ' }, 2);
            string[] fields = words.Length > 1 ? words[1].Split('|') : new string[0];
            try
            {
                switch (words[0])
                {
                    case "mail":
                        return "received: " + app.Deliver(fields[0], fields[1]).Subject;
                    case "send":
                        Outlook.MailItem mail = (Outlook.MailItem)app.CreateItem(Outlook.OlItemType.olMailItem);
                        mail.To = fields[0];
                        mail.Subject = fields[1];
                        mail.HTMLBody = fields[2];
                        mail.Send();
                        return mail.HTMLBody;
                    case "select":
                        Outlook.MailItem selected = (Outlook.MailItem)app.GetNamespace("MAPI").GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox).Items.Item(int.Parse(fields[0]));
                        app.ActiveExplorer().ClearSelection();
                        app.ActiveExplorer().AddToSelection(selected);
                        return "selected: " + selected.Subject;
                }
            }
            catch (Exception e)
            {
                return "error: " + e.Message;
            }
            return "commands: mail <from>|<subject>, send <to>[;<to>...]|<subject>|<html body>, select <n>, quit";
        }
    }
}

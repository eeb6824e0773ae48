/*
 * Hosts a fixed-size embedded browser that loads server pages, then wires native handlers into
 * each page once it finishes loading. The public display and navigate methods point the browser at
 * a page. The DocumentCompleted handler then matches the loaded address against known pages,
 * attaching close, send or flag-setting handlers to their buttons, and menu handlers on every
 * non-blank page. On the multi-send page the addresses in ADXOlForm2.EmailMultiList are rendered
 * into the page. Its send button reads the subject and body back and sends one separate message
 * per address through Outlook. Closing the form by any route disposes it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using System.Reflection;

namespace MelleMex
{
    public class FormMultiSend : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.WebBrowser webBrowser1;

        public FormMultiSend()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The browser and the form each have equal minimum and maximum sizes, so the window cannot
        /// be resized. The initial about:blank address raises DocumentCompleted once, and the
        /// handler ignores it.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMultiSend));
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            this.webBrowser1.AllowWebBrowserDrop = false;
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser1.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.Margin = new System.Windows.Forms.Padding(0);
            this.webBrowser1.MaximumSize = new System.Drawing.Size(800, 600);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(800, 600);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.ScriptErrorsSuppressed = true;
            this.webBrowser1.ScrollBarsEnabled = false;
            this.webBrowser1.Size = new System.Drawing.Size(800, 600);
            this.webBrowser1.TabIndex = 0;
            this.webBrowser1.Url = new System.Uri("about:blank", System.UriKind.Absolute);
            this.webBrowser1.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);
            // 
            // FormMultiSend
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(808, 611);
            this.Controls.Add(this.webBrowser1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(816, 638);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(816, 638);
            this.Name = "FormMultiSend";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Alvimex";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormMultiSend_FormClosed);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Runs after every completed load, and each load yields a new document, so handlers are
        /// attached again each time. Addresses are compared case-insensitively but must match
        /// whole, so my-account.php?fl=1 does not match the fl=2 branch and gets only menu
        /// handlers.
        /// </summary>
        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (string.Compare(webBrowser1.Url.ToString(), "about:blank", true) != 0)
            {
                // Only the multi-send page gets the send handler and the recipient list;
                // displayMail is called here because divEmails can only be found once the document
                // has loaded.
                if (string.Compare(webBrowser1.Url.ToString(), GlobalClass.webURL + "ol-multi.php", true) == 0)
                {
                    HtmlElement btnSend = webBrowser1.Document.GetElementById("btn_send");
                    // A click runs the native send, which sends every message before closing the
                    // form.
                    btnSend.AttachEventHandler("onclick", delegate(Object o, EventArgs arg)
                    {
                        CloseAndSendMail();
                    });

                    displayMail();
                }
                else if (string.Compare(webBrowser1.Url.ToString(), GlobalClass.webURL + "email-compose.php", true) == 0)
                {
                    // GetElementById returns null when the id is absent, so the attach call
                    // throws; the empty catch then leaves the page usable without the close
                    // behaviour.
                    try
                    {
                        HtmlElement btnSavedOk = webBrowser1.Document.GetElementById("savedModalButton");
                        btnSavedOk.AttachEventHandler("onclick", delegate(Object o, EventArgs arg)
                        {
                            Close();
                            this.Dispose();
                        });
                    }
                    catch { }
                }
                else if (string.Compare(webBrowser1.Url.ToString(), GlobalClass.webURL + "my-account.php?fl=2", true) == 0)
                {
                    try
                    {
                        HtmlElement btnSavedOk = webBrowser1.Document.GetElementById("savedModalButton");
                        btnSavedOk.AttachEventHandler("onclick", delegate(Object o, EventArgs arg)
                        {
                            Close();
                            this.Dispose();
                        });
                    }
                    catch { }
                }
                else if (string.Compare(webBrowser1.Url.ToString(), GlobalClass.webURL + "email-contact-type.php", true) == 0)
                {
                    // The three lookups are attached in order, so if a later element is missing
                    // the handlers already attached stay in place and the catch skips the rest.
                    try
                    {
                        HtmlElement btnSavedOk = webBrowser1.Document.GetElementById("savedModalButton");
                        HtmlElement btnSavedOk2 = webBrowser1.Document.GetElementById("savedModalButton2");
                        HtmlElement btn_login = webBrowser1.Document.GetElementById("btn_login");
                        btnSavedOk.AttachEventHandler("onclick", delegate(Object o, EventArgs arg)
                        {
                            Close();
                            this.Dispose();
                        });

                        btnSavedOk2.AttachEventHandler("onclick", delegate(Object o, EventArgs arg)
                        {
                            Close();
                            this.Dispose();
                        });

                        btn_login.AttachEventHandler("onclick", delegate(Object o, EventArgs arg)
                        {
                            // Only raises the shared flag; the form stays open so the page can
                            // continue.
                            GlobalClass.CheckTrackingUpdate = true;
                        });
                    }
                    catch { }
                }
            }


            // Menu wiring runs for every non-blank page, including those handled above, so each
            // page shown is expected to carry all four menu ids.
            if (string.Compare(webBrowser1.Url.ToString(), "about:blank", true) != 0)
            {
                HtmlElement settingsSelect = webBrowser1.Document.GetElementById("menu-settings");
                HtmlElement accountSelect = webBrowser1.Document.GetElementById("menu-account");
                HtmlElement templateSelect = webBrowser1.Document.GetElementById("menu-template");
                HtmlElement statsSelect = webBrowser1.Document.GetElementById("menu-history");

                settingsSelect.AttachEventHandler("onclick", delegate(Object o, EventArgs arg)
                {
                    displaySettings();
                });

                accountSelect.AttachEventHandler("onclick", delegate(Object o, EventArgs arg)
                {
                    displayAccount();
                });

                templateSelect.AttachEventHandler("onclick", delegate(Object o, EventArgs arg)
                {
                    displayTemplate();
                });

                statsSelect.AttachEventHandler("onclick", delegate(Object o, EventArgs arg)
                {
                    // An empty sender selects the unfiltered history view.
                    displayStats("");
                });
            }
        }

        public void displaySettings()
        {
            webBrowser1.Navigate(GlobalClass.webURL + "email-contact-type.php");
        }

        public void displayStats(string sender)
        {
            string stringUrl = GlobalClass.webURL + "email-history.php";
            string utcOffset = System.TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalSeconds.ToString();
            if (sender != string.Empty)
            {
                stringUrl = stringUrl + "?email=" + sender;
                stringUrl = stringUrl + "&current=" + utcOffset;
            }
            else
            {
                stringUrl = stringUrl + "?current=" + utcOffset;
            }
            webBrowser1.Navigate(stringUrl);
        }

        public void displayAccount()
        {
            webBrowser1.Navigate(GlobalClass.webURL + "my-account.php");
        }

        public void displayAccountFirstLoad()
        {
            webBrowser1.Navigate(GlobalClass.webURL + "my-account.php?fl=1");
        }

        public void displayTemplate()
        {
            webBrowser1.Navigate(GlobalClass.webURL + "email-compose.php");
        }

        public void navigateMulti()
        {
            webBrowser1.Navigate(GlobalClass.webURL + "ol-multi.php");
        }

        /// <summary>
        /// Each address is looked up through GetTracked, and the returned record's ContactName and
        /// Email, HTML-encoded, fill one list item. The shown email therefore comes from the
        /// record, not the list. All markup is built first and assigned once, replacing divEmails'
        /// contents; an empty list clears it.
        /// </summary>
        public void displayMail()
        {
            List<string> lstMail = ADXOlForm2.EmailMultiList;

            HtmlElement htmlRecipient = webBrowser1.Document.GetElementById("divEmails");
            string htmlRecipientValue = "";

            for (int i = 0; i < lstMail.Count; i++)
            {
                MyTracked myTracked = new MyTracked();
                myTracked.Email = lstMail[i];

                MyTracked myIndTracked = GlobalClass.GlobalSettings.GetTracked(myTracked);

                htmlRecipientValue = htmlRecipientValue + "<li class=\"vcard\">" + Environment.NewLine;
                htmlRecipientValue = htmlRecipientValue + "<h5 class=\"fn\">";
                htmlRecipientValue = htmlRecipientValue + System.Net.WebUtility.HtmlEncode(myIndTracked.ContactName);
                htmlRecipientValue = htmlRecipientValue + "</h5>" + Environment.NewLine;
                htmlRecipientValue = htmlRecipientValue + "<h6><a href=\"#\" class=\"email\">";
                htmlRecipientValue = htmlRecipientValue + System.Net.WebUtility.HtmlEncode(myIndTracked.Email);
                htmlRecipientValue = htmlRecipientValue + "</a></h6>" + Environment.NewLine;
                htmlRecipientValue = htmlRecipientValue + "</li>" + Environment.NewLine;
            }

            htmlRecipient.InnerHtml = htmlRecipientValue;
        }

        /// <summary>
        /// Subject and body are read from the fields' current values at click time. A new mail item
        /// is created per address, so each recipient gets a separate message.
        /// </summary>
        public void CloseAndSendMail()
        {
            HtmlElement htmlMessageSubject = webBrowser1.Document.GetElementById("messageSubject");
            HtmlElement htmlMessageBody = webBrowser1.Document.GetElementById("messageBody");

            string strMessageSubject = htmlMessageSubject.GetAttribute("value").ToString();
            string strMessageBody = htmlMessageBody.GetAttribute("value").ToString();

            List<string> lstMail = ADXOlForm2.EmailMultiList;

            Outlook._Application olApplication = AddinModule.CurrentInstance.OutlookApp;

            for (int i = 0; i < lstMail.Count; i++)
            {
                Outlook._MailItem eMail = olApplication.CreateItem(Outlook.OlItemType.olMailItem) as Outlook._MailItem;
                eMail.Subject = strMessageSubject;
                // Display comes before HTMLBody is read, so the composed text is placed ahead of
                // whatever HTML body the displayed item already holds.
                eMail.Display(System.Reflection.Missing.Value);
                eMail.HTMLBody = strMessageBody + eMail.HTMLBody;
                eMail.To = lstMail[i];
                eMail.Send();

                if (eMail != null)
                {
                    // Releases each item's COM reference inside the loop rather than leaving it
                    // until garbage collection.
                    Marshal.ReleaseComObject(eMail);
                }
            }

            // Closing happens only after every address has been sent.
            Close();
            this.Dispose(); 
        }

        private void FormMultiSend_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Disposing here covers closing through the title bar, which bypasses the button
            // handlers.
            this.Dispose();
        }
    }
}

/*
 * The form region shown under the reading pane of mail items. Until a profile is saved it asks for
 * the account's email and key and signs in with them; from then on it shows the selected mail's
 * sender (contact name, stage and days to the next contact) and the tracked contacts due for
 * contact, whose addresses make EmailMultiList for FormMultiSend. AddinModule refreshes it through
 * updateStages, updateTracking, updateDisplay and updateNextContacts.
 */
using System;
using System.Collections.Generic;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MelleMex
{
    public class ADXOlForm2 : AddinExpress.OL.ADXOlForm
    {
        /// <summary>
        /// Static, so every instance of this form shares one list. updateNextContacts swaps in a
        /// new list instead of clearing this one, so anything still holding the old reference keeps
        /// the old addresses.
        /// </summary>
        public static List<string> EmailMultiList = new List<string>();

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panelLogin;
        private System.Windows.Forms.Label labelEmail;
        private System.Windows.Forms.TextBox textBoxEmail;
        private System.Windows.Forms.Label labelKey;
        private System.Windows.Forms.TextBox textBoxKey;
        private System.Windows.Forms.Button buttonSignIn;
        private System.Windows.Forms.Label labelErrors;
        private System.Windows.Forms.Panel panelTracking;
        private System.Windows.Forms.Label labelSender;
        private System.Windows.Forms.Button buttonHistory;
        private System.Windows.Forms.ListBox listBoxNextContacts;
        private System.Windows.Forms.Button buttonMultiSend;

        public ADXOlForm2()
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
        /// Both panels fill the whole form and start hidden. One of them appears only once
        /// ADXOlForm2_Load or buttonSignIn_Click makes it visible. The Load and ADXSelectionChange
        /// handlers are attached here, so this must run in the constructor before the form loads.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelLogin = new System.Windows.Forms.Panel();
            this.labelEmail = new System.Windows.Forms.Label();
            this.textBoxEmail = new System.Windows.Forms.TextBox();
            this.labelKey = new System.Windows.Forms.Label();
            this.textBoxKey = new System.Windows.Forms.TextBox();
            this.buttonSignIn = new System.Windows.Forms.Button();
            this.labelErrors = new System.Windows.Forms.Label();
            this.panelTracking = new System.Windows.Forms.Panel();
            this.labelSender = new System.Windows.Forms.Label();
            this.buttonHistory = new System.Windows.Forms.Button();
            this.listBoxNextContacts = new System.Windows.Forms.ListBox();
            this.buttonMultiSend = new System.Windows.Forms.Button();
            this.panelLogin.SuspendLayout();
            this.panelTracking.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelLogin
            // 
            this.panelLogin.Controls.Add(this.labelEmail);
            this.panelLogin.Controls.Add(this.textBoxEmail);
            this.panelLogin.Controls.Add(this.labelKey);
            this.panelLogin.Controls.Add(this.textBoxKey);
            this.panelLogin.Controls.Add(this.buttonSignIn);
            this.panelLogin.Controls.Add(this.labelErrors);
            this.panelLogin.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelLogin.Name = "panelLogin";
            this.panelLogin.Visible = false;
            // 
            // labelEmail
            // 
            this.labelEmail.Location = new System.Drawing.Point(8, 11);
            this.labelEmail.Name = "labelEmail";
            this.labelEmail.Size = new System.Drawing.Size(40, 13);
            this.labelEmail.Text = "E-mail";
            // 
            // textBoxEmail
            // 
            this.textBoxEmail.Location = new System.Drawing.Point(52, 8);
            this.textBoxEmail.Name = "textBoxEmail";
            this.textBoxEmail.Size = new System.Drawing.Size(180, 20);
            this.textBoxEmail.TabIndex = 0;
            // 
            // labelKey
            // 
            this.labelKey.Location = new System.Drawing.Point(240, 11);
            this.labelKey.Name = "labelKey";
            this.labelKey.Size = new System.Drawing.Size(30, 13);
            this.labelKey.Text = "Key";
            // 
            // textBoxKey
            // 
            this.textBoxKey.Location = new System.Drawing.Point(274, 8);
            this.textBoxKey.Name = "textBoxKey";
            this.textBoxKey.Size = new System.Drawing.Size(120, 20);
            this.textBoxKey.TabIndex = 1;
            // 
            // buttonSignIn
            // 
            this.buttonSignIn.Location = new System.Drawing.Point(402, 6);
            this.buttonSignIn.Name = "buttonSignIn";
            this.buttonSignIn.Size = new System.Drawing.Size(75, 23);
            this.buttonSignIn.TabIndex = 2;
            this.buttonSignIn.Text = "Sign in";
            this.buttonSignIn.Click += new System.EventHandler(this.buttonSignIn_Click);
            // 
            // labelErrors
            // 
            this.labelErrors.ForeColor = System.Drawing.Color.Red;
            this.labelErrors.Location = new System.Drawing.Point(8, 36);
            this.labelErrors.Name = "labelErrors";
            this.labelErrors.Size = new System.Drawing.Size(470, 13);
            // 
            // panelTracking
            // 
            this.panelTracking.Controls.Add(this.labelSender);
            this.panelTracking.Controls.Add(this.buttonHistory);
            this.panelTracking.Controls.Add(this.listBoxNextContacts);
            this.panelTracking.Controls.Add(this.buttonMultiSend);
            this.panelTracking.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelTracking.Name = "panelTracking";
            this.panelTracking.Visible = false;
            // 
            // labelSender
            // 
            this.labelSender.Location = new System.Drawing.Point(8, 11);
            this.labelSender.Name = "labelSender";
            this.labelSender.Size = new System.Drawing.Size(300, 40);
            // 
            // buttonHistory
            // 
            this.buttonHistory.Location = new System.Drawing.Point(8, 56);
            this.buttonHistory.Name = "buttonHistory";
            this.buttonHistory.Size = new System.Drawing.Size(75, 23);
            this.buttonHistory.TabIndex = 0;
            this.buttonHistory.Text = "History";
            this.buttonHistory.Click += new System.EventHandler(this.buttonHistory_Click);
            // 
            // listBoxNextContacts
            // 
            this.listBoxNextContacts.Location = new System.Drawing.Point(316, 8);
            this.listBoxNextContacts.Name = "listBoxNextContacts";
            this.listBoxNextContacts.Size = new System.Drawing.Size(300, 69);
            this.listBoxNextContacts.TabIndex = 1;
            // 
            // buttonMultiSend
            // 
            this.buttonMultiSend.Location = new System.Drawing.Point(624, 8);
            this.buttonMultiSend.Name = "buttonMultiSend";
            this.buttonMultiSend.Size = new System.Drawing.Size(75, 23);
            this.buttonMultiSend.TabIndex = 2;
            this.buttonMultiSend.Text = "Send to due";
            this.buttonMultiSend.Click += new System.EventHandler(this.buttonMultiSend_Click);
            // 
            // ADXOlForm2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(708, 86);
            this.Controls.Add(this.panelLogin);
            this.Controls.Add(this.panelTracking);
            this.Name = "ADXOlForm2";
            this.Text = "Alvimex";
            this.Load += new System.EventHandler(this.ADXOlForm2_Load);
            this.ADXSelectionChange += new System.EventHandler(this.ADXOlForm2_ADXSelectionChange);
            this.panelLogin.ResumeLayout(false);
            this.panelLogin.PerformLayout();
            this.panelTracking.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// A saved profile means the user signed in before. Without one the sign-in fields show,
        /// and on the first load the service's account page opens, which shows the key.
        /// </summary>
        private void ADXOlForm2_Load(object sender, EventArgs e)
        {
            // The settings are read before GetEmail is tested. A GetEmail of "-1" is the one value
            // this code treats as having no saved profile.
            GlobalClass.GlobalSettings.Load();
            if (GlobalClass.GlobalSettings.GetEmail != "-1")
            {
                GlobalClass.isLoggedIn = true;
                // The errors text from both refreshes is thrown away here. If the service refuses,
                // the stages and contacts keep what Load read, and the tracking panel still shows.
                updateStages();
                updateTracking();
                showTracking();
            }
            else
            {
                panelLogin.Visible = true;
                if (GlobalClass.first_load)
                {
                    // The flag is cleared before the window opens. A later Load without a profile
                    // therefore skips the account page, as long as nothing sets the flag again.
                    GlobalClass.first_load = false;
                    FormMultiSend formMultiSend = new FormMultiSend();
                    formMultiSend.Show();
                    formMultiSend.displayAccountFirstLoad();
                }
            }
        }

        /// <summary>
        /// The profile is kept only when the service accepts the email and key; otherwise its
        /// errors text shows and the user stays signed out.
        /// </summary>
        private void buttonSignIn_Click(object sender, EventArgs e)
        {
            // postProfile reads the email and key only through GlobalSettings, never from the text
            // boxes. So the profile has to be added before the first request.
            MySettings profile = new MySettings();
            profile.Email = textBoxEmail.Text.Trim();
            profile.AccountID = textBoxKey.Text.Trim();
            GlobalClass.GlobalSettings.Add(profile);

            // Tracking is requested only when the stages came back without errors. Only the first
            // errors text found is shown; for example, a refused stages request means
            // updateTracking is never called.
            string errors = updateStages();
            if (errors == string.Empty)
            {
                errors = updateTracking();
            }
            if (errors != string.Empty)
            {
                labelErrors.Text = errors;
                // The profile is removed by the trimmed email, the same text it was added under.
                GlobalClass.GlobalSettings.Remove(profile.Email);
                return;
            }
            GlobalClass.isLoggedIn = true;
            GlobalClass.GlobalSettings.Save();
            showTracking();
        }

        /// <summary>
        /// Only switches the panels and refills the sender label and the due list from the settings
        /// already in memory. It sends no request.
        /// </summary>
        private void showTracking()
        {
            panelLogin.Visible = false;
            panelTracking.Visible = true;
            updateDisplay();
            updateNextContacts();
        }

        /// <summary>
        /// Posts the profile's email and key to one of the service's functions and returns its
        /// answer, a list that holds one entry with errors set when the service refuses.
        /// </summary>
        private List<webJson> postProfile(string function)
        {
            // The key is not posted as typed. AccountID is joined with GlobalClass.Hash and passed
            // through ComputeHash, while the email goes as the em field.
            WebPostRequest wpr = new WebPostRequest(GlobalClass.webURL + function);
            wpr.Add("em", GlobalClass.GlobalSettings.GetEmail);
            wpr.Add("key", GlobalClass.ComputeHash(GlobalClass.GlobalSettings.GetAccountID + GlobalClass.Hash));
            // A JSON null gives a null list, which getErrors reports as no answer. Text that is
            // not JSON makes Json.NET throw out of this method to the caller.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<webJson>>(wpr.GetResponse());
        }

        /// <summary>
        /// Only the first entry's errors field counts. For example, [] gives empty (a success with
        /// nothing in it), and so does [{errors:""}], while [{errors:"bad key"}] gives "bad key".
        /// </summary>
        private static string getErrors(List<webJson> answer)
        {
            if (answer == null)
            {
                return "The service gave no answer.";
            }
            if (answer.Count > 0 && !string.IsNullOrEmpty(answer[0].errors))
            {
                return answer[0].errors;
            }
            return string.Empty;
        }

        /// <summary>
        /// Replaces the stages with the service's and saves them; returns the service's errors
        /// text, empty when it answered.
        /// </summary>
        public string updateStages()
        {
            List<webJson> answer = postProfile("func/stages.php");
            string errors = getErrors(answer);
            if (errors == string.Empty)
            {
                // The list is cleared only after a clean answer, so a refusal leaves the earlier
                // stages in place. Every entry of a clean answer becomes one stage.
                GlobalClass.GlobalSettings.Stage.Clear();
                foreach (webJson item in answer)
                {
                    MyStage stage = new MyStage();
                    stage.Stage = item.stage;
                    stage.StageID = item.stageid;
                    stage.StageContact = item.stagecontact;
                    stage.StageLength = item.stagelength;
                    stage.StageNext = item.stagenext;
                    GlobalClass.GlobalSettings.Stage.Add(stage);
                }
                // Saved straight away, so the new stages are kept even if a later request fails.
                GlobalClass.GlobalSettings.Save();
            }
            return errors;
        }

        /// <summary>
        /// Replaces the tracked contacts with the service's and saves them; returns the service's
        /// errors text, empty when it answered.
        /// </summary>
        public string updateTracking()
        {
            List<webJson> answer = postProfile("func/tracking.php");
            string errors = getErrors(answer);
            if (errors == string.Empty)
            {
                // The same pattern as updateStages: the contacts are replaced only on a clean
                // answer, one contact per entry.
                GlobalClass.GlobalSettings.Tracked.Clear();
                foreach (webJson item in answer)
                {
                    MyTracked tracked = new MyTracked();
                    tracked.Email = item.email;
                    tracked.ContactName = item.contactname;
                    tracked.Stage = item.stage;
                    tracked.Created = item.created;
                    tracked.LastSent = item.lastsent;
                    tracked.LastReceived = item.lastreceived;
                    // The service's meta field is stored as the contact's Description.
                    tracked.Description = item.meta;
                    GlobalClass.GlobalSettings.Tracked.Add(tracked);
                }
                GlobalClass.GlobalSettings.Save();
            }
            return errors;
        }

        /// <summary>
        /// Shows the selected mail's sender: contact name, stage and days to the next contact, or
        /// that the sender is not tracked.
        /// </summary>
        public void updateDisplay()
        {
            // OutlookItem is whatever the explorer selection gave. No selection, or an item that
            // is not a MailItem, blanks the label.
            Outlook.MailItem mail = this.OutlookItem as Outlook.MailItem;
            if (mail == null)
            {
                labelSender.Text = string.Empty;
                return;
            }
            // The probe carries only the sender's address, so that is the one field the lookup can
            // go on. The address is used exactly as Outlook reports it.
            MyTracked findMe = new MyTracked();
            findMe.Email = mail.SenderEmailAddress;
            if (GlobalClass.GlobalSettings.ContainsTracked(findMe))
            {
                MyTracked tracked = GlobalClass.GlobalSettings.GetTracked(findMe);
                MyStage findStage = new MyStage();
                // The contact's Stage field holds a stage ID, which is matched against the StageID
                // values in the list fetched by updateStages.
                findStage.StageID = tracked.Stage;
                MyStage stage = GlobalClass.GlobalSettings.GetStage(findStage);
                labelSender.Text = tracked.ContactName + Environment.NewLine + "Stage: " + stage.Stage + Environment.NewLine
                    + "Next contact in " + GlobalClass.getNextContact(tracked.LastReceived, tracked.LastSent, tracked.Created, tracked.Stage) + " days";
            }
            else
            {
                labelSender.Text = mail.SenderEmailAddress + " is not tracked";
            }
        }

        /// <summary>
        /// Contacts at 0 days or below are due; their addresses make EmailMultiList.
        /// </summary>
        public void updateNextContacts()
        {
            List<string> due = new List<string>();
            listBoxNextContacts.Items.Clear();
            foreach (MyTracked tracked in GlobalClass.GlobalSettings.Tracked)
            {
                // NextContact is recomputed and stored on every contact, not only the due ones.
                // For example, 3 days is not listed, while 0 or -2 is listed, for example "... -2
                // days", and that address joins the due list. Convert.ToInt32 throws if the value
                // is not an integer.
                tracked.NextContact = GlobalClass.getNextContact(tracked.LastReceived, tracked.LastSent, tracked.Created, tracked.Stage);
                if (Convert.ToInt32(tracked.NextContact) <= 0)
                {
                    listBoxNextContacts.Items.Add(tracked.ContactName + " <" + tracked.Email + "> " + tracked.NextContact + " days");
                    due.Add(tracked.Email);
                }
            }
            // The list is built apart and swapped in at the end, so EmailMultiList never holds a
            // half-built list.
            EmailMultiList = due;
        }

        private void ADXOlForm2_ADXSelectionChange(object sender, EventArgs e)
        {
            // A change of selection refreshes only the sender label. The due list is recomputed
            // only through showTracking or updateNextContacts.
            updateDisplay();
        }

        private void buttonMultiSend_Click(object sender, EventArgs e)
        {
            // Each click opens a new FormMultiSend. navigateMulti is called only after Show.
            FormMultiSend formMultiSend = new FormMultiSend();
            formMultiSend.Show();
            formMultiSend.navigateMulti();
        }

        private void buttonHistory_Click(object sender, EventArgs e)
        {
            Outlook.MailItem mail = this.OutlookItem as Outlook.MailItem;
            FormMultiSend formMultiSend = new FormMultiSend();
            formMultiSend.Show();
            // With no mail selected, displayStats gets an empty string instead of an address.
            formMultiSend.displayStats(mail == null ? string.Empty : mail.SenderEmailAddress);
        }
    }
}

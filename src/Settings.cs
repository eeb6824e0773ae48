/*
 * Keeps three in-memory lists (profile entries, tracked contacts and stages) and mirrors them to a
 * single XML file in the user's roaming application-data folder. Load reads the file into the
 * lists. Save rebuilds the whole file from the lists, so changes made through the Add and Remove
 * methods stay in memory until Save runs. Both go through CheckFile first, which creates the
 * folder and an empty Settings document when they are missing. Lookups match email addresses or
 * stage IDs case-insensitively, and the Add methods use those lookups to skip duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace MelleMex
{
    /// <summary>
    /// Each instance reads and writes the same file, so when two instances save in turn, the disk
    /// holds only the lists of the one that saved last.
    /// </summary>
    class Settings
    {
        /// <summary>
        /// These lists are public, so code that adds to them directly skips the duplicate checks
        /// that Add, AddTracked and AddStage perform.
        /// </summary>
        public List<MySettings> Items;
        public List<MyTracked> Tracked;
        public List<MyStage> Stage;

        /// <summary>
        /// The lists start empty, so Contains, Add and Save work before any Load; saving at this
        /// point writes Profile, Tracked and Stages sections with no children.
        /// </summary>
        public Settings()
        {
            this.Items = new List<MySettings>();
            this.Tracked = new List<MyTracked>();
            this.Stage = new List<MyStage>();
        }

        /// <summary>
        /// The path is recomputed on every access from the roaming application-data folder plus a
        /// fixed subfolder; FileName and CheckFile both build on it.
        /// </summary>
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
                    "AlvimexSettings.xml");
            }
        }

        /// <summary>
        /// Returns true when the folder and file exist or were just created, and false on any
        /// failure; Load and Save do nothing with the file when it returns false.
        /// </summary>
        private bool CheckFile()
        {
            try
            {
                if (Directory.Exists(DirectoryName) == false)
                {//first create the directory
                    Directory.CreateDirectory(DirectoryName);
                }
                // A fresh file holds only the declaration and an empty Settings root, so a Load
                // straight after finds no sections and adds nothing.
                if (File.Exists(FileName) == false)//has not been created
                {//create a new file
                    XmlDocument doc = new XmlDocument();
                    XmlDeclaration dec = doc.CreateXmlDeclaration(
                       "1.0", "UTF-8", null);
                    XmlElement root = doc.CreateElement("Settings");
                    doc.AppendChild(root);
                    doc.InsertBefore(dec, root);
                    doc.Save(this.FileName);
                    // Returns false when the file is still absent after the save, so callers skip
                    // reading or writing it.
                    if (File.Exists(this.FileName) == false)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                // Any IO or permission error lands here. Load then returns with the lists cleared
                // and nothing read, and Save writes nothing; the caller gets no error.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks the direct children of the root and dispatches on the section names Profile,
        /// Tracked and Stages, compared without regard to case; other sections are ignored. A
        /// malformed file makes doc.Load throw, and since only CheckFile catches errors, that
        /// exception reaches the caller after the lists have already been cleared.
        /// </summary>
        public void Load()
        {
            this.Items.Clear();
            this.Tracked.Clear();
            this.Stage.Clear();
            if (this.CheckFile())
            {
                XmlDocument doc = new XmlDocument();
                if (doc != null)
                {
                    // With no resolver, the parser does not fetch any external DTD or entity that
                    // the file refers to.
                    doc.XmlResolver = null;
                    doc.Load(this.FileName);
                    XmlNode root = doc.DocumentElement;
                    foreach (XmlNode node in root)
                    {
                        if (string.Compare(node.Name, "Profile", true) == 0)
                        {
                            foreach (XmlNode child in node)
                            {
                                // An entry is added for every child node of Profile, including one
                                // not named email; such an entry keeps the field values it was
                                // constructed with.
                                MySettings item = new MySettings();
                                if (string.Compare(child.Name, "email", true) == 0)
                                {
                                    // Empty text leaves Email as the constructor set it, so the
                                    // stored entry never gets an empty string from this step.
                                    if (child.InnerText != null && child.InnerText != string.Empty)
                                    {
                                        item.Email = child.InnerText;
                                    }
                                    // For example, <email accountid="7">abc</email> yields Email
                                    // "abc" and AccountID "7"; a missing attribute leaves
                                    // AccountID unset.
                                    if (child.Attributes["accountid"] != null)
                                    {
                                        item.AccountID = child.Attributes["accountid"].Value;
                                    }
                                }
                                this.Items.Add(item);
                                item = null;
                            }
                        }

                        else if (string.Compare(node.Name, "Tracked", true) == 0)
                        {
                            foreach (XmlNode child in node)
                            {
                                // As in Profile, every child node of Tracked produces an entry,
                                // whatever its name.
                                MyTracked item = new MyTracked();
                                if (string.Compare(child.Name, "email", true) == 0)
                                {
                                    if (child.InnerText != null && child.InnerText != string.Empty)
                                    {
                                        item.Email = child.InnerText;
                                    }
                                    // Dates and stage values are copied as raw strings without
                                    // parsing, so whatever text is stored comes back unchanged
                                    // through Save.
                                    if (child.Attributes["lastsent"] != null)
                                    {
                                        item.LastSent = child.Attributes["lastsent"].Value;
                                    }
                                    if (child.Attributes["lastreceived"] != null)
                                    {
                                        item.LastReceived = child.Attributes["lastreceived"].Value;
                                    }
                                    if (child.Attributes["created"] != null)
                                    {
                                        item.Created = child.Attributes["created"].Value;
                                    }
                                    if (child.Attributes["stage"] != null)
                                    {
                                        item.Stage = child.Attributes["stage"].Value;
                                    }
                                    // The attribute named meta fills Description, and Save writes
                                    // Description back under meta, so the two names must stay
                                    // paired.
                                    if (child.Attributes["meta"] != null)
                                    {
                                        item.Description = child.Attributes["meta"].Value;
                                    }
                                    if (child.Attributes["contactname"] != null)
                                    {
                                        item.ContactName = child.Attributes["contactname"].Value;
                                    }
                                    if (child.Attributes["nextcontact"] != null)
                                    {
                                        item.NextContact = child.Attributes["nextcontact"].Value;
                                    }
                                }
                                this.Tracked.Add(item);
                                item = null;
                            }
                        }

                        else if (string.Compare(node.Name, "Stages", true) == 0)
                        {
                            foreach (XmlNode child in node)
                            {
                                MyStage item = new MyStage();
                                // StageID, taken from the stageid attribute, is the key that
                                // ContainsStage and GetStage match on; the element's text becomes
                                // the Stage name.
                                if (string.Compare(child.Name, "stage", true) == 0)
                                {
                                    if (child.InnerText != null && child.InnerText != string.Empty)
                                    {
                                        item.Stage = child.InnerText;
                                    }
                                    if (child.Attributes["stageid"] != null)
                                    {
                                        item.StageID = child.Attributes["stageid"].Value;
                                    }
                                    if (child.Attributes["stagecontact"] != null)
                                    {
                                        item.StageContact = child.Attributes["stagecontact"].Value;
                                    }
                                    if (child.Attributes["stagelength"] != null)
                                    {
                                        item.StageLength = child.Attributes["stagelength"].Value;
                                    }
                                    if (child.Attributes["stagenext"] != null)
                                    {
                                        item.StageNext = child.Attributes["stagenext"].Value;
                                    }
                                }
                                this.Stage.Add(item);
                                item = null;
                            }
                        }
                    }//for each on root
                    root = null;
                    doc = null;
                }//if doc not null
            }//if check file
        }//end load

        /// <summary>
        /// Builds a new document from the three lists and overwrites the file with it, so anything
        /// in the file that the lists do not hold is dropped. The sections are written in the order
        /// Profile, Tracked, Stages, using the lowercase names that Load expects.
        /// </summary>
        public void Save()
        {
            if (this.CheckFile())
            {
                XmlDocument doc = new XmlDocument();
                if (doc != null)
                {
                    XmlDeclaration dec = doc.CreateXmlDeclaration(
                       "1.0", "UTF-8", null);
                    XmlElement root = doc.CreateElement("Settings");
                    doc.AppendChild(root);

                    // Each profile entry becomes an email child of the Profile section.
                    XmlElement profile = doc.CreateElement("Profile");

                    foreach (MySettings item in this.Items)
                    {
                        XmlElement element = doc.CreateElement("email");
                        element.InnerText = item.Email;
                        XmlAttribute accountAttribute = doc.CreateAttribute("accountid");
                        accountAttribute.Value = item.AccountID;
                        element.Attributes.Append(accountAttribute);
                        profile.AppendChild(element);
                    }
                    root.AppendChild(profile);

                    XmlElement tracked = doc.CreateElement("Tracked");
                    // Every tracked entry is written with all seven attributes, so the next Load
                    // finds each one present, and every field that was loaded round-trips.
                    foreach (MyTracked item in this.Tracked)
                    {
                        XmlElement element = doc.CreateElement("email");
                        element.InnerText = item.Email;
                        XmlAttribute lastsentAttribute = doc.CreateAttribute("lastsent");
                        lastsentAttribute.Value = item.LastSent;
                        element.Attributes.Append(lastsentAttribute);
                        XmlAttribute lastreceivedAttribute = doc.CreateAttribute("lastreceived");
                        lastreceivedAttribute.Value = item.LastReceived;
                        element.Attributes.Append(lastreceivedAttribute);
                        XmlAttribute createdAttribute = doc.CreateAttribute("created");
                        createdAttribute.Value = item.Created;
                        element.Attributes.Append(createdAttribute);
                        XmlAttribute stageAttribute = doc.CreateAttribute("stage");
                        stageAttribute.Value = item.Stage;
                        element.Attributes.Append(stageAttribute);
                        XmlAttribute metaAttribute = doc.CreateAttribute("meta");
                        metaAttribute.Value = item.Description;
                        element.Attributes.Append(metaAttribute);
                        XmlAttribute contactnameAttribute = doc.CreateAttribute("contactname");
                        contactnameAttribute.Value = item.ContactName;
                        element.Attributes.Append(contactnameAttribute);
                        XmlAttribute nextcontactAttribute = doc.CreateAttribute("nextcontact");
                        nextcontactAttribute.Value = item.NextContact;
                        element.Attributes.Append(nextcontactAttribute);
                        tracked.AppendChild(element);
                    }
                    root.AppendChild(tracked);

                    XmlElement stages = doc.CreateElement("Stages");
                    // Each stage becomes a stage element whose text is the Stage name, with the
                    // ID, contact, length and next values stored as attributes.
                    foreach (MyStage item in this.Stage)
                    {
                        XmlElement element = doc.CreateElement("stage");
                        element.InnerText = item.Stage;
                        XmlAttribute stageIDAttribute = doc.CreateAttribute("stageid");
                        stageIDAttribute.Value = item.StageID;
                        element.Attributes.Append(stageIDAttribute);
                        XmlAttribute stageContactAttribute = doc.CreateAttribute("stagecontact");
                        stageContactAttribute.Value = item.StageContact;
                        element.Attributes.Append(stageContactAttribute);
                        XmlAttribute stageLengthAttribute = doc.CreateAttribute("stagelength");
                        stageLengthAttribute.Value = item.StageLength;
                        element.Attributes.Append(stageLengthAttribute);
                        XmlAttribute stageNextAttribute = doc.CreateAttribute("stagenext");
                        stageNextAttribute.Value = item.StageNext;
                        element.Attributes.Append(stageNextAttribute);
                        stages.AppendChild(element);
                    }
                    root.AppendChild(stages);

                    // The declaration is inserted last, ahead of the root, so it still ends up
                    // first in the file, matching the layout CheckFile creates.
                    doc.InsertBefore(dec, root);
                    doc.Save(this.FileName);
                    doc = null;
                }
            }
        }

        /// <summary>
        /// Reports a duplicate when either the email or the account ID matches an existing entry.
        /// For example, an existing entry {Email "a", AccountID "1"} makes a new {Email "b",
        /// AccountID "1"} count as contained.
        /// </summary>
        public bool Contains(MySettings item)
        {
            foreach (MySettings itm in this.Items)
            {
                // string.Compare treats two nulls as equal, so an item with no email matches any
                // existing entry that also has none; the same holds for account IDs below.
                if (string.Compare(item.Email, itm.Email, true) == 0)
                {
                    return true;
                }
                if (string.Compare(item.AccountID, itm.AccountID, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tracked contacts are keyed on email alone, compared without regard to case; the other
        /// fields are not consulted.
        /// </summary>
        public bool ContainsTracked(MyTracked item)
        {
            foreach (MyTracked itm in this.Tracked)
            {
                if (string.Compare(item.Email, itm.Email, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stages are keyed on StageID alone, so two stages with the same name but different IDs
        /// both count as distinct.
        /// </summary>
        public bool ContainsStage(MyStage item)
        {
            foreach (MyStage itm in this.Stage)
            {
                if (string.Compare(item.StageID, itm.StageID, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the stored instance whose email matches, so changes to the result alter the list
        /// that Save writes. With no match, the argument itself comes back. For example, passing a
        /// new item with Email "X" when only "x" is stored returns the stored "x" entry.
        /// </summary>
        public MyTracked GetTracked(MyTracked item)
        {
            foreach (MyTracked itm in this.Tracked)
            {
                if (string.Compare(item.Email, itm.Email, true) == 0)
                {
                    return itm;
                }
            }
            return item;
        }

        /// <summary>
        /// Matches on StageID like ContainsStage; with no match, the argument is returned
        /// unchanged.
        /// </summary>
        public MyStage GetStage(MyStage item)
        {
            foreach (MyStage itm in this.Stage)
            {
                if (string.Compare(item.StageID, itm.StageID, true) == 0)
                {
                    return itm;
                }
            }
            return item;
        }

        /// <summary>
        /// Silently ignores the item when Contains finds a match on either email or account ID.
        /// </summary>
        public void Add(MySettings itemToAdd)
        {
            if (this.Contains(itemToAdd) == false)
            {
                this.Items.Add(itemToAdd);
            }
        }

        public void AddTracked(MyTracked trackedToAdd)
        {
            if (this.ContainsTracked(trackedToAdd) == false)
            {
                this.Tracked.Add(trackedToAdd);
            }
        }

        public void AddStage(MyStage stageToAdd)
        {
            if (this.ContainsStage(stageToAdd) == false)
            {
                this.Stage.Add(stageToAdd);
            }
        }

        /// <summary>
        /// Removes at most the first entry whose email matches without regard to case; an unknown
        /// address leaves the list unchanged.
        /// </summary>
        public void Remove(string itemToRemove)
        {
            int found = -1;
            foreach (MySettings item in this.Items)
            {
                if (string.Compare(item.Email, itemToRemove, true) == 0)
                {
                    // The index is recorded and the loop is left before removing, because removing
                    // from a List inside its own foreach would throw InvalidOperationException on
                    // the next step.
                    found = this.Items.IndexOf(item);
                    break;
                }
            }
            if (found != -1)
            {
                this.Items.RemoveAt(found);
            }
        }

        /// <summary>
        /// Uses the same find-then-remove pattern as Remove, matching on the tracked entry's email.
        /// </summary>
        public void RemoveTracked(string trackedToRemove)
        {
            int found = -1;
            foreach (MyTracked item in this.Tracked)
            {
                if (string.Compare(item.Email, trackedToRemove, true) == 0)
                {
                    found = this.Tracked.IndexOf(item);
                    break;
                }
            }
            if (found != -1)
            {
                this.Tracked.RemoveAt(found);
            }
        }

        /// <summary>
        /// Reads the first profile entry. On an empty list, ElementAt throws
        /// ArgumentOutOfRangeException, which is caught, so callers receive "-1" instead of an
        /// exception.
        /// </summary>
        public string GetEmail
        {
            get
            {
                try { return this.Items.ElementAt(0).Email; }
                catch { return "-1"; }
            }
        }

        /// <summary>
        /// Same as GetEmail, but an empty list yields an empty string instead of "-1".
        /// </summary>
        public string GetAccountID
        {
            get
            {
                try { return this.Items.ElementAt(0).AccountID; }
                catch { return ""; }
            }
        }
    }
}

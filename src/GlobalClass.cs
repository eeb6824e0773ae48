/*
 * Holds process-wide static state for settings, login details, version and usage limits, plus
 * helpers for hashing, Unix-time conversion, string cropping and next-contact scheduling. It also
 * has a MAPI interop path that resolves a name through the MAPI address book and returns the
 * recipient's SMTP proxy address. The static properties are shared by every caller with no
 * locking, so an assignment from any thread changes the value for all. getNextContact reads the
 * stage length from GlobalSettings and runs string timestamps through the Unix-time helpers.
 * GetSMTPAddress calls GetAddrBook to initialize MAPI, log on and open the address book, then
 * resolves the name and releases each COM object it opened before returning.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace MelleMex
{
    /// <summary>
    /// Static, so all members live for the whole process and the field initializers run once,
    /// before the class is first used.
    /// </summary>
    internal static class GlobalClass
    {
        #region Enums
        #endregion


        #region Globals
        //Settings
        private static Settings settingsGlobal = new Settings();
        /// <summary>
        /// Assigning replaces the shared Settings instance: code that kept a reference to the
        /// previous instance keeps reading the old one, while getNextContact always reads whichever
        /// instance is current.
        /// </summary>
        public static Settings GlobalSettings
        {
            get { return settingsGlobal; }
            set
            {
                settingsGlobal = value;
            }
        }
        //Version
        private static string version = "1.0.0";
        /// <summary>
        /// Defaults to "1.0.0" and is writable, so it reports whatever value was last assigned.
        /// </summary>
        public static string AlvimexVersion
        {
            get { return version; }
            set { version = value; }
        }
        //URL
        private static string globalWebURL = @"http://www.crmservice.example/";
        /// <summary>
        /// Read-only, with no setter, so the value can only change through the field initializer.
        /// </summary>
        public static string webURL
        {
            get { return globalWebURL; }
        }
        //Hash
        private static string globalHash = "YOUR_HASH_SECRET";
        /// <summary>
        /// Read-only; ComputeHash below does not read this value.
        /// </summary>
        public static string Hash
        {
            get { return globalHash; }
        }
        //Next Contact
        private static string nextContactRange = "Today";
        /// <summary>
        /// Free-form string defaulting to "Today"; nothing here checks what is assigned.
        /// </summary>
        public static string NextContactRange
        {
            get { return nextContactRange; }
            set { nextContactRange = value; }
        }

        //Daily Refresh
        private static DateTime dailyRefresh = DateTime.Now.Date;
        /// <summary>
        /// Starts as the local date at midnight when the static fields are initialized, not the
        /// time of any refresh, and keeps that value until a caller assigns one.
        /// </summary>
        public static DateTime DailyUpdate
        {
            get { return dailyRefresh; }
            set { dailyRefresh = value; }
        }
        //Tracking
        private static bool updateTrackingNow = false;
        /// <summary>
        /// Plain flag that starts false; this class never sets or reads it.
        /// </summary>
        public static bool CheckTrackingUpdate
        {
            get { return updateTrackingNow; }
            set { updateTrackingNow = value; }
        }

        //Start Up Cycles
        private static bool isFirstLoad = true;
        /// <summary>
        /// Starts true and stays true until a caller sets it to false.
        /// </summary>
        public static bool first_load
        {
            get { return isFirstLoad; }
            set { isFirstLoad = value; }
        }

        //Email Address and Key
        private static string emailGlobal = "";
        /// <summary>
        /// email, key and isLoggedIn are independent fields: setting isLoggedIn neither checks nor
        /// clears email or key, so callers must keep the three consistent.
        /// </summary>
        public static string email
        {
            get { return emailGlobal; }
            set
            {
                emailGlobal = value;
            }
        }
        private static string keyGlobal = "";
        public static string key
        {
            get { return keyGlobal; }
            set
            {
                keyGlobal = value;
            }
        }
        private static bool loggedInGlobal = false;
        public static bool isLoggedIn
        {
            get
            {
                return loggedInGlobal;
            }
            set
            {
                loggedInGlobal = value;
            }
        }

        //Limits
        private static int templatesGlobal = 5;
        /// <summary>
        /// Fixed limits of 5 each, exposed read-only; nothing in this class enforces them.
        /// </summary>
        public static int Templates{ get { return templatesGlobal; } }
        private static int contactsGlobal = 5;
        public static int Contacts { get { return contactsGlobal; } }
        #endregion

        #region HashPassword
        /// <summary>
        /// Hashes the UTF-16 little-endian bytes of input with SHA-256 and returns the 32-byte
        /// digest as Base64, which is always 44 characters ending in one '='. The same text hashed
        /// as UTF-8 gives a different value, so anything comparing against this hash must use the
        /// same encoding. A null input makes GetBytes throw.
        /// </summary>
        public static string ComputeHash(string input)
        {
            SHA256Managed sha256 = new SHA256Managed();
            byte[] hash = sha256.ComputeHash(new UnicodeEncoding().GetBytes(input));
            return System.Convert.ToBase64String(hash);
        }
        #endregion

        #region Helper
        //Helps with time converstion for tracking
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // The epoch value has Unspecified kind, which ToLocalTime treats as UTC, so the result
            // is that instant in the machine's local zone, with fractional seconds kept; for
            // example, 86400 is one day after the epoch, then shifted by the local offset.
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            return dtDateTime;
        }
        //Converts time to unixstamp
        public static double DateTimeToUnixTimestamp(DateTime dateTime)
        {
            // ToUniversalTime converts Local or Unspecified values from local time before the
            // epoch is subtracted, which makes this the inverse of UnixTimeStampToDateTime; a Utc
            // value is used as is. The result keeps fractional seconds and is negative for times
            // before the epoch.
            return (dateTime.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
        }
        //Crops string
        public static string CropString(int length, string myString)
        {
            // A string longer than length is cut to length-4 characters plus "...", giving
            // length-1 characters in all: length 10 on a 15-character string keeps 6 characters
            // and returns 9. Strings at or under length come back unchanged. A length under 4 with
            // a longer string makes Substring throw, and a null myString throws on Length.
            if (myString.Length > length)
            {
                return myString.Substring(0, (length-4)) + "...";
            }
            return (myString);
        }
        /// <summary>
        /// Returns, as a string, the days until the next contact is due, using a stage ID and
        /// string timestamps in Unix seconds. In the not-heard case a positive result is days left
        /// and zero or negative means due or overdue. When the contact replied after the last send,
        /// it returns the day offset of that reply instead. Any exception, for example from reading
        /// the stage or parsing a timestamp, yields "0", which callers cannot tell apart from a
        /// real zero.
        /// </summary>
        public static string getNextContact(string lastReceived, string lastSent, string created, string stage)
        {
            try
            {
                //Stage and Stage lenth in settings
                MyStage findMe = new MyStage();
                // Looks the stage up through Settings.GetStage with a probe MyStage that carries
                // only StageID. StageContact is read as a count of whole days and must fit a
                // 16-bit integer, or the conversion throws and "0" is returned.
                findMe.StageID = stage;
                MyStage thisStage = GlobalSettings.GetStage(findMe);
                int stageLength = Convert.ToInt16(thisStage.StageContact);

                // A contact never sent to is measured from its creation time.
                if (lastSent == string.Empty) { lastSent = created; }

                DateTime received;
                // With no reply recorded, received is set one day before creation, so when
                // lastSent is also empty, received falls before sent and the not-heard branch
                // runs.
                if (lastReceived == string.Empty)
                {
                    lastReceived = created;
                    received = UnixTimeStampToDateTime(Convert.ToDouble(lastReceived));
                    received = received.AddDays(-1);
                }
                else
                {
                    received = UnixTimeStampToDateTime(Convert.ToDouble(lastReceived));
                }
                DateTime sent = UnixTimeStampToDateTime(Convert.ToDouble(lastSent));
                // span counts whole calendar days from the sent date to today and ignores the time
                // of day: a send late yesterday gives 1.
                TimeSpan span = DateTime.Now.Date - sent.Date;

                // Compare uses full times, not dates, so a reply later than the send by even a
                // second on the same day counts as heard.
                int heard = DateTime.Compare(received, sent);
                int difference;
                if (heard <= 0)
                {
                    // Example: stage length 7 and a send 3 days ago give 7 - 3 = 4; a send 10 days
                    // ago gives -3.
                    difference = stageLength - span.Days;
                }
                else
                {
                    //Heard, last sent does not matter
                    TimeSpan receivedSpan = received.Date - DateTime.Now.Date;
                    // A reply 2 days ago gives -2 and a reply today gives 0.
                    difference = receivedSpan.Days;
                }

                return difference.ToString();
            }
            catch
            {
                return "0";
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// MAPI constants and P/Invoke bindings to MAPI32.DLL. A property tag puts the property ID
        /// in the high 16 bits and the type in the low 16: PR_DISPLAY_NAME pairs ID 0x3001 with
        /// PT_STRING8 (0x1E), and its _W twin uses PT_UNICODE (0x1F).
        /// </summary>
        internal class MAPI
        {
            public const int S_OK = 0;

            public const uint MV_FLAG = 0x1000;
            public const uint PT_UNSPECIFIED = 0;
            public const uint PT_NULL = 0x1;
            public const uint PT_I2 = 0x2;
            public const uint PT_LONG = 0x3;
            public const uint PT_R4 = 0x4;
            public const uint PT_DOUBLE = 0x5;
            public const uint PT_CURRENCY = 0x6;
            public const uint PT_APPTIME = 0x7;
            public const uint PT_ERROR = 0xa;
            public const uint PT_BOOLEAN = 0xb;
            public const uint PT_OBJECT = 0xd;
            public const uint PT_I8 = 0x14;
            public const uint PT_STRING8 = 0x1e;
            public const uint PT_UNICODE = 0x1f;
            public const uint PT_SYSTIME = 0x40;
            public const uint PT_CLSID = 0x48;
            public const uint PT_BINARY = 0x102;
            /// <summary>
            /// MV_FLAG ORed into a type marks a multi-valued property: this gives 0x101E, the type
            /// in PR_EMS_AB_PROXY_ADDRESSES.
            /// </summary>
            public const uint PT_MV_TSTRING = MV_FLAG | PT_STRING8;


            public const uint PR_SENDER_ADDRTYPE = 0x0C1E001E;
            public const uint PR_SENDER_EMAIL_ADDRESS = 0x0C1F001E;
            public const uint PR_SENDER_NAME = 0x0C1A001E;


            public const uint PR_ADDRTYPE = 0x3002001E;
            public const uint PR_ADDRTYPE_W = 0x3002001F;

            public const uint PR_EMAIL_ADDRESS = 0x3003001E;
            public const uint PR_EMAIL_ADDRESS_W = 0x3003001F;

            public const uint PR_DISPLAY_NAME = 0x3001001E;
            public const uint PR_DISPLAY_NAME_W = 0x3001001F;

            /// <summary>
            /// PT_BINARY type: its value is a byte count plus a data pointer, which GetSMTPAddress
            /// splits out of SPropValue.Value.
            /// </summary>
            public const uint PR_ENTRYID = 0x0FFF0102;

            public const uint PR_EMS_AB_PROXY_ADDRESSES = 0x800F101E;
            public const uint PR_SMTP_ADDRESS = 0x39FE001E;
            public const uint PR_SMTP_ADDRESS_W = 0x39FE001F;



            /// <summary>
            /// Logon flags for MAPILogonEx; GetAddrBook combines them with bitwise OR.
            /// </summary>
            public const uint MAPI_NEW_SESSION = (0x00000002);
            public const uint MAPI_FORCE_DOWNLOAD = (0x00001000);

            //Flags
            public const uint MAPI_LOGON_UI = (0x00000001);  /* Display logon UI */
            public const uint MAPI_ALLOW_OTHERS = (0x00000008);
            public const uint MAPI_EXPLICIT_PROFILE = (0x00000010);
            public const uint MAPI_EXTENDED = (0x00000020);
            public const uint MAPI_SERVICE_UI_ALWAYS = (0x00002000);
            public const uint MAPI_NO_MAIL = (0x00008000);
            public const uint MAPI_USE_DEFAULT = (0x00000040);


            /// <summary>
            /// AB_NO_DIALOG is passed to OpenAddressBook and MAPI_DIALOG to ResolveName, so
            /// resolving an ambiguous name can show UI.
            /// </summary>
            public const uint AB_NO_DIALOG = 0x00000001;
            public const uint MAPI_DIALOG = 0x00000008;

            public const string IID_IMAPIProp = "00020303-0000-0000-C000-000000000046";

            /// <summary>
            /// Each EntryPoint is a decorated stdcall name as exported by the 32-bit MAPI32.DLL,
            /// whose suffix is the argument byte count. Together with the 4-byte pointer arithmetic
            /// in GetSMTPAddress, this needs a 32-bit process.
            /// </summary>
            [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, EntryPoint = "HrGetOneProp@12")]
            public static extern int HrGetOneProp(IntPtr pmp, UInt32 ulPropTag, out IntPtr ppProp);

            /// <summary>
            /// Frees memory that MAPI allocated for the caller, such as the property returned by
            /// HrGetOneProp.
            /// </summary>
            [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, EntryPoint = "MAPIFreeBuffer@4")]
            public static extern void MAPIFreeBuffer(IntPtr lpBuffer);

            [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, EntryPoint = "MAPIInitialize@4")]
            public static extern int MAPIInitialize(IntPtr lpMapiInit);

            /// <summary>
            /// A ulUIParam of 0 gives no parent window; null profile and password leave the choice
            /// of session to the flags passed.
            /// </summary>
            [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, EntryPoint = "MAPILogonEx@20")]
            public static extern int MAPILogonEx(uint ulUIParam, [MarshalAs(UnmanagedType.LPWStr)] string lpszProfileName, [MarshalAs(UnmanagedType.LPWStr)] string lpszPassword, uint flFlags, out IntPtr lppSession);
        }


        /// <summary>
        /// Mirrors the 32-bit MAPI SPropValue: tag, padding, then an 8-byte value union, 16 bytes
        /// in all, which is why GetSMTPAddress steps through property arrays in 0x10-byte strides.
        /// For binary and multi-valued types, the low 32 bits of Value hold the count and the high
        /// 32 bits hold the pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SPropValue
        {
            public UInt32 ulPropTag;
            public UInt32 dwAlignPad;
            public Int64 Value;
        }


        /// <summary>
        /// COM binds these methods by vtable slot, so their order must match the native interface
        /// exactly: the IMAPIProp methods come first, through GetIDsFromNames, then the
        /// address-book methods. Inserting, removing or reordering a declaration makes calls land
        /// on the wrong method. The runtime supplies the IUnknown methods, so they are not
        /// declared.
        /// </summary>
        [ComImport(), ComVisible(false)]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("00020309-0000-0000-C000-000000000046")]
        public interface IAddrBook
        {
            int GetLastError(int hResult, UInt32 ulFlags, out IntPtr lppMAPIError);
            int SaveChanges(UInt32 ulFlags);
            int GetProps(IntPtr lpPropTagArray, UInt32 ulFlags, out UInt32 lpcValues, out IntPtr lppPropArray);
            int GetPropList(UInt32 ulFlags, out IntPtr lppPropTagArray);
            int OpenProperty(UInt32 ulPropTag, ref Guid lpiid, UInt32 ulInterfaceOptions, UInt32 ulFlags, out IntPtr lppUnk);
            int SetProps(UInt32 cValues, IntPtr lpPropArray, out IntPtr lppProblems);
            int DeleteProps(IntPtr lpPropTagArray, out IntPtr lppProblems);
            int CopyTo(UInt32 ciidExclude, ref Guid rgiidExclude, IntPtr lpExcludeProps, UInt32 ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, UInt32 ulFlags, out IntPtr lppProblems);
            int CopyProps(IntPtr lpIncludeProps, UInt32 ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, UInt32 ulFlags, out IntPtr lppProblems);
            int GetNamesFromIDs(out IntPtr lppPropTags, ref Guid lpPropSetGuid, UInt32 ulFlags, out UInt32 lpcPropNames, out IntPtr lpppPropNames);
            int GetIDsFromNames(UInt32 cPropNames, ref IntPtr lppPropNames, UInt32 ulFlags, out IntPtr lppPropTags);
            int OpenEntry(UInt32 cbEntryID, IntPtr lpEntryID, IntPtr lpInterface, UInt32 ulFlags, out UInt32 lpulObjType, out IntPtr lppUnk);
            int CompareEntryIDs(UInt32 cbEntryID1, IntPtr lpEntryID1, UInt32 cbEntryID2, IntPtr lpEntryID2, UInt32 ulFlags, out UInt32 lpulResult);
            int Advise(UInt32 cbEntryID, IntPtr lpEntryID, UInt32 ulEventMask, IntPtr lpAdviseSink, out UInt32 lpulConnection);
            int Unadvise(UInt32 ulConnection);
            int CreateOneOff([MarshalAs(UnmanagedType.LPWStr)] string lpszName, [MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, [MarshalAs(UnmanagedType.LPWStr)] string lpszAddress, UInt32 ulFlags, out UInt32 lpcbEntryID, out IntPtr lppEntryID);
            int NewEntry(UInt32 ulUIParam, UInt32 ulFlags, UInt32 cbEIDContainer, IntPtr lpEIDContainer, UInt32 cbEIDNewEntryTpl, IntPtr lpEIDNewEntryTpl, out UInt32 lpcbEIDNewEntry, out IntPtr lppEIDNewEntry);
            int ResolveName(UInt32 ulUIParam, UInt32 ulFlags, [MarshalAs(UnmanagedType.LPWStr)] string lpszNewEntryTitle, IntPtr lpAdrList);
            int Address(out UInt32 lpulUIParam, IntPtr lpAdrParms, out IntPtr lppAdrList);
            int Details(out UInt32 lpulUIParam, IntPtr lpfnDismiss, IntPtr lpvDismissContext, UInt32 cbEntryID, IntPtr lpEntryID, IntPtr lpfButtonCallback, IntPtr lpvButtonContext, [MarshalAs(UnmanagedType.LPWStr)] string lpszButtonText, UInt32 ulFlags);
            int RecipOptions(UInt32 ulUIParam, UInt32 ulFlags, IntPtr lpRecip);
            int QueryDefaultRecipOpt([MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, UInt32 ulFlags, out UInt32 lpcValues, out IntPtr lppOptions);
            int GetPAB(out UInt32 lpcbEntryID, out IntPtr lppEntryID);
            int SetPAB(UInt32 cbEntryID, IntPtr lpEntryID);
            int GetDefaultDir(out UInt32 lpcbEntryID, out IntPtr lppEntryID);
            int SetDefaultDir(UInt32 cbEntryID, IntPtr lpEntryID);
            int GetSearchPath(UInt32 ulFlags, out IntPtr lppSearchPath);
            int SetSearchPath(UInt32 ulFlags, IntPtr lpSearchPath);
            int PrepareRecips(UInt32 ulFlags, IntPtr lpSPropTagArray, IntPtr lpRecipList);
        }

        /// <summary>
        /// The same vtable-order rule as IAddrBook applies; GetLastError comes first and the
        /// session methods follow. Only OpenAddressBook is called in this class.
        /// </summary>
        [ComImport()]
        [ComVisible(false)]
        [Guid("00020300-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMAPISession
        {

            int GetLastError(int hResult, UInt32 ulFlags, out IntPtr lppMAPIError);
            int GetMsgStoresTable(UInt32 ulFlags, out IntPtr lppTable);
            int OpenMsgStore(UInt32 ulUIParam, UInt32 cbEntryID, IntPtr lpEntryID, ref Guid lpInterface, UInt32 ulFlags, out IntPtr lppMDB);
            int OpenAddressBook(UInt32 ulUIParam, IntPtr lpInterface, UInt32 ulFlags, out IntPtr lppAdrBook);
            int OpenProfileSection(ref Guid lpUID, ref Guid lpInterface, UInt32 ulFlags, out IntPtr lppProfSect);
            int GetStatusTable(UInt32 ulFlags, out IntPtr lppTable);
            int OpenEntry(UInt32 cbEntryID, IntPtr lpEntryID, ref Guid lpInterface, UInt32 ulFlags, out UInt32 lpulObjType, out IntPtr lppUnk);
            int CompareEntryIDs(UInt32 cbEntryID1, IntPtr lpEntryID1, UInt32 cbEntryID2, IntPtr lpEntryID2, UInt32 ulFlags, out UInt32 lpulResult);
            int Advise(UInt32 cbEntryID, IntPtr lpEntryID, UInt32 ulEventMask, IntPtr lpAdviseSink, out UInt32 lpulConnection);
            int Unadvise(UInt32 ulConnection);
            int MessageOptions(UInt32 ulUIParam, UInt32 ulFlags, [MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, IntPtr lpMessage);
            int QueryDefaultMessageOpt([MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, UInt32 ulFlags, out UInt32 lpcValues, out IntPtr lppOptions);
            int EnumAdrTypes(UInt32 ulFlags, out UInt32 lpcAdrTypes, out IntPtr lpppszAdrTypes);
            int QueryIdentity(out UInt32 lpcbEntryID, out IntPtr lppEntryID);
            int Logoff(UInt32 ulUIParam, UInt32 ulFlags, UInt32 ulReserved);
            int SetDefaultStore(UInt32 ulFlags, UInt32 cbEntryID, IntPtr lpEntryID);
            int AdminServices(UInt32 ulFlags, out IntPtr lppServiceAdmin);
            int ShowForm(UInt32 ulUIParam, IntPtr lpMsgStore, IntPtr lpParentFolder, ref Guid lpInterface, UInt32 ulMessageToken, IntPtr lpMessageSent, UInt32 ulFlags, UInt32 ulMessageStatus, UInt32 ulMessageFlags, UInt32 ulAccess, [MarshalAs(UnmanagedType.LPWStr)] string lpszMessageClass);
            int PrepareForm(ref Guid lpInterface, IntPtr lpMessage, out UInt32 lpulMessageToken);
        }


        /// <summary>
        /// Initializes MAPI, obtains a session and returns its address book as a runtime-callable
        /// wrapper. It returns null when logon, the session cast, opening the book or the cast to
        /// IAddrBook fails, and throws ApplicationException only when MAPIInitialize fails. The
        /// caller owns the returned wrapper and must release it, as GetSMTPAddress does.
        /// </summary>
        public static IAddrBook GetAddrBook()
        {
            if (MAPI.MAPIInitialize(IntPtr.Zero) == MAPI.S_OK)
            {
                IntPtr lppSession = IntPtr.Zero;

                //Session
                MAPI.MAPILogonEx(0, null, null, (MAPI.MAPI_ALLOW_OTHERS | MAPI.MAPI_EXTENDED), out lppSession);
                if (lppSession == IntPtr.Zero)
                {
                    // The fallback starts a new session on the default profile.
                    MAPI.MAPILogonEx(0, null, null, (MAPI.MAPI_NEW_SESSION | MAPI.MAPI_USE_DEFAULT | MAPI.MAPI_EXTENDED), out lppSession);
                }

                if (lppSession != IntPtr.Zero)
                {
                    try
                    {
                        // GetObjectForIUnknown adds its own reference, so the finally below can
                        // release the raw pointer without destroying the object.
                        object objSession = Marshal.GetObjectForIUnknown(lppSession);

                        if (objSession != null)
                        {
                            try
                            {
                                // The 'as' cast performs a COM QueryInterface; if the session does
                                // not expose this interface, the cast yields null and the method
                                // ends by returning null.
                                IMAPISession mapiSession = objSession as IMAPISession;

                                if (mapiSession != null)
                                {
                                    IntPtr pAddrBook = IntPtr.Zero;

                                    // Return code ignored; a zero pAddrBook is what signals
                                    // failure.
                                    mapiSession.OpenAddressBook(0, IntPtr.Zero, MAPI.AB_NO_DIALOG, out pAddrBook);

                                    if (pAddrBook != IntPtr.Zero)
                                    {
                                        try
                                        {
                                            object objAddressBook = Marshal.GetObjectForIUnknown(pAddrBook);
                                            if (objAddressBook != null)
                                            {

                                                // The finally blocks still run after this return:
                                                // they release the raw book pointer and the session
                                                // wrapper, while the returned wrapper keeps its own
                                                // reference to the book.
                                                return objAddressBook as IAddrBook;
                                            }
                                        }
                                        finally
                                        {
                                            Marshal.Release(pAddrBook);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Drops the session wrapper's reference on the success path too,
                                // so the session is not usable after GetAddrBook returns.
                                Marshal.ReleaseComObject(objSession);
                            }
                        }
                    }
                    finally
                    {
                        Marshal.Release(lppSession);
                    }
                }

            }
            else
            {
                throw new ApplicationException("MAPI can not be initialized.");
            }

            return null;
        }


        //Once AddressBook is set this works
        public static string GetSMTPAddress(string exchangeAddress)
        {
            // Starts as the input, so the input comes back unchanged if no address book is
            // available or ResolveName fails. Once proxy strings are read, each one overwrites
            // this variable, so if none starts with "SMTP:" the last proxy string read is returned
            // rather than the input.
            string returnAddress = exchangeAddress;

            IAddrBook objAddressBook = GetAddrBook();
            if (objAddressBook != null)
            {
                try
                {
                    IntPtr pEmailAddress = IntPtr.Zero;
                    IntPtr pName = IntPtr.Zero;
                    IntPtr pEntries = IntPtr.Zero;


                    // Both blocks are 16 bytes: pName holds one SPropValue (tag, padding, 8-byte
                    // value), and pEntries holds an ADRLIST with one ADRENTRY (cEntries,
                    // ulReserved1, cValues, rgPropVals). The offsets below assume 4-byte pointers.
                    pName = Marshal.AllocHGlobal(16);
                    pEntries = Marshal.AllocHGlobal(16);

                    // The single property asks for resolution by display name: tag
                    // PR_DISPLAY_NAME, padding 0, and at offset 8 a pointer to the ANSI copy of
                    // exchangeAddress.
                    Marshal.WriteInt32(pName, (int)MAPI.PR_DISPLAY_NAME);
                    Marshal.WriteInt32(new IntPtr(pName.ToInt32() + 4), 0);
                    pEmailAddress = Marshal.StringToHGlobalAnsi(exchangeAddress);
                    Marshal.WriteInt64(new IntPtr(pName.ToInt32() + 0x8), pEmailAddress.ToInt32());
                    // ADRLIST fields: cEntries = 1 at offset 0, ulReserved1 = 0 at 4, cValues = 1
                    // at 8 and rgPropVals = pName at 12.
                    Marshal.WriteInt32(new IntPtr(pEntries.ToInt32() + 0), 1);
                    Marshal.WriteInt32(new IntPtr(pEntries.ToInt32() + 4), 0);
                    Marshal.WriteInt32(new IntPtr(pEntries.ToInt32() + 8), 1);
                    Marshal.WriteInt32(new IntPtr(pEntries.ToInt32() + 12), pName.ToInt32());


                    try
                    {
                        // Preset to a value that is not S_OK, so if ResolveName throws, the empty
                        // catch swallows it and the lookup counts as failed.
                        int retVal = 99999;
                        try
                        {
                            retVal = objAddressBook.ResolveName(0, MAPI.MAPI_DIALOG, null, pEntries);
                        }
                        catch { }
                        if (retVal == MAPI.S_OK)
                        {
                            // On success MAPI rewrites the entry, so cValues and rgPropVals are
                            // read again from the same offsets to get the resolved property row.
                            int cValues = Marshal.ReadInt32(new IntPtr(pEntries.ToInt32() + 8));
                            IntPtr result = new IntPtr(Marshal.ReadInt32(new IntPtr(pEntries.ToInt32() + 12)));

                            for (int i = 0; i < cValues; i++)
                            {

                                // Each SPropValue is 16 bytes, so property i sits at result +
                                // 16*i.
                                SPropValue pval = (SPropValue)Marshal.PtrToStructure(new IntPtr(result.ToInt32() + (0x10 * i)), typeof(SPropValue));

                                if (pval.ulPropTag == MAPI.PR_ENTRYID)
                                {
                                    IntPtr pRecipient = IntPtr.Zero;
                                    IntPtr pProp = IntPtr.Zero;
                                    uint pulObjType = 0;
                                    // An entry ID is PT_BINARY: the low 32 bits of Value give its
                                    // byte count and the high 32 bits its data pointer, the two
                                    // arguments OpenEntry takes.
                                    uint pulValue = (uint)(pval.Value & 0xFFFFFFFF);
                                    IntPtr pulValueHigh = (IntPtr)(pval.Value >> 32);

                                    if (objAddressBook.OpenEntry(pulValue, pulValueHigh, IntPtr.Zero, 0, out pulObjType, out pRecipient) == MAPI.S_OK)
                                    {

                                        try
                                        {

                                            // Reads the recipient's multi-valued ANSI
                                            // proxy-address list; MAPI allocates pProp, and the
                                            // finally frees it with MAPIFreeBuffer.
                                            if (MAPI.HrGetOneProp(pRecipient, MAPI.PR_EMS_AB_PROXY_ADDRESSES, out pProp) == MAPI.S_OK)
                                            {
                                                IntPtr prop = IntPtr.Zero;
                                                SPropValue pProps = (SPropValue)Marshal.PtrToStructure(pProp, typeof(SPropValue));
                                                // For this multi-valued string, the low half is the
                                                // string count and the high half points to an array
                                                // of 4-byte string pointers, read at plongVal + 4*e.
                                                int count = (int)(pProps.Value & 0xFFFFFFFF);
                                                IntPtr plongVal = (IntPtr)(pProps.Value >> 32);

                                                for (int e = 0; e < count; e++)
                                                {
                                                    prop = new IntPtr(Marshal.ReadInt32(new IntPtr(plongVal.ToInt32() + (4 * e))));
                                                    returnAddress = Marshal.PtrToStringAnsi(prop);

                                                    // The match is case-sensitive and only at the start,
                                                    // so entries beginning "smtp:" are skipped; the
                                                    // first "SMTP:" entry wins and its 5-character
                                                    // prefix is cut off.
                                                    if (returnAddress.IndexOf("SMTP:") == 0)
                                                    {
                                                        returnAddress = returnAddress.Substring(5, returnAddress.Length - 5);
                                                        break;
                                                    }

                                                }
                                            }
                                        }

                                        finally
                                        {
                                            // Frees only what was obtained: pProp if HrGetOneProp
                                            // returned it, and the raw recipient reference from
                                            // OpenEntry.
                                            if (pProp != IntPtr.Zero)
                                            {
                                                MAPI.MAPIFreeBuffer(pProp);
                                            }
                                            if (pRecipient != IntPtr.Zero)
                                            {
                                                Marshal.Release(pRecipient);
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                    finally
                    {
                        // Frees the three HGlobal blocks this method allocated, even when
                        // ResolveName throws or fails.
                        Marshal.FreeHGlobal(pEmailAddress);
                        Marshal.FreeHGlobal(pName);
                        Marshal.FreeHGlobal(pEntries);
                    }
                }
                finally
                {
                    // Releases the wrapper returned by GetAddrBook; the book is reopened on every
                    // call, so each lookup repeats MAPI initialization and logon.
                    Marshal.ReleaseComObject(objAddressBook);
                }
            }

            return returnAddress;
        }
        #endregion
    }
}

/*
 * Plain record of one received message's identifiers, sender details and time, holding no logic.
 */
using System;

namespace MelleMex 
{
    public class SyncItem
    {
        public string EntryID;
        public DateTime ReceivedTime;
        public string SenderSubject;
        public string AccountID;
        public string SenderEmailAddress;
        public string SenderName;
    }
}

/*
 * Plain record pairing an account identifier with its latest timestamp.
 */
using System;

namespace MelleMex 
{
    public class SyncTime
    {
        public string AccountID;
        public DateTime LatestTime;
    }
}

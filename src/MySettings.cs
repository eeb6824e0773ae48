/*
 * One profile: the account's email and, in AccountID, the key typed at sign-in.
 */
namespace MelleMex
{
    class MySettings
    {
        public string Email;
        public string AccountID;
    }
}

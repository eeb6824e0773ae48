/*
 * Holds one tracked contact's email, timestamps, stage, description, name and next-contact value,
 * all stored as strings.
 */
namespace MelleMex
{
    class MyTracked
    {
        public string Email;
        public string LastSent;
        public string LastReceived;
        public string Created;
        public string Stage;
        public string Description;
        public string ContactName;
        public string NextContact;
    }
}

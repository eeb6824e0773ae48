/*
 * Carries a flat set of string properties covering errors, a link, stage data, message subject and
 * body, contact email and name, timestamps, a hash and send and open status. Every value,
 * including dates and numbers, is a string, so callers must parse any field they need as another
 * type.
 */
namespace MelleMex
{
    public class webJson
    {
        public string errors { get; set; }
        public string link { get; set; }
        public string stage { get; set; }
        public string stageid { get; set; }
        public string stagecontact { get; set; }
        public string stagelength { get; set; }
        public string stagenext { get; set; }
        public string body { get; set; }
        public string subject { get; set; }
        public string email { get; set; }
        public string lastsent { get; set; }
        public string lastreceived { get; set; }
        public string created { get; set; }
        public string meta { get; set; }
        public string contactname { get; set; }
        public string hash { get; set; }
        public string errorObj { get; set; }
        public string sent { get; set; }
        public string opened { get; set; }
        public string opened_date { get; set; }

    }
}

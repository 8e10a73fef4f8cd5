using System;

namespace Allanex.Client
{
    /// <summary>
    /// The signed-in account as the backend answers POST and GET "user". lastlogin is set on this
    /// side only; role_allanex and the library counts are filled in by SelraNix.
    /// </summary>
    public class Session
    {
        public Session()
        {
        }

        public string session_token { get; set; }
        public string session_id { get; set; }
        public string email { get; set; }
        public DateTime lastlogin { get; set; }
        public int role_allanex_id { get; set; }
        public string role_allanex { get; set; }
        public DateTime? roleValidUntil { get; set; }
        public int availableshared_library_count { get; set; }
        public int owned_library_count { get; set; }
    }
}

using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Allanex.Client
{
    /// <summary>
    /// A library row of the table noggletable (owner, summary or share row, see SelraNixTables).
    /// sharedwith holds the recipients' e-mails joined by commas.
    /// </summary>
    public class sharedlibinfoR : TableEntity
    {
        public sharedlibinfoR()
        {
        }

        public string LibName { get; set; }
        public string Description { get; set; }
        public string LibSize { get; set; }
        public string LastModified { get; set; }
        public string NumDocs { get; set; }
        public string _contactemail { get; set; }
        public string _contactname { get; set; }
        public string _dlfilename { get; set; }
        public bool IsProtectedOnServer { get; set; }
        public bool IsTeamNetworkLib { get; set; }
        public string _networksecret { get; set; }
        public DateTime upload_date { get; set; }
        public string sharedwith { get; set; }
    }
}

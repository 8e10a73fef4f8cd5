using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Allanex.Client
{
    /// <summary>
    /// A pedia list row of the table nogglepedia, kept in the same layout as the library rows: the
    /// owner row and one share row for every e-mail in sharedwith (comma joined).
    /// </summary>
    public class AllanexPediaListR : TableEntity
    {
        public AllanexPediaListR()
        {
        }

        public string PediaName { get; set; }
        public string PediaOwner { get; set; }
        public string Description { get; set; }
        public DateTime upload_date { get; set; }
        public string sharedwith { get; set; }
    }
}

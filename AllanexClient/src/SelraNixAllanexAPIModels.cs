using System.Collections.Generic;

namespace SelraNixAllanexAPI.Models
{
    /// <summary>
    /// A managed library as the backend lists it for an account.
    /// </summary>
    public class MLibrary
    {
        public string _name { get; set; }
        public bool? _ischecked { get; set; }
        public string _numdocs { get; set; }
        public string _libtype { get; set; }
        public string _description { get; set; }
        public bool? _showmanagedlibinfobutton { get; set; }
        public string _tooltext { get; set; }
        public string _tooltext2 { get; set; }
        public string _tooltext3 { get; set; }
        public string _weblink { get; set; }
        public string _sourcelicense { get; set; }
    }

    /// <summary>
    /// The answer of a managed search: its status, the articles found and the total hit count.
    /// </summary>
    public class IAllanexJournalArticles
    {
        public string Status { get; set; }
        public List<_article> Articles { get; set; }
        public int? FoundHits { get; set; }
    }

    public class _article
    {
        public bool? Openaccess { get; set; }
        public string Link { get; set; }
        public string Title { get; set; }
        public string Journal { get; set; }
        public string Author { get; set; }
        public string Keywords { get; set; }
        public double? Score { get; set; }
        public string Preview { get; set; }
        public string Snippet { get; set; }
        public string Year { get; set; }
        public string Month { get; set; }
    }
}

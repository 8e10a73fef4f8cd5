/*
 * Plain data record for one search hit; Clustering reads only File, snippet and path.
 */
namespace AllanexMap
{
    public class ResultItem
    {
        public string path;
        public string File;
        public string Author;
        public System.DateTime LastModified;
        public long Size;
        public double Score;
        public string MetaData;
        public string Type;
        public string OwnerEMail;

        public string snippet;
    }
}

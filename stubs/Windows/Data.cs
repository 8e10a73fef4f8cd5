// Stand-in for the WinRT Windows.Data.Xml.Dom types: an XML document over global::System.Xml.
namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        internal readonly global::System.Xml.XmlDocument Document = new global::System.Xml.XmlDocument();

        public void LoadXml(string xml)
        {
            Document.LoadXml(xml);
        }
    }
}

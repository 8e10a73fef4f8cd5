using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using Allanex.Indexing.Index;

namespace Allanex.Client
{
    /// <summary>
    /// Thumbnail records of indexed documents: a page's name and the start of its text, as JSON in the library folder.
    /// </summary>
    public static class Thumbnails
    {
        const int ThumbTextLength = 300;

        /// <summary>
        /// Writes libFolder\Thumbs\(file name)_(page).json; false if it can't be written
        /// </summary>
        public static bool CreateThumbAsJSON(DocumentItem document, int page, string user, string lib, string libFolder, Index index)
        {
            try
            {
                string text = Provider.Decompress(document.Document.GetBinaryValue("GZip")?.Bytes);
                var thumb = new Dictionary<string, string>
                {
                    { "Path", document.Path },
                    { "Page", page.ToString() },
                    { "Owner", user },
                    { "LibName", lib },
                    { "Text", text.Length > ThumbTextLength ? text.Substring(0, ThumbTextLength) : text },
                };
                string folder = Path.Combine(libFolder ?? string.Empty, "Thumbs");
                Directory.CreateDirectory(folder);
                using (FileStream file = File.Create(Path.Combine(folder, Path.GetFileName(document._fname) + "_" + page + ".json")))
                {
                    new DataContractJsonSerializer(typeof(Dictionary<string, string>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(file, thumb);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

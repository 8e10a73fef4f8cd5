using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using Allanex.Client;
using Microsoft.Graph;

namespace Allanex.Indexing.Index.OneDrive
{
    /// <summary>
    /// What Next does with a drive item around indexing it: the currency check and the JSON copies of its document.
    /// </summary>
    public partial class OneDriveProvider
    {
        /// <summary>
        /// Makes a thumbnail record of each document indexed
        /// </summary>
        public bool OCRforthumbs;

        public bool GetOnlineStatus()
        {
            return IndexTools.GetOnlineStatus();
        }

        /// <summary>
        /// The item's last write time when the index already holds that version of it, else null
        /// </summary>
        DateTime? CheckCurrency(DriveItem file, string user, string lib, Index index)
        {
            DateTime lastModified = file.LastModifiedDateTime.HasValue ? file.LastModifiedDateTime.Value.UtcDateTime : default(DateTime);
            if (AlreadyAdded(file.ParentReference.DriveId + "," + file.Id, lastModified, index, "FileId") == 1)
            {
                return lastModified;
            }
            return null;
        }

        /// <summary>
        /// No cloud document store is set up for the libraries, so there is nothing to write to
        /// </summary>
        static bool WriteJSONFileToCloud(DocumentItem document, string user, string lib, Provider provider)
        {
            return false;
        }

        /// <summary>
        /// Writes the document's fields as JSON to libFolder\Documents\(file id).json
        /// </summary>
        static bool WriteJSONToLocal(DocumentItem document, string user, string lib, string libFolder)
        {
            try
            {
                var fields = new Dictionary<string, string>();
                foreach (var field in document.Document.Fields)
                {
                    if (field.GetStringValue() != null)
                    {
                        fields[field.Name] = field.GetStringValue();
                    }
                }
                string folder = Path.Combine(libFolder ?? string.Empty, "Documents");
                System.IO.Directory.CreateDirectory(folder);
                using (var file = System.IO.File.Create(Path.Combine(folder, document.FileId.Replace(',', '_') + ".json")))
                {
                    new DataContractJsonSerializer(typeof(Dictionary<string, string>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(file, fields);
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

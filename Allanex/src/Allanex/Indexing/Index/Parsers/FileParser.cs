using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ElsaNex.IFilter;

namespace Allanex.Indexing.Index.Parsers
{
    /// <summary>
    /// Text of a file or of a downloaded file's bytes. Plain-text formats are read directly; every other
    /// format goes through the IFilter the Windows host has registered for it (DefaultParser).
    /// </summary>
    public class FileParser
    {
        /// <summary>
        /// Used when no length is given; the same cap Provider.New puts on the stored text.
        /// </summary>
        private const int DefaultMaxLength = 10240 * 1000;

        private static readonly HashSet<string> PlainTextExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".text", ".csv", ".log", ".md", ".xml", ".json", ".ini", ".htm", ".html", ".off"
        };

        private static readonly HashSet<string> PictureExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".tif", ".tiff", ".bmp", ".png", ".jpg", ".jpeg", ".gif", ".ico"
        };

        private readonly FileInfo file;
        private readonly byte[] buffer;

        /// <summary>
        /// A parser for one source: the file or the bytes given here are parsed when a call names none.
        /// </summary>
        public FileParser(FileInfo file, byte[] buffer)
        {
            this.file = file;
            this.buffer = buffer;
        }

        public string Parse(string path, int maxLength, bool ocr, byte[] buffer, string name)
        {
            return Parse(path != null ? new FileInfo(path) : file, maxLength, ocr, buffer ?? this.buffer, name);
        }

        /// <summary>
        /// Returns the text of <paramref name="file"/>, or of <paramref name="buffer"/> when given (then
        /// <paramref name="name"/> tells its format). maxLength counts thousands of characters, like
        /// Provider.MaxParseLength; 0 or less takes the default cap. Pictures are read only with
        /// <paramref name="ocr"/>. Returns null when the format cannot be read.
        /// </summary>
        public static string Parse(FileInfo file, int maxLength, bool ocr, byte[] buffer = null, string name = null)
        {
            string extension = Path.GetExtension(name ?? (file != null ? file.Name : string.Empty));
            int cap = maxLength > 0 ? maxLength * 1000 : DefaultMaxLength;
            string text = null;
            try
            {
                if (PlainTextExtensions.Contains(extension))
                {
                    using (StreamReader reader = new StreamReader(buffer != null ? (Stream)new MemoryStream(buffer) : file.OpenRead(), Encoding.UTF8, true))
                        text = reader.ReadToEnd();
                    if (extension.StartsWith(".htm", StringComparison.OrdinalIgnoreCase))
                        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " "));
                }
                else if (ocr || !PictureExtensions.Contains(extension))
                {
                    text = Filter(file, buffer, extension, cap);
                }
            }
            catch (Exception)
            {
                return null;
            }

            if (text != null && text.Length > cap)
                text = text.Substring(0, cap);
            return text;
        }

        /// <summary>
        /// Runs the host's IFilter; bytes are written to a temporary file of the same format first.
        /// Null where the host has no IFilter for the format (or no IFilter host at all).
        /// </summary>
        private static string Filter(FileInfo file, byte[] buffer, string extension, int cap)
        {
            string path = file != null ? file.FullName : null;
            string temp = null;
            try
            {
                if (buffer != null)
                {
                    temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
                    File.WriteAllBytes(temp, buffer);
                    path = temp;
                }
                return path == null ? null : DefaultParser.Extract(path, cap);
            }
            catch (Exception)
            {
                // query.dll is missing where no Windows Search host exists
                return null;
            }
            finally
            {
                if (temp != null)
                    File.Delete(temp);
            }
        }
    }
}

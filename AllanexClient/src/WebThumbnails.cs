using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Allanex.Client
{
    /// <summary>
    /// Fetches a picture from the web and scales it down to a width.
    /// </summary>
    public static class WebThumbnails
    {
        /// <summary>
        /// The picture at url as JPEG, no wider than width; null when it cannot be fetched or read.
        /// </summary>
        public static async Task<byte[]> GetURLThumbnail(string url, int width)
        {
            try
            {
                byte[] picture;
                using (WebClient client = new WebClient())
                {
                    picture = await client.DownloadDataTaskAsync(url);
                }
                using (Image image = Image.FromStream(new MemoryStream(picture)))
                {
                    if (image.Width <= width) return picture;
                    int height = Math.Max(1, image.Height * width / image.Width);
                    using (Bitmap thumbnail = new Bitmap(image, width, height))
                    using (MemoryStream output = new MemoryStream())
                    {
                        thumbnail.Save(output, ImageFormat.Jpeg);
                        return output.ToArray();
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }
}

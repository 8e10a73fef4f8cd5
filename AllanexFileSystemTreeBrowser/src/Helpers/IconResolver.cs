using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Allanex.Client.Helpers
{
    public static class IconResolver
    {
        /// <summary>
        /// Decodes image data (such as a PNG resource) into a frozen image the tree can show from
        /// any thread.
        /// </summary>
        public static ImageSource ToImageSource(byte[] data)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(data);
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}

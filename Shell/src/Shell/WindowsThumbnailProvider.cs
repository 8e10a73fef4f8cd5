using System.Drawing;

namespace Shell
{
	public enum ThumbnailOptions
	{
		None
	}

	/// <summary>
	/// The picture Windows shows for a file, drawn at the asked size.
	/// </summary>
	public static class WindowsThumbnailProvider
	{
		public static Bitmap GetThumbnail(string fileName, int width, int height, ThumbnailOptions options)
		{
			using (Icon icon = Icon.ExtractAssociatedIcon(fileName))
			using (Bitmap bitmap = icon.ToBitmap())
			{
				return new Bitmap(bitmap, width, height);
			}
		}
	}
}

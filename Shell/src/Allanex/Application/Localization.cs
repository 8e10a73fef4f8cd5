namespace Allanex.Application
{
	public static class Localization
	{
		/// <summary>
		/// Texts are given as "id#default text"; the program ships one language, so the default
		/// text after the first '#' is returned.
		/// </summary>
		public static string Langugetag2(string tag)
		{
			int separator = tag.IndexOf('#');
			return separator < 0 ? tag : tag.Substring(separator + 1);
		}
	}
}

namespace AllanexBackend
{
	/// <summary>
	/// Separators of the include-file pattern: entries are stored as "a$|b$" and shown one per
	/// line.
	/// </summary>
	public static class allanex_settings
	{
		public const string REGEX_CONTROLCHARACTERS = "|";

		public const string REGEX_FILEINDEXER_FORMAT = "$|";
	}
}

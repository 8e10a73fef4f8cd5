namespace Allanex.Parameters
{
	/// <summary>
	/// Texts of the library editor.
	/// </summary>
	public static class LibEntry
	{
		public static string NumDocsTitle = " documents, size ";

		public static string UpdateLibTitle = "Update library ";

		public static string NewLibTitle = "New library";

		public static string Provider_Select = "Local folders";

		public static string Provider_Google = "Google Docs";

		public static string Provider_Web = "Web site";

		public static string Provider_CrownPeak = "CrownPeak";

		public static string Provider_Gmail = "Gmail";

		public static string Provider_Gdrive = "Google Drive";

		public static string OCRHelpTitle = "Text recognition for pictures";

		public static string ErrorOCRNotInstalled = "No filter for this file type is installed, so its text cannot be read. Install the filter from the page that opens now.";

		public static string Pdf_IfilterLink = "https://www.adobe.com/";

		public static string ErrorUNCAlert = "The folder of a team library must be a network share.";

		public static string ErrorUnableTeam = "The team library could not be set up on the network share.";

		public static string LibNameAdded = "Library added: ";

		public static string LibNameUpdate = "Library updated: ";
	}
}

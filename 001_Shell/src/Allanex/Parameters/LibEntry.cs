namespace Allanex.Parameters
{
    /// <summary>
    /// Texts of the library editor.
    /// </summary>
    public static class LibEntry
    {
        public const string NumDocsTitle = " documents, size ";
        public const string UpdateLibTitle = "Edit library ";
        public const string NewLibTitle = "New library";
        public const string Provider_Select = "Select provider";
        public const string Provider_Google = "Google Docs";
        public const string Provider_Web = "Web site";
        public const string Provider_CrownPeak = "CrownPeak";
        public const string Provider_Gmail = "Gmail";
        public const string Provider_Gdrive = "Google Drive";
        public const string OCRHelpTitle = "OCR for pictures";
        public const string ErrorOCRNotInstalled = "No text filter for pictures is installed. The help page shows how to install one.";
        public const string Pdf_IfilterLink = "https://learn.microsoft.com/windows/win32/search/-search-ifilter-about";
        public const string ErrorUNCAlert = "A team library needs a shared network folder.";
        public const string ErrorUnableTeam = "The team library could not be set up.";
        public const string LibNameAdded = "Library added: ";
        public const string LibNameUpdate = "Library updated: ";
    }
}

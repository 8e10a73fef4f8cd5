namespace Allanex.Client.SearchExt
{
    // Sources the library editor names by ID only; the program holds no provider for them.

    public static class GoogleDocsProvider
    {
        public const string ProviderID = "Allanex.Client.SearchExt.GoogleDocsProvider";
    }

    public static class WebSiteProvider
    {
        public const string ProviderID = "Allanex.Client.SearchExt.WebSiteProvider";
    }

    public static class CrownPeakProvider
    {
        public const string ProviderID = "Allanex.Client.SearchExt.CrownPeakProvider";
    }

    public static class GmailClientProvider
    {
        public const string ProviderID = "Allanex.Client.SearchExt.GmailClientProvider";
    }

    public static class GoogleDriveProvider
    {
        public const string ProviderID = "Allanex.Client.SearchExt.GoogleDriveProvider";
    }
}

/// <summary>
/// Process-wide state flags shared by the main window's jobs.
/// </summary>
public static class AppFlags
{
	public static bool IndexUpToDate;

	public static bool IsLoggedIn;

	public static bool IsManagedResult;

	public static bool UseCompressedContent;
}

using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Shell;

/// <summary>
/// Steps of the program's life that the main window runs at start, on request and at exit.
/// </summary>
public static class AppLifecycle
{
	/// <summary>
	/// Opens the handbook of the data folder when it is installed there.
	/// </summary>
	public static void OpenHandbook()
	{
		string handbook = Path.Combine(MainWindow2.DataFolder, "Manual", "Allanex_Client_Handbook.pdf");
		if (File.Exists(handbook))
			Process.Start(handbook);
	}

	/// <summary>
	/// Writes the activity log before exit, so the log file holds this run.
	/// </summary>
	public static void WriteProtocolToDisk()
	{
		AllanexBackend.AllanexProtocol.WriteToDisk();
	}

	public static int GetSearchCount()
	{
		return (int)Allanex.Client.Properties.Settings.Default.searchCounter;
	}

	/// <summary>
	/// Nothing is prepared ahead of the notice.
	/// </summary>
	public static void PrepareHistoryMap()
	{
	}

	/// <summary>
	/// Shows the notice on the main window; the third text is the link the notice names.
	/// </summary>
	public static Task ShowNotificationAsync(string title, string message, string link)
	{
		return DialogManager.ShowMessageAsync((MetroWindow)Application.Current.MainWindow, title, message + "\r\n" + link);
	}
}

/*
 * Static helpers for a packaged Windows app. They show a toast built by wrapping a message in an
 * XML template, read the app's local cache and temporary folder paths, and empty the temporary
 * folder. They also keep the app's startup task and the RunAtStartup setting in step.
 * ToggleStartupAsync pushes the setting onto the task, while ApplyStartupSettingAsync pulls the
 * task's current state back into the setting; both look up the task by the same id string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Data.Xml.Dom;
using Windows.Storage;
using Windows.System;
using Windows.UI.Notifications;

public static class AppHelpers
{
	public static void ShowToast(string message)
	{
		string toastStart = StringDecoder.GetString(-694663416);
		string toastEnd = StringDecoder.GetString(-694664009);
		// The message is inserted as raw markup between the two template parts, so characters such
		// as < or & in it make LoadXml throw.
		string toastXml = toastStart + message + toastEnd;
		XmlDocument xmlDocument = new XmlDocument();
		xmlDocument.LoadXml(toastXml);
		ToastNotification notification = new ToastNotification(xmlDocument);
		ToastNotificationManager.CreateToastNotifier().Show(notification);
	}

	public static string GetLocalCachePath()
	{
		return ApplicationData.Current.LocalCacheFolder.Path;
	}

	public static string GetTemporaryPath()
	{
		return ApplicationData.Current.TemporaryFolder.Path;
	}

	public static async Task ClearTemporaryFilesAsync()
	{
		IReadOnlyList<StorageFile> files = await ApplicationData.Current.TemporaryFolder.GetFilesAsync();
		if (files.Count > 0)
		{
			foreach (StorageFile file in files)
			{
				// PermanentDelete removes each file outright instead of sending it to the recycle
				// bin; an empty folder skips the loop.
				await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
			}
		}
	}

	public static async Task ToggleStartupAsync()
	{
		StartupTask startupTask = await StartupTask.GetAsync(StringDecoder.GetString(-694663173));
		if (startupTask.State == StartupTaskState.Enabled)
		{
			if (!global::Allanex.Client.Properties.Settings.Default.RunAtStartup)
			{
				startupTask.Disable();
			}
		}
		else if (global::Allanex.Client.Properties.Settings.Default.RunAtStartup)
		{
			// The user may have turned the task off in system settings. In that case the request
			// returns DisabledByUser, so the setting is cleared to match and a toast tells the
			// user.
			StartupTaskState state = await startupTask.RequestEnableAsync();
			switch (state)
			{
			case StartupTaskState.DisabledByUser:
				ShowToast(StringDecoder.GetString(-694663260));
				global::Allanex.Client.Properties.Settings.Default.RunAtStartup = false;
				break;
			case StartupTaskState.Enabled:
				break;
			}
		}
	}

	public static async Task LaunchUriAsync()
	{
		// Any failure to build or launch the URI is swallowed.
		try
		{
			await Launcher.LaunchUriAsync(new Uri(StringDecoder.GetString(-694663188)));
		}
		catch
		{
		}
	}

	public static async Task ApplyStartupSettingAsync()
	{
		try
		{
			// Unlike ToggleStartupAsync, this only changes the setting, never the task, and any
			// lookup failure leaves the setting untouched.
			StartupTask startupTask = await StartupTask.GetAsync(StringDecoder.GetString(-694663173));
			if (startupTask.State == StartupTaskState.Enabled)
			{
				if (!global::Allanex.Client.Properties.Settings.Default.RunAtStartup)
				{
					global::Allanex.Client.Properties.Settings.Default.RunAtStartup = true;
				}
			}
			else if (global::Allanex.Client.Properties.Settings.Default.RunAtStartup)
			{
				global::Allanex.Client.Properties.Settings.Default.RunAtStartup = false;
			}
		}
		catch
		{
		}
	}

	public static async Task NoOpAsync()
	{
	}
}

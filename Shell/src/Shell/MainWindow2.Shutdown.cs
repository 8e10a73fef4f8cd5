/*
 * Opens a search result either by launching its path directly or through an index provider after
 * connecting with stored account credentials. It also builds an HTML info page of per-library
 * counts, runs the close sequence that stops indexing before the window closes, and steps through
 * a feedback prompt. The shutdown method shares the closeAfterShutdown and closePromptConfirmed
 * fields with the rest of the window and uses them to decide whether to end by calling Close. It
 * saves IndexerShutdownFinished as false before interrupting indexing. It sets it back to true
 * only when no indexing was running or the wait was not cancelled.
 */
namespace Shell
{
	using Hardcodet.Wpf.TaskbarNotification;
	using MahApps.Metro.Controls;
	using MahApps.Metro.Controls.Dialogs;
	using Allanex.Client;
	using Allanex.Client.Properties;
	using Allanex.Indexing.Index;
	using AllanexBackend;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Threading.Tasks;
	using System.Windows;

	public sealed partial class MainWindow2 : MetroWindow
	{
		/// <summary>
		/// The provider name starts as a fixed decoded default. Each check below either returns or
		/// falls through, so the first matching case decides how the item opens.
		/// </summary>
		private async Task OpenLibraryItemAsync(LibTools.ResultItem item, bool forceExternal)
		{
			string itemPath = item.path;
			string fileId = item.FileId;
			string providerName = StringDecoder.GetString(-694654340);
			// When the regex does not match, Groups[1].Value is empty, so the default provider
			// name is kept.
			string matchedProvider = Regex.Match(itemPath, StringDecoder.GetString(-694674608)).Groups[1].Value;
			if (!string.IsNullOrEmpty(matchedProvider))
			{
				providerName = matchedProvider;
			}

			try
			{
				if (providerName == StringDecoder.GetString(-694669208))
				{
					// For this provider, a marker is stripped from the path and the rest goes
					// straight to the shell, with no connection or login.
					Process.Start(itemPath.Replace(StringDecoder.GetString(-694671988), string.Empty));
					return;
				}

				// For this second provider, the item only opens externally when forceExternal is
				// set. Otherwise it falls through to the provider route.
				if (providerName == StringDecoder.GetString(-694654203) && forceExternal)
				{
					Process.Start(itemPath.Replace(StringDecoder.GetString(-694669290), string.Empty));
					return;
				}

				if (item.Type.Contains(StringDecoder.GetString(-694669297)) && itemPath.Contains(StringDecoder.GetString(-694664190)))
				{
					// Remove(0, index + 1) drops everything up to and including the found marker.
					// For example, a marker at index 4 removes the first 5 characters. If the
					// marker is absent, nothing is started, but the method still returns.
					int index = itemPath.IndexOf(StringDecoder.GetString(-694674748));
					if (index != -1)
					{
						Process.Start(itemPath.Remove(0, index + 1));
					}
					return;
				}

				Provider indexProvider = IndexTools.GetProviderInstance(providerName, false);
				if (indexProvider == null)
				{
					MessageBox.Show(StringDecoder.GetString(-694669251) + providerName);
					return;
				}

				// Credentials are decrypted from the saved settings on every call and passed to
				// the connection check.
				string eMail = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
				string password = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
				bool connected = await indexProvider.AsyncEnsureConnection(eMail, password, false);
				if (!connected)
				{
					await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694668835) + providerName, StringDecoder.GetString(-694668827), MessageDialogStyle.Affirmative, null);
					return;
				}

				// tempPath stays empty unless a license is found, and it is passed that way to
				// OpenFileWithProvider.
				string tempPath = string.Empty;
				if (LicenseCheck.IsLicensed())
				{
					tempPath = AppHelpers.GetTemporaryPath();
				}

				bool opened = await indexProvider.OpenFileWithProvider(itemPath, fileId, tempPath);
				if (!opened)
				{
					await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694668883), StringDecoder.GetString(-694668983) + providerName + StringDecoder.GetString(-694669006) + eMail + StringDecoder.GetString(-694671362), MessageDialogStyle.Affirmative, null);
				}
			}
			catch (Exception ex)
			{
				// An exception from any step, including Process.Start and the awaited provider
				// calls, ends in a plain message box.
				MessageBox.Show(ex.Message);
			}
		}

		private async Task ApplyIndexMapAsync()
		{
			string message = StringDecoder.GetString(-694666046);
			// Every library entry except the one skipped key adds a fragment that contains its key
			// twice and its count once.
			foreach (KeyValuePair<string, int> entry in LibraryCounts)
			{
				if (entry.Key != StringDecoder.GetString(-694665988))
				{
					message = message + StringDecoder.GetString(-694666093) + entry.Key + StringDecoder.GetString(-694666084) + entry.Key + StringDecoder.GetString(-694666062) + entry.Value.ToString() + StringDecoder.GetString(-694666080);
				}
			}
			// Drops the final character of the built text. That is the end of the last appended
			// entry, or of the prefix when no entry was added.
			message = message.Remove(message.Length - 1);
			message += StringDecoder.GetString(-694666066);
			HtmlContent = HtmlTemplate.Replace(StringDecoder.GetString(-694666153), message);
			ViewModel.StatusInfo = StringDecoder.GetString(-694666119);
			// ShowInfoPage is queued on the browser's dispatcher and awaited.
			await infoBrowser.Dispatcher.InvokeAsync(new Action(ShowInfoPage));
		}

		private async Task ShutdownIndexingAsync()
		{
			closeAfterShutdown = true;
			if (IndexTools.Indexing)
			{
				bool wasCancelled = false;
				// The false flag is saved before interrupting, so a persisted false records a
				// shutdown that started but did not finish.
				Settings.Default.IndexerShutdownFinished = false;
				Settings.Default.Save();
				AllanexProtocol.Add(StringDecoder.GetString(-694678261));
				AllanexProtocol.WriteToDisk();
				IndexTools.InterruptIndexing();
				// A visible window gets a cancelable progress dialog polled every 500 ms. A
				// minimized one only gets a balloon tip and waits with no way to cancel.
				if (Application.Current.MainWindow.WindowState != WindowState.Minimized)
				{
					ProgressDialogController progressController = await DialogManager.ShowProgressAsync(this, StringDecoder.GetString(-694678837), StringDecoder.GetString(-694678810), false, null);
					progressController.SetIndeterminate();
					progressController.SetCancelable(true);
					while (IndexTools.Indexing)
					{
						await Task.Delay(500);
						if (progressController.IsCanceled)
						{
							wasCancelled = true;
							break;
						}
					}
					await progressController.CloseAsync();
					progressController = null;
				}
				else
				{
					TrayIcon.ShowBalloonTip(StringDecoder.GetString(-694678967), StringDecoder.GetString(-694678934), BalloonIcon.Info);
					while (IndexTools.Indexing)
					{
						await Task.Delay(500);
					}
				}

				if (!wasCancelled)
				{
					AllanexProtocol.Add(StringDecoder.GetString(-694679005));
					closeAfterShutdown = true;
				}
				else
				{
					// On cancel, the window closes at once. The finished flag, the close prompts
					// and the temp cleanup are all skipped.
					AllanexProtocol.Add(StringDecoder.GetString(-694678545));
					closeAfterShutdown = true;
					Close();
					return;
				}
			}

			Settings.Default.IndexerShutdownFinished = true;
			Settings.Default.Save();

			// An Affirmative answer here sets closePromptConfirmed, so the second prompt is
			// skipped. A result that is neither button leaves closeAfterShutdown as set above.
			if (askFirstOnClose && !closePromptConfirmed)
			{
				// The window is restored first so the dialog can be seen.
				if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
				{
					Application.Current.MainWindow.WindowState = WindowState.Normal;
					Application.Current.MainWindow.Show();
				}
				MessageDialogResult result = await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694678700), StringDecoder.GetString(-694678707), MessageDialogStyle.AffirmativeAndNegative, null);
				if (result == MessageDialogResult.Affirmative)
				{
					closePromptConfirmed = true;
					closeAfterShutdown = true;
				}
				else if (result == MessageDialogResult.Negative)
				{
					closeAfterShutdown = false;
				}
			}

			if (askSecondOnClose && !closePromptConfirmed)
			{
				if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
				{
					Application.Current.MainWindow.WindowState = WindowState.Normal;
					Application.Current.MainWindow.Show();
				}
				MessageDialogResult result = await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694678733), StringDecoder.GetString(-694678738), MessageDialogStyle.AffirmativeAndNegative, null);
				if (result == MessageDialogResult.Affirmative)
				{
					closePromptConfirmed = true;
					closeAfterShutdown = true;
				}
				else if (result == MessageDialogResult.Negative)
				{
					closeAfterShutdown = false;
				}
			}

			// Temp files are cleared and settings saved only when licensed, before any Close.
			if (LicenseCheck.IsLicensed())
			{
				await AppHelpers.ClearTemporaryFilesAsync();
				SettingsFileManager.SaveSettings();
			}

			await Task.Delay(100);
			if (closeAfterShutdown)
			{
				Close();
			}
		}

		private async void HandleFeedbackPrompt()
		{
			// PromptState grows on each call, and together with PromptClickCount it picks the
			// step. Combinations not listed only bump the counter and turn off auto-close.
			PromptState = PromptState + 1;
			FeedbackFlyout.IsAutoCloseEnabled = false;
			if (PromptState == 1 && PromptClickCount == 0)
			{
				// The first step just relabels the buttons and header and keeps the flyout open.
				FeedbackYesButton.Content = StringDecoder.GetString(-694631307);
				FeedbackNoButton.Content = StringDecoder.GetString(-694654942);
				FeedbackFlyout.Header = StringDecoder.GetString(-694631318);
				return;
			}

			if (PromptState == 2 && PromptClickCount == 0)
			{
				// An interval of 1 with auto-close enabled closes the flyout almost at once. The
				// saved askForFeedback=false stops further prompts.
				FeedbackFlyout.AutoCloseInterval = 1L;
				FeedbackFlyout.IsAutoCloseEnabled = true;
				Settings.Default.askForFeedback = false;
				Settings.Default.Save();
				await AppHelpers.LaunchUriAsync();
				return;
			}

			if (PromptState == 1 && PromptClickCount == 1)
			{
				FeedbackFlyout.AutoCloseInterval = 1L;
				FeedbackFlyout.IsAutoCloseEnabled = true;
				Settings.Default.askForFeedback = false;
				Settings.Default.Save();
				Process.Start(StringDecoder.GetString(-694631371));
			}
		}
	}
}

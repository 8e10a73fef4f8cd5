/*
 * Checks the stored account against the server, shows its role, lists the libraries others share
 * with it, deletes items from a pedia, and downloads a shared library into the local index.
 * RefreshAccountAndSharedLibsAsync sends each UI change through the dispatcher and ends by handing
 * a SharedLibsRefresher to it, which refills ViewModel.SharedLibraries. DownloadSharedLibraryAsync
 * later looks libraries up in that same collection. While downloading, it disables the library
 * lists and shows a flyout status, and restores both before each return. ownerName, set at login,
 * decides whether a pedia item can be deleted without asking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using Allanex.Client.Properties;

namespace Shell
{
	public sealed partial class MainWindow2 : MetroWindow
	{
		/// <summary>
		/// Each early return (offline, no stored email or password, invalid session) leaves
		/// SharedLibraries untouched. Missing credentials return silently, with no message shown.
		/// </summary>
		private async Task RefreshAccountAndSharedLibsAsync()
		{
			SharedLibsRefresher refresher = new SharedLibsRefresher();
			refresher.owner = this;
			if (!Utils.isOnline)
			{
				await Application.Current.Dispatcher.InvokeAsync(ShowNetworkUnavailable);
				return;
			}
			string email = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
			string password = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
			if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
			{
				return;
			}
			SelraNix.SetAllanexCredidentials(email, password);
			if (!await SelraNix.GetValidSessionAsync())
			{
				await Application.Current.Dispatcher.InvokeAsync(ShowInvalidSessionStatus);
				return;
			}
			// Role id 2 with an expiry date shows the days left. Ids above 2, and id 1, show the
			// basic text. Id 2 without an expiry, or an id of 0 or less, leaves AccountInfoText
			// unchanged.
			AppFlags.IsLoggedIn = true;
			ownerName = email;
			if (SelraNix.SessionInfo.role_allanex_id == 2 && SelraNix.SessionInfo.roleValidUntil.HasValue)
			{
				await Application.Current.Dispatcher.InvokeAsync(ShowTimedRoleStatus);
			}
			else if (SelraNix.SessionInfo.role_allanex_id > 2)
			{
				await Application.Current.Dispatcher.InvokeAsync(ShowHigherRoleStatus);
			}
			else if (SelraNix.SessionInfo.role_allanex_id == 1)
			{
				await Application.Current.Dispatcher.InvokeAsync(ShowBasicRoleStatus);
			}
			refresher.libraries = await SelraNix.GetSharedLibrariesRAsync(SelraNix.SessionInfo.email);
			// RefreshAsync mutates the view-model collection, so it is run on the dispatcher
			// rather than here.
			await Application.Current.Dispatcher.InvokeAsync<Task>(refresher.RefreshAsync);
		}

		/// <summary>
		/// Walks up the visual tree from the clicked element to its ListViewItem; a click outside
		/// any item does nothing.
		/// </summary>
		private async void DeletePediaItemButton_Click(object sender, RoutedEventArgs e)
		{
			DependencyObject element = (DependencyObject)e.OriginalSource;
			while (element != null && !(element is ListViewItem))
			{
				element = VisualTreeHelper.GetParent(element);
			}
			Button button = (Button)e.Source;
			if (element == null)
			{
				return;
			}
			ListViewItem listItem = (ListViewItem)element;
			LibTools.ResultItem resultItem = (LibTools.ResultItem)listItem.Content;
			// For items added by someone else, nothing happens if the selected pedia is shared and
			// owned by another user. Otherwise the user must confirm the deletion.
			if (resultItem.addedBy != ownerName)
			{
				if (ViewModel.SelectedAllanexPedia.IsShared && ViewModel.SelectedAllanexPedia.Owner != ownerName)
				{
					return;
				}
				MessageDialogResult answer = await this.ShowMessageAsync(StringDecoder.GetString(-694630922), StringDecoder.GetString(-694631013) + resultItem.addedBy + StringDecoder.GetString(-694630982), MessageDialogStyle.AffirmativeAndNegative);
				if (answer == MessageDialogResult.Negative)
				{
					return;
				}
			}
			lock (ViewModel.NogglepediaLock)
			{
				ViewModel.SelectedAllanexPedia.NogglepediaList.Remove(resultItem);
			}
			// Only shared pedias queue a network delete. The item is always queued, but it is
			// flushed only when online; offline it stays in AllanexPediaNetworkState.
			if (ViewModel.SelectedAllanexPedia.IsShared)
			{
				AllanexPediaNetworkQueueItem item = new AllanexPediaNetworkQueueItem();
				item.QueueAction = actionType.DELETEPEDIAITEM;
				item.PediaName = ViewModel.SelectedAllanexPedia.Name;
				item.PediaOwner = ViewModel.SelectedAllanexPedia.Owner;
				item.PediaFilePath = resultItem.addedBy;
				item.PediaSearchTerm = resultItem.path;
				AllanexPediaNetworkState.Enqueue(item);
				if (Utils.isOnline)
				{
					await FlushNetworkQueueAsync(false);
				}
			}
		}

		/// <summary>
		/// Returns true only when the archive was downloaded and imported and the index was
		/// rebuilt. Every false return shows a message or sets a status first.
		/// </summary>
		private async Task<bool> DownloadSharedLibraryAsync(string libraryName, string libraryOwner)
		{
			LibDownloadContext context = new LibDownloadContext();
			context.OwnerWindow = this;
			context.TargetLibName = libraryName;
			context.ContactName = libraryOwner;
			if (!Utils.isOnline)
			{
				await this.ShowMessageAsync(StringDecoder.GetString(-694679406), StringDecoder.GetString(-694676139));
				return false;
			}
			if (string.IsNullOrWhiteSpace(context.TargetLibName))
			{
				MessageBox.Show(StringDecoder.GetString(-694676222), StringDecoder.GetString(-694679516));
				return false;
			}
			context.LibraryName = context.TargetLibName;
			// RequestedName is taken before any suffix is added, so it keeps the requested name while
			// LibraryName may be suffixed.
			context.RequestedName = context.LibraryName;
			LibTools.CloseMainIndexReaderSearcher();
			try
			{
				// If a local library already has this name, the suffix keeps the import from
				// clashing. SingleOrDefault throws when more than one library matches, and the
				// empty catch then leaves the name unsuffixed.
				if (LibTools.AvailableLibs.SingleOrDefault(context.MatchesLibName) != null)
				{
					context.LibraryName += StringDecoder.GetString(-694679085);
				}
			}
			catch
			{
			}
			// This collection is filled only by a successful account refresh, so before one the
			// lookup finds nothing. Team network libraries are refused, and the raw file name is
			// shown.
			sharedlibinfoR sharedLib = ViewModel.SharedLibraries.FirstOrDefault(context.MatchesSharedLib);
			if (sharedLib == null)
			{
				MessageBox.Show(StringDecoder.GetString(-694676779));
				return false;
			}
			string remoteFileName = sharedLib._dlfilename;
			if (sharedLib.IsTeamNetworkLib)
			{
				MessageBox.Show(StringDecoder.GetString(-694676748) + remoteFileName);
				return false;
			}
			// shared as encrypted with the library's name, as the delete paths read it
			remoteFileName = LibTools.DecryptFilename(remoteFileName, sharedLib.LibName);
			// From here on, every return re-enables the lists and hides the flyout.
			SetControlsEnabled(false);
			ViewModel.Show_FlyoutStatus = true;
			ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694676845);
			context.ArchivePath = Path.Combine(DataFolder, StringDecoder.GetString(-694676849));
			string email = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
			string password = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
			// The session is checked again here, separately from the one made during the account
			// refresh.
			SelraNix.SetAllanexCredidentials(email, password);
			if (!await SelraNix.GetValidSessionAsync())
			{
				MessageBox.Show(StringDecoder.GetString(-694676825));
				SetControlsEnabled(true);
				ViewModel.Show_FlyoutStatus = false;
				return false;
			}
			ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694676918);
			try
			{
				DownloadMonitor monitor = new DownloadMonitor();
				monitor.Context = context;
				if (!await SelraNix.FileExistAsync(remoteFileName))
				{
					MessageBox.Show(StringDecoder.GetString(-694676889));
					SetControlsEnabled(true);
					ViewModel.Show_FlyoutStatus = false;
					return false;
				}
				ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694676845);
				// DownloadFile reports the size in bytes, and zero or less counts as failure.
				// FileSizeText uses integer division, so 5,767,168 bytes become 5 rather than 5.5.
				monitor.FileSize = SelraNix.DownloadFile(remoteFileName, monitor.Context.ArchivePath);
				if (monitor.FileSize <= 0L)
				{
					ViewModel.Show_FlyoutStatus = false;
					MessageBox.Show(StringDecoder.GetString(-694676953));
					SetControlsEnabled(true);
					return false;
				}
				monitor.FileSizeText = (monitor.FileSize / 1024L / 1024L).ToString(StringDecoder.GetString(-694679570)) + StringDecoder.GetString(-694676544);
				// Exceptions from the existence check, the download or the progress tracking all
				// end in this catch.
				await Task.Run(() => monitor.TrackProgressAsync());
			}
			catch
			{
				MessageBox.Show(StringDecoder.GetString(-694676530));
				ViewModel.Show_FlyoutStatus = false;
				SetControlsEnabled(true);
				return false;
			}
			// The flag is set before the import and read after it. If it comes back false, the
			// import counts as failed and the archive file is left on disk.
			context.IsImportRunning = true;
			await Task.Run(() => context.ImportArchiveAsync());
			if (!context.IsImportRunning)
			{
				SetControlsEnabled(true);
				ViewModel.StatusInfo = StringDecoder.GetString(-694676497);
				ViewModel.Show_FlyoutStatus = false;
				return false;
			}
			// The archive is removed only after a successful import. A failure to write the
			// library info shows a message, but the index is still rebuilt.
			File.Delete(context.ArchivePath);
			try
			{
				LibTools.LibInfo libInfoToAdd = new LibTools.LibInfo
				{
					LibName = context.LibraryName,
					ContactEmail = sharedLib._contactemail,
					ContactName = sharedLib._contactname,
					isInternal = false,
					isTeam = false,
					Description = sharedLib.Description,
					LastModified = sharedLib.LastModified
				};
				LibTools.AddXMLLibInfos(libInfoToAdd, Settings.Default.IndexFolder);
				LibTools.SaveLibInfo(libInfoToAdd, Settings.Default.IndexFolder);
			}
			catch
			{
				MessageBox.Show(StringDecoder.GetString(-694676568));
			}
			// Marks the available-library list as stale. The selection is then saved, the index
			// rebuilt and then saved, in that order.
			LibTools.AvailableLibsUpdate = true;
			SaveSelectedLibraries();
			await RebuildIndexAsync();
			await SaveIndexAsync();
			SetControlsEnabled(true);
			ViewModel.StatusInfo = StringDecoder.GetString(-694676632);
			ViewModel.Show_FlyoutStatus = false;
			return true;
		}

		/// <summary>
		/// Holds the window and the fetched list so that RefreshAsync can be passed to the
		/// dispatcher as a parameterless method.
		/// </summary>
		private sealed class SharedLibsRefresher
		{
			public MainWindow2 owner;

			public List<sharedlibinfoR> libraries;

			/// <summary>
			/// Fills the list of libraries others share with this account.
			/// </summary>
			internal Task RefreshAsync()
			{
				owner.ViewModel.SharedLibraries.Clear();
				// A null list leaves the collection empty. Expanded_SharedLibsListBox is then
				// false, so the list box is collapsed.
				foreach (sharedlibinfoR library in libraries ?? new List<sharedlibinfoR>())
				{
					owner.ViewModel.SharedLibraries.Add(library);
				}
				owner.ViewModel.Expanded_SharedLibsListBox = owner.ViewModel.SharedLibraries.Count > 0;
				return Task.CompletedTask;
			}
		}

		private void ShowInvalidSessionStatus()
		{
			ViewModel.AccountInfoText = StringDecoder.GetString(-694680814);
		}

		/// <summary>
		/// Appends to the basic text the fractional days from now until roleValidUntil, then the
		/// expiry date. The caller ensures roleValidUntil has a value; here .Value would throw
		/// without one.
		/// </summary>
		private void ShowTimedRoleStatus()
		{
			ShowBasicRoleStatus();
			ViewModel.AccountInfoText = ViewModel.AccountInfoText + Environment.NewLine + StringDecoder.GetString(-694681470) + (SelraNix.SessionInfo.roleValidUntil.Value - DateTime.Now).TotalDays.ToString(StringDecoder.GetString(-694681452)) + StringDecoder.GetString(-694681409) + SelraNix.SessionInfo.roleValidUntil.Value.ToShortDateString() + StringDecoder.GetString(-694681425);
		}

		/// <summary>
		/// Shows the same text as the basic role.
		/// </summary>
		private void ShowHigherRoleStatus()
		{
			ShowBasicRoleStatus();
		}

		private void ShowBasicRoleStatus()
		{
			// Replaces AccountInfoText entirely, so the timed-role text must be appended after
			// this call.
			ViewModel.AccountInfoText = StringDecoder.GetString(-694681402) + Environment.NewLine + StringDecoder.GetString(-694681346) + SelraNix.SessionInfo.role_allanex;
		}

		/// <summary>
		/// Only the two library lists are toggled; other controls keep their state during a
		/// download.
		/// </summary>
		private void SetControlsEnabled(bool enabled)
		{
			libraryListBox.IsEnabled = enabled;
			sharedLibraryList.IsEnabled = enabled;
		}

		/// <summary>
		/// Bundles the context with the downloaded size and its text, so progress tracking can be
		/// started on the thread pool. TrackProgressAsync passes these values to the owning
		/// window's TrackDownloadProgressAsync.
		/// </summary>
		private sealed class DownloadMonitor
		{
			public LibDownloadContext Context;

			public long FileSize;

			public string FileSizeText;

			internal Task TrackProgressAsync()
			{
				return Context.OwnerWindow.TrackDownloadProgressAsync(Context.ArchivePath, Context.LibraryName, FileSize, FileSizeText);
			}
		}
	}
}

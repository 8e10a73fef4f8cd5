/*
 * Shares a local search library from the main window: a row's share button checks the session and
 * role, then opens a dialog to publish, update or withdraw the library. Publishing checks
 * document, contact and owned-library counts against a per-role table and removes the old server
 * entry. For non-team libraries it then zips the index folder, encrypting it when a password is
 * given, uploads it under a fresh name and polls until the upload ends. The library's fields and
 * contacts are then registered with the server, and a failed registration deletes the uploaded
 * file again. Session validation, the web map tab and opening a selected search result report
 * through the same view model status properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using Allanex.Client.Properties;

namespace Shell
{
	public sealed partial class MainWindow2 : MetroWindow
	{
		/// <summary>
		/// Returns false only for quota, empty-list, name-allocation or upload failures.
		/// After that it always returns true; registration failures are reported by message boxes
		/// and cleanup.
		/// </summary>
		private async Task<bool> ShareLibraryAsync(string libraryName, LibTools.LibInfo libInfo, SecureString password, LibTools.LibInfo sourceLibInfo, List<string> libraryFiles, bool forceReload)
		{
			// The upload object carries the library id, info and password through deletion, name
			// allocation, zipping and upload; FileName starts as the library id and becomes the
			// prefix of the remote name.
			LibraryUpload upload = new LibraryUpload();
			upload.Owner = this;
			upload.LibraryId = libraryName;
			upload.LibraryInfo = libInfo;
			upload.SecurePassword = password;
			upload.FileName = upload.LibraryId;

			// Two substrings are stripped from the document count before parsing; if the rest
			// isn't an integer, the document limit is not checked at all.
			string numDocsText = sourceLibInfo.NumDocs.Replace(StringDecoder.GetString(-694656854), string.Empty).Replace(StringDecoder.GetString(-694671362), string.Empty);
			int numDocs = 1;
			if (int.TryParse(numDocsText, out numDocs) && !CheckSharingLimit(numDocs, 0, 0, StringDecoder.GetString(-694666423)))
			{
				MessageBox.Show(
					StringDecoder.GetString(-694666370) + sourceLibInfo.NumDocs + StringDecoder.GetString(-694667036),
					StringDecoder.GetString(-694666589) + SelraNix.SessionInfo.role_allanex + StringDecoder.GetString(-694653425),
					MessageBoxButton.OK,
					MessageBoxImage.Exclamation);
				return false;
			}

			// Only role ids below 4 have an owned-library limit, so only they refresh the count
			// from the server; a null reply keeps the count already cached in the session.
			if (SelraNix.SessionInfo.role_allanex_id < 4)
			{
				List<sharedlibinfoR> ownedLibraries = await SelraNix.GetOwnedLibrariesRAsync(SelraNix.SessionInfo.email);
				if (ownedLibraries != null)
				{
					SelraNix.SessionInfo.owned_library_count = ownedLibraries.Count;
				}
				// The current count is compared, not the count after this share: with role 0's
				// limit of 1, owning 1 library passes and owning 2 fails.
				if (SelraNix.SessionInfo.owned_library_count > 0 && !CheckSharingLimit(0, 0, SelraNix.SessionInfo.owned_library_count, StringDecoder.GetString(-694667091)))
				{
					MessageBox.Show(
						StringDecoder.GetString(-694667198) + SelraNix.SessionInfo.owned_library_count.ToString() + StringDecoder.GetString(-694666792),
						StringDecoder.GetString(-694666589) + SelraNix.SessionInfo.role_allanex + StringDecoder.GetString(-694653425),
						MessageBoxButton.OK,
						MessageBoxImage.Exclamation);
					return false;
				}
			}

			// The main index reader and searcher are closed before the index files are read into
			// the zip below.
			LibTools.CloseMainIndexReaderSearcher();
			ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694666879);
			if (libraryFiles.Count <= 0)
			{
				MessageBox.Show(StringDecoder.GetString(-694665793));
				return false;
			}

			// Duplicate contacts are removed before counting, so an address listed twice counts
			// once against the contact limit and is registered once.
			libraryFiles = libraryFiles.Distinct().ToList();
			if (!CheckSharingLimit(0, libraryFiles.Count, 0, StringDecoder.GetString(-694665858)))
			{
				MessageBox.Show(
					StringDecoder.GetString(-694665875) + (libraryFiles.Count - 1).ToString() + StringDecoder.GetString(-694666542),
					StringDecoder.GetString(-694666589) + SelraNix.SessionInfo.role_allanex + StringDecoder.GetString(-694653425),
					MessageBoxButton.OK,
					MessageBoxImage.Exclamation);
				return false;
			}

			ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694676918);
			// Any existing server entry for this library is removed first; the result of that
			// deletion is not checked before sharing goes on.
			await Task.Run(() => upload.DeleteLibraryAsync());

			// registered is set only by the server insert below; the paths stay empty for team
			// libraries, which skip the zip and upload.
			bool registered = false;
			upload.RemoteFileName = string.Empty;
			upload.LocalFilePath = string.Empty;

			// Team libraries skip zipping and uploading; their folder becomes the download name
			// instead.
			if (!upload.LibraryInfo.isTeam)
			{
				LibraryZipContext zipContext = new LibraryZipContext();
				zipContext.Upload = upload;
				// Directory.GetFiles is not recursive, so only files directly in the library's
				// index folder go into the zip.
				string[] indexFiles = Directory.GetFiles(Settings.Default.IndexFolder + StringDecoder.GetString(-694652061) + zipContext.Upload.LibraryId);
				zipContext.FilePaths = new List<string>(indexFiles);

				ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694666818);
				// Allocation tries up to five random names; if all of them exist on the server,
				// sharing stops here with nothing uploaded.
				bool fileNameAllocated = await Task.Run(() => zipContext.Upload.TryAllocateFileNameAsync());
				if (!fileNameAllocated)
				{
					return false;
				}

				zipContext.Upload.LibraryInfo.DownloadFileName = zipContext.Upload.RemoteFileName;
				// The local zip is named after the remote file inside DataFolder; the end of this
				// method deletes it.
				zipContext.Upload.LocalFilePath = Path.Combine(DataFolder, StringDecoder.GetString(-694666917) + zipContext.Upload.RemoteFileName);

				ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694666937);
				await Task.Run(() => zipContext.SaveEncryptedZip());
				ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694666885);

				// A failed upload, thrown or shown by the poll result, removes the local zip and
				// returns false before the library is registered.
				try
				{
					// UploadFile clears UploadSuccessfull before starting, so a success left from
					// an earlier upload cannot pass the check below.
					await Task.Run(() => zipContext.Upload.UploadFile());
					// Polling waits until the upload flag drops; UploadSuccessfull then tells
					// whether the upload worked.
					await Task.Run(() => zipContext.Upload.PollUploadStatusAsync());
					if (!SelraNix.UploadSuccessfull)
					{
						MessageBox.Show(StringDecoder.GetString(-694666992));
						File.Delete(zipContext.Upload.LocalFilePath);
						return false;
					}
				}
				catch (Exception uploadError)
				{
					MessageBox.Show(StringDecoder.GetString(-694667003) + uploadError.Message);
					File.Delete(zipContext.Upload.LocalFilePath);
					return false;
				}
			}
			else
			{
				upload.LibraryInfo.DownloadFileName = upload.LibraryInfo.LibFolder;
			}

			try
			{
				ViewModel.FlyoutStatusInfo = StringDecoder.GetString(-694666970);
				// Each field is stored under a decoded key; the two boolean fields are sent as one
				// of two fixed strings.
				Dictionary<string, string> libraryFields = new Dictionary<string, string>();
				libraryFields[StringDecoder.GetString(-694653679)] = upload.LibraryInfo.LibName;
				libraryFields[StringDecoder.GetString(-694630689)] = upload.LibraryInfo.LibSize;
				libraryFields[StringDecoder.GetString(-694630711)] = upload.LibraryInfo.LastModified;
				libraryFields[StringDecoder.GetString(-694653170)] = upload.LibraryInfo.NumDocs;
				libraryFields[StringDecoder.GetString(-694630660)] = upload.LibraryInfo.IsProtectedOnServer ? StringDecoder.GetString(-694630778) : StringDecoder.GetString(-694630758);
				libraryFields[StringDecoder.GetString(-694653074)] = upload.LibraryInfo.Description;
				libraryFields[StringDecoder.GetString(-694630771)] = upload.LibraryInfo._contactemail;
				libraryFields[StringDecoder.GetString(-694630751)] = upload.LibraryInfo._contactname;
				libraryFields[StringDecoder.GetString(-694630828)] = upload.LibraryInfo._dlfilename;
				libraryFields[StringDecoder.GetString(-694630838)] = upload.LibraryInfo.isTeam ? StringDecoder.GetString(-694630778) : StringDecoder.GetString(-694630758);
				if (upload.LibraryInfo.isTeam)
				{
					// The network secret is sent only for team libraries.
					libraryFields[StringDecoder.GetString(-694630787)] = upload.LibraryInfo._networksecret;
				}

				// registered stays false if the insert throws. A later mail exception is caught
				// below after registered may already be true.
				registered = await SelraNix.InsertOrUpdateLibraryTAsync(libraryFields, libraryFiles, null, forceReload);

				// forceReload comes from the dialog's RememberMe box and also sends an information
				// mail with the library name, document count and contact list; a failed mail is
				// reported but does not undo the registration.
				if (forceReload)
				{
					string accountEmail = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
					string mailBody = StringDecoder.GetString(-694669592) + accountEmail + StringDecoder.GetString(-694666271) + upload.LibraryInfo.LibName + StringDecoder.GetString(-694666358) + upload.LibraryInfo.NumDocs + StringDecoder.GetString(-694630890);
					string mailSubject = StringDecoder.GetString(-694666321) + upload.LibraryInfo.LibName;
					bool mailSent = await EMailAPI.InfoEMail(libraryFiles, mailBody, mailSubject, true);
					if (!mailSent)
					{
						MessageBox.Show(StringDecoder.GetString(-694669762), StringDecoder.GetString(-694669420));
					}
				}
			}
			catch (Exception insertError)
			{
				MessageBox.Show(StringDecoder.GetString(-694630908) + insertError.Message);
			}

			if (registered)
			{
				ViewModel.StatusInfo = StringDecoder.GetString(-694630874);
			}
			else
			{
				MessageBox.Show(StringDecoder.GetString(-694630452));
				ViewModel.StatusInfo = StringDecoder.GetString(-694630509);
				// For non-team libraries removed starts true and then holds the result of deleting
				// the uploaded file; team libraries have nothing to delete and get no second
				// message.
				bool removed = !upload.LibraryInfo.isTeam;
				if (removed)
				{
					removed = await SelraNix.FileDeleteAsync(upload.RemoteFileName);
				}
				if (removed)
				{
					MessageBox.Show(StringDecoder.GetString(-694630474));
				}
				else if (!upload.LibraryInfo.isTeam)
				{
					MessageBox.Show(StringDecoder.GetString(-694630578));
				}
			}

			// The local zip is deleted whether or not registration succeeded; team libraries never
			// created one.
			if (!upload.LibraryInfo.isTeam)
			{
				File.Delete(upload.LocalFilePath);
			}
			return true;
		}

		/// <summary>
		/// The share button of a library row: the sharing dialog publishes the library, updates
		/// its contacts or withdraws it.
		/// </summary>
		private async void OnShareLibraryClick(object sender, RoutedEventArgs e)
		{
			// A sender whose DataContext is not a LibraryEntry ends the handler without any
			// message.
			LibraryEntry entry = ((FrameworkElement)sender).DataContext as LibraryEntry;
			if (entry == null)
			{
				return;
			}
			// Personal libraries are searched before team libraries, so a name found in both lists
			// resolves to the personal one.
			LibTools.LibInfo libInfo = LibTools.AvailableLibs.Concat(LibTools.AvailableLibsTeam).FirstOrDefault(library => library.LibName == entry.Name);
			// Sharing needs a valid session with role id at least 1; ValidateSessionAsync shows
			// its own login or upgrade prompt otherwise.
			if (libInfo == null || !await ValidateSessionAsync(false, 1))
			{
				return;
			}
			// The dialog is disposed only after whichever action its ResultStatus chose has
			// finished.
			using (ShareLibraryDialog dialog = new ShareLibraryDialog(ViewModel, libInfo))
			{
				if (dialog.ShowDialog() != true)
				{
					return;
				}
				// ResultStatus selects one of three actions; any other value does nothing.
				if (dialog.ResultStatus == StringDecoder.GetString(-694653236))
				{
					// The same library serves as both the library shared and the source of the
					// document count checked against the limit.
					await ShareLibraryAsync(libInfo.LibName, libInfo, dialog.SecurePassword, libInfo, dialog.ContactEmails, dialog.RememberMe);
				}
				else if (dialog.ResultStatus == StringDecoder.GetString(-694653320))
				{
					await ShareLibraryAsync(libInfo.LibName, dialog.ContactEmails, dialog.RememberMe);
				}
				else if (dialog.ResultStatus == StringDecoder.GetString(-694653361))
				{
					await DeleteSharedLibraryAsync(libInfo.LibName, false);
				}
			}
		}

		private async Task RemovePediaShareForUserAsync(AllanexPedia pedia, string ownerEmail)
		{
			// ownerEmail is stored in PediaFilePath. Offline, the item is only enqueued and
			// FlushNetworkQueueAsync is not called.
			if (!pedia.IsShared || !pedia.SharedWith.Contains(ownerName))
			{
				return;
			}

			AllanexPediaNetworkQueueItem queueItem = new AllanexPediaNetworkQueueItem();
			queueItem.QueueAction = actionType.REMOVEITEMSFORUSER;
			queueItem.PediaName = pedia.Name;
			queueItem.PediaOwner = pedia.Owner;
			queueItem.PediaFilePath = ownerEmail;
			AllanexPediaNetworkState.Enqueue(queueItem);

			if (Utils.isOnline)
			{
				await FlushNetworkQueueAsync(false);
			}
		}

		private async void ShowWebTab(object sender, RoutedEventArgs e)
		{
			// The library list's sort is cleared and the window marked busy, while the busy
			// spinner itself stays hidden during the map build.
			LibraryView.SortDescriptions.Clear();
			SetBusy(true);
			BusyIndicator.IsActive = false;
			ViewModel.VisibleTabIndex = 1;
			ViewModel.IsWebWindowVisible = false;
			ViewModel.SelectedAllanexMap = null;
			try
			{
				// Role ids 0 and 1 get an info line with a link; any exception while setting it is
				// ignored so the map still loads.
				if (SelraNix.SessionInfo.role_allanex_id <= 1)
				{
					ViewModel.IsInfoLineVisible = true;
					ViewModel.InfoLineText = StringDecoder.GetString(-694667977);
					ViewModel.InfoLineUri = StringDecoder.GetString(-694677529);
					ViewModel.InfoLineUriText = StringDecoder.GetString(-694674231);
				}
			}
			catch
			{
			}

			// The web window is shown only when the map was built; SetBusy(false) runs either way.
			bool loaded = await BuildMapAsync();
			SetBusy(false);
			if (loaded)
			{
				ViewModel.IsWebWindowVisible = true;
			}
		}

		private async Task<bool> ValidateSessionAsync(bool silent, int requiredRoleId)
		{
			// Stored credentials are decrypted from settings and handed to the session service
			// before every check.
			string accountEmail = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
			string accountPassword = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
			SelraNix.SetAllanexCredidentials(accountEmail, accountPassword);

			bool sessionValid = await SelraNix.GetValidSessionAsync();
			if (!sessionValid)
			{
				// Silent callers get only the false result; others see a login prompt.
				if (!silent)
				{
					MetroDialogSettings loginSettings = new MetroDialogSettings()
					{
						AffirmativeButtonText = StringDecoder.GetString(-694677332),
						AnimateShow = true,
						NegativeButtonText = StringDecoder.GetString(-694654942),
						ColorScheme = MetroDialogColorScheme.Accented
					};
					MessageDialogResult loginResult = await DialogManager.ShowMessageAsync(
						this,
						StringDecoder.GetString(-694676680),
						StringDecoder.GetString(-694677432),
						MessageDialogStyle.AffirmativeAndNegative,
						loginSettings);
					// Any answer other than Negative opens the decoded target; the settings flyout
					// opens in both cases.
					if (loginResult != MessageDialogResult.Negative)
					{
						Process.Start(StringDecoder.GetString(-694654552));
					}
					ViewModel.IsSettingsFlyoutOpen = true;
				}
				return false;
			}

			// Role ids compare as numbers: requiredRoleId 1 admits role 1 and every higher role.
			if (SelraNix.SessionInfo.role_allanex_id >= requiredRoleId)
			{
				return true;
			}

			if (silent)
			{
				return false;
			}

			// A valid session with too low a role gets an upgrade prompt; both answers return
			// false, the affirmative one after opening the same target as the login prompt.
			MetroDialogSettings upgradeSettings = new MetroDialogSettings()
			{
				AffirmativeButtonText = StringDecoder.GetString(-694654965),
				AnimateShow = true,
				NegativeButtonText = StringDecoder.GetString(-694654942),
				ColorScheme = MetroDialogColorScheme.Accented
			};
			MessageDialogResult upgradeResult = await DialogManager.ShowMessageAsync(
				this,
				StringDecoder.GetString(-694676680),
				StringDecoder.GetString(-694677053),
				MessageDialogStyle.AffirmativeAndNegative,
				upgradeSettings);
			if (upgradeResult == MessageDialogResult.Negative)
			{
				return false;
			}
			Process.Start(StringDecoder.GetString(-694654552));
			return false;
		}

		private async void OnResultListSelectionChanged(object listView, SelectionChangedEventArgs e)
		{
			ListView resultList = (ListView)listView;
			// Only a single selected ResultItem opens a document; multi-selection is ignored.
			if (resultList.SelectedItems.Count <= 0)
			{
				return;
			}

			LibTools.ResultItem selectedItem = resultList.SelectedItems[0] as LibTools.ResultItem;
			if (selectedItem == null || resultList.SelectedItems.Count != 1)
			{
				return;
			}

			// The first group of the regex match on the result path names the provider in the
			// status text; with no match the name is empty.
			string providerName = Regex.Match(selectedItem.path, StringDecoder.GetString(-694674608)).Groups[1].Value;
			ViewModel.StatusInfo = StringDecoder.GetString(-694674618) + providerName + StringDecoder.GetString(-694674562);
			ResultBusyIndicator.IsActive = true;
			// The busy indicator and status text are cleared only after the document has been
			// shown.
			await ShowDocumentAsync(selectedItem);
			ViewModel.StatusInfo = string.Empty;
			ResultBusyIndicator.IsActive = false;
		}
	
		/// <summary>
		/// The most documents, contacts and owned shared libraries each role may share; role ids
		/// from 4 on have no limit.
		/// </summary>
		private static readonly int[,] SharingLimits = { { 10000, 5, 1 }, { 10000, 5, 1 }, { 100000, 25, 5 }, { 1000000, 100, 20 } };

		/// <summary>
		/// True when the counts stay within the limits of the signed-in role. The limit checked is
		/// named by key in the messages of the callers.
		/// </summary>
		private bool CheckSharingLimit(int documents, int contacts, int ownedLibraries, string key)
		{
			// A missing session counts as role 0 and negative ids are clamped to 0, so the row
			// index stays within the four rows of SharingLimits.
			int role = SelraNix.SessionInfo == null ? 0 : SelraNix.SessionInfo.role_allanex_id;
			if (role >= 4)
			{
				return true;
			}
			role = Math.Max(role, 0);
			// All three counts must fit the role's row: for role 2, 150000 documents exceeds
			// 100000 and fails even with 0 contacts and libraries; callers pass 0 for counts they
			// don't check.
			return documents <= SharingLimits[role, 0] && contacts <= SharingLimits[role, 1] && ownedLibraries <= SharingLimits[role, 2];
		}

		/// <summary>
		/// One library being shared: its old server entry, its zip and its upload.
		/// </summary>
		private sealed class LibraryUpload
		{
			/// <summary>
			/// Owner gives DeleteLibraryAsync access to the window's delete method.
			/// </summary>
			public MainWindow2 Owner;

			public string LibraryId;

			public LibTools.LibInfo LibraryInfo;

			public SecureString SecurePassword;

			/// <summary>
			/// FileName is the prefix for RemoteFileName, which only TryAllocateFileNameAsync sets.
			/// </summary>
			public string FileName;

			public string RemoteFileName;

			/// <summary>
			/// LocalFilePath is where SaveEncryptedZip writes the zip and UploadFile reads it.
			/// </summary>
			public string LocalFilePath;

			internal Task<bool> DeleteLibraryAsync()
			{
				// Passes false as the second argument, as the share button's withdraw action does.
				return Owner.DeleteSharedLibraryAsync(LibraryId, false);
			}

			/// <summary>
			/// Picks a file name for the upload that the storage does not hold yet.
			/// </summary>
			internal async Task<bool> TryAllocateFileNameAsync()
			{
				for (int attempt = 0; attempt < 5; attempt++)
				{
					// Guid format N gives 32 hex digits without hyphens, so a name looks like the
					// library id, an underscore, 32 hex digits and .zip.
					string candidate = FileName + "_" + Guid.NewGuid().ToString("N") + ".zip";
					if (!await SelraNix.FileExistAsync(candidate))
					{
						RemoteFileName = candidate;
						return true;
					}
				}
				return false;
			}

			internal void UploadFile()
			{
				SelraNix.UploadSuccessfull = false;
				SelraNix.UploadFile(LocalFilePath);
			}

			internal async Task PollUploadStatusAsync()
			{
				// Checks the shared flag every 500 ms and returns at once if no upload is in
				// progress.
				while (SelraNix.uploadinprogress)
				{
					await Task.Delay(500);
				}
			}
		}

		/// <summary>
		/// The index files of a library being shared, packed into its zip.
		/// </summary>
		private sealed class LibraryZipContext
		{
			public LibraryUpload Upload;

			public List<string> FilePaths;

			/// <summary>
			/// Packs the files into the upload's zip, encrypted with its password where one is set.
			/// </summary>
			internal void SaveEncryptedZip()
			{
				using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
				{
					// A null or empty password leaves the zip unencrypted.
					if (Upload.SecurePassword != null && Upload.SecurePassword.Length > 0)
					{
						// The password sits in unmanaged memory only long enough to become a
						// managed string; the finally block zeroes and frees it even if the
						// assignment throws.
						IntPtr pointer = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(Upload.SecurePassword);
						try
						{
							zip.Password = System.Runtime.InteropServices.Marshal.PtrToStringUni(pointer);
						}
						finally
						{
							System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(pointer);
						}
						zip.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256;
					}
					// Inside the archive the files are stored under a folder named after the
					// library id.
					zip.AddFiles(FilePaths, Upload.LibraryId);
					zip.Save(Upload.LocalFilePath);
				}
			}
		}
	}
}

/*
 * Keeps saved maps as password-protected, AES-256 zip archives in the maps folder, and loads them
 * into, or builds them from, the shared results held in MainWindow2's static fields. Import
 * extracts an archive into memory buffers on a worker thread, replaces resultItems, rebuilds
 * LibraryCounts from clusters, and then pushes the list and the HTML page to the UI on the
 * browser's dispatcher. Upload serializes the current results with protobuf-net into a new archive
 * next to a captured image; for new maps it then records cloud details, sends the archive to the
 * vault, and can post a description and email recipients. Delete and download use the same entry
 * names and password, and both end by rebuilding the preview tiles through LoadMapPreviews.
 * Download passes its archive on to import. All four public operations start by hiding the web
 * window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ionic.Zip;
using Ionic.Zlib;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using static Allanex.Client.LibTools;
using Allanex.Client.Properties;
using ProtoBuf;
using Shell;
using MessageBox = System.Windows.Forms.MessageBox;

internal sealed partial class MapFileManager
{
	/// <summary>
	/// Stores the decrypted saved credentials in SelraNix and asks it for a valid session. The
	/// result is true only when the session's role id is at least requiredRole: with requiredRole
	/// 2, a role of 3 passes and a role of 1 does not. Every other path returns false, and only the
	/// path with showPrompt false shows the two-button dialog.
	/// </summary>
	private static async Task<bool> CheckSessionAsync(int requiredRole, bool showPrompt)
	{
		string email = Allanex.Client.Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
		string password = Allanex.Client.Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
		SelraNix.SetAllanexCredidentials(email, password);
		// Without a valid session the method returns false before any role check or dialog.
		if (!await SelraNix.GetValidSessionAsync())
		{
			return false;
		}
		if (SelraNix.SessionInfo.role_allanex_id >= requiredRole)
		{
			return true;
		}
		if (showPrompt)
		{
			return false;
		}
		// This dialog is reached only when a session exists but its role is below requiredRole.
		var settings = new MetroDialogSettings
		{
			AffirmativeButtonText = StringDecoder.GetString(-694654965),
			AnimateShow = true,
			NegativeButtonText = StringDecoder.GetString(-694654942),
			ColorScheme = MetroDialogColorScheme.Accented
		};
		var mainWindow = (MetroWindow)Application.Current.MainWindow;
		MessageDialogResult result = await mainWindow.ShowMessageAsync(StringDecoder.GetString(-694676680), StringDecoder.GetString(-694625855), MessageDialogStyle.AffirmativeAndNegative, settings);
		if (result == MessageDialogResult.Negative)
		{
			return false;
		}
		// Choosing the affirmative button starts a process from a stored string. The method still
		// returns false, so the caller stops either way.
		Process.Start(StringDecoder.GetString(-694654552));
		return false;
	}

	/// <summary>
	/// Decodes the base64 payload that the regex's named group captures from a data-URL style
	/// string and writes the raw bytes to filePath, replacing any existing file.
	/// </summary>
	public static void WriteBase64File(string dataUrl, string filePath)
	{
		// Convert.FromBase64String throws FormatException if the captured text is not valid
		// base64.
		byte[] bytes = Convert.FromBase64String(Regex.Match(dataUrl, StringDecoder.GetString(-694624027)).Groups[StringDecoder.GetString(-694628497)].Value);
		File.WriteAllBytes(filePath, bytes);
	}

	/// <summary>
	/// Loads a map archive as the current result set. With no path it asks the user for a file;
	/// with a path that does not exist it returns without any message. Extraction and
	/// deserialization run on the thread pool, and the UI collections are refreshed afterwards.
	/// </summary>
	public static async Task ImportMapAsync(string path)
	{
		string sourcePath = path;
		if (string.IsNullOrEmpty(sourcePath))
		{
			var dialog = new System.Windows.Forms.OpenFileDialog();
			dialog.Filter = StringDecoder.GetString(-694625912);
			dialog.InitialDirectory = MainWindow2.MapsFolder;
			if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
			{
				return;
			}
			sourcePath = dialog.FileName;
		}
		else if (!File.Exists(sourcePath))
		{
			// A path that was given but is missing ends the import silently, before the busy state
			// is set.
			return;
		}

		// By argument position, zipBuffer receives the serialized results, mapNameBuffer the HTML
		// page and imageBuffer the preview image.
		var zipBuffer = new MemoryStream();
		var mapNameBuffer = new MemoryStream();
		var imageBuffer = new MemoryStream();
		if (MainWindow2.Instance.ViewModel.IsWebWindowVisible)
		{
			MainWindow2.Instance.ViewModel.IsWebWindowVisible = false;
		}
		MainWindow2.Instance.SetBusy(true);

		// These two steps must stay in order: ReadImportResults reads the buffer that
		// ExtractImportArchive filled and rewound.
		await Task.Run(() => ExtractImportArchive(sourcePath, zipBuffer, mapNameBuffer, imageBuffer));
		await Task.Run(() => ReadImportResults(sourcePath, zipBuffer, mapNameBuffer, imageBuffer));

		// DeferRefresh batches the grouping change, so the view is refreshed once when the using
		// block ends instead of after the Clear and again after the Add.
		using (MainWindow2.LibraryView.DeferRefresh())
		{
			if (MainWindow2.LibraryView.GroupDescriptions != null)
			{
				MainWindow2.LibraryView.GroupDescriptions.Clear();
				MainWindow2.LibraryView.GroupDescriptions.Add(MainWindow2.groupByLibrary);
			}
		}

		// LibraryCounts is rebuilt from scratch: results are grouped by cluster, groups with a
		// null or empty key are dropped, and each key is mapped to its count. For example,
		// clusters "a", "a", "b" and "" give a:2 and b:1.
		MainWindow2.LibraryCounts.Clear();
		List<KeyValuePair<string, int>> groupCounts = MainWindow2.resultItems
			.GroupBy(x => GetResultKey(x))
			.Where(x => HasResults(x))
			.Select(x => ToGroupCount(x))
			.ToList();
		foreach (KeyValuePair<string, int> entry in groupCounts)
		{
			MainWindow2.LibraryCounts.Add(entry.Key, entry.Value);
		}

		string html = string.Empty;
		// Disposing the reader also disposes mapNameBuffer. The buffer was rewound during
		// extraction, so the whole page is read.
		using (var reader = new StreamReader(mapNameBuffer))
		{
			html = await reader.ReadToEndAsync();
		}
		MainWindow2.HtmlContent = html;

		// The preview tile whose Filename equals the imported path, compared without case, becomes
		// selected. A file picked from somewhere else matches nothing and leaves the selection
		// null.
		MainWindow2.Instance.ViewModel.SelectedAllanexMap = MainWindow2.Instance.ViewModel.AllanexMapPiles.FirstOrDefault(x => IsImportedMap(x, sourcePath));
		MainWindow2.Instance.ViewModel.VisibleTabIndex = 1;
		MainWindow2.Instance.ViewModel.IsWebWindowVisible = true;
		// The list and page update runs on the browser's dispatcher because both touch UI objects.
		await MainWindow2.Instance.infoBrowser.Dispatcher.InvokeAsync(new Action(RefreshResultView));

		// SetBusy(false) and the buffer cleanup run only when no earlier step threw.
		MainWindow2.Instance.SetBusy(false);
		zipBuffer.Close();
		mapNameBuffer.Close();
		imageBuffer.Close();
	}

	/// <summary>
	/// Saves or uploads a map. When isNew is false, it only asks for a name; when selectedMap is
	/// null, it also builds a new archive from the current results. When isNew is true, it checks
	/// the account role, collects a source type and recipients, uploads the archive, and may post
	/// and email a description. It ends by restoring the web window, rebuilding the previews and
	/// selecting the map named mapName.
	/// </summary>
	public static async Task UploadMapAsync(bool isNew, MapItem selectedMap)
	{
		bool wasWebWindowVisible = MainWindow2.Instance.ViewModel.IsWebWindowVisible;
		if (MainWindow2.Instance.ViewModel.IsWebWindowVisible)
		{
			MainWindow2.Instance.ViewModel.IsWebWindowVisible = false;
		}
		string mapName = string.Empty;
		List<string> recipients = new List<string>();
		string sourceType = string.Empty;
		string archivePath = string.Empty;
		string imageFile = string.Empty;
		string mapContent = string.Empty;
		string layout = MainWindow2.LastQuery;
		List<string> libraries = new List<string>();
		ProgressDialogController controller = null;
		// The random file name, with a stored substring removed, becomes the archive's cloud name.
		// It is written into the archive and passed to the vault upload.
		string archiveName = Path.GetRandomFileName();
		archiveName = archiveName.Replace(StringDecoder.GetString(-694671362), string.Empty);
		if (isNew && selectedMap != null)
		{
			mapName = selectedMap.Name;
		}

		var mainWindow = (MetroWindow)Application.Current.MainWindow;
		if (isNew)
		{
			// New uploads need role 2 or higher. CheckSessionAsync is called with showPrompt
			// false, so a low role sees its prompt before this message appears.
			if (!await CheckSessionAsync(2, false))
			{
				await mainWindow.ShowMessageAsync(StringDecoder.GetString(-694625966), StringDecoder.GetString(-694625933), MessageDialogStyle.Affirmative);
				return;
			}

			var emailDialog = new EmailDialog();
			// The dialog is shown before its text box is prefilled. After that, the method waits
			// until the dialog unloads before reading Result.
			await mainWindow.ShowMetroDialogAsync(emailDialog);
			if (!string.IsNullOrEmpty(mapName))
			{
				emailDialog.PrimaryTextBox.Text = mapName;
			}
			await emailDialog.WaitUntilUnloadedAsync();
			// One stored result value means the dialog was dismissed: the web window is shown
			// again and nothing is saved.
			if (emailDialog.Result == StringDecoder.GetString(-694622500))
			{
				MainWindow2.Instance.ViewModel.IsWebWindowVisible = true;
				return;
			}
			sourceType = emailDialog.Result;
			// For one source type, a stored prefix is put in front of the cloud name. The same
			// comparison value is later tested against mapContent to decide on the countdown.
			if (sourceType.ToLowerInvariant() == StringDecoder.GetString(-694622519))
			{
				archiveName = StringDecoder.GetString(-694622469) + archiveName;
			}
			// The map name is taken from the dialog's EnteredMapName field; null stops the upload.
			mapName = emailDialog.EnteredMapName;
			if (mapName == null)
			{
				return;
			}
			recipients = emailDialog.ValidEmails;
		}
		else
		{
			var settings = new MetroDialogSettings
			{
				AffirmativeButtonText = StringDecoder.GetString(-694622496),
				AnimateShow = true,
				AnimateHide = true,
				NegativeButtonText = StringDecoder.GetString(-694651244),
				ColorScheme = MetroDialogColorScheme.Accented
			};
			mapName = await mainWindow.ShowInputAsync(StringDecoder.GetString(-694622481), StringDecoder.GetString(-694622585), settings);
			if (mapName == null)
			{
				return;
			}
		}

		// A new archive is built only when no existing map was selected. With an existing map,
		// that map's own archive and image are used below.
		if (selectedMap == null)
		{
			// In managed mode, each qualifying library overwrites mapContent, so the last match in
			// list order decides the content value.
			if (MainWindow2.Instance.ViewModel.IsActiveManagedLibraries)
			{
				foreach (LibraryEntry library in MainWindow2.Instance.ViewModel.ManagedLibraries)
				{
					if (library.IsChecked && library.Name != StringDecoder.GetString(-694650563) && library.LibType == StringDecoder.GetString(-694656247) && library.IsEnabled)
					{
						libraries.Add(library.Name);
						string libraryName = library.Name;
						if (libraryName == StringDecoder.GetString(-694622534))
						{
							mapContent = StringDecoder.GetString(-694622606);
						}
						else if (libraryName == StringDecoder.GetString(-694622550))
						{
							mapContent = StringDecoder.GetString(-694622595);
						}
						else if (libraryName == StringDecoder.GetString(-694650860))
						{
							mapContent = StringDecoder.GetString(-694622609);
						}
						else
						{
							mapContent = StringDecoder.GetString(-694622717);
						}
					}
				}
			}
			else
			{
				// Outside managed mode, mapContent gets a single fixed value. A library qualifies
				// only if it has a folder, is checked and enabled, is not the excluded name and is
				// not of the excluded type.
				mapContent = StringDecoder.GetString(-694622707);
				foreach (LibraryEntry library in MainWindow2.Instance.ViewModel.Libraries)
				{
					if (!string.IsNullOrEmpty(library.Folder) && library.IsChecked && library.Name != StringDecoder.GetString(-694650563) && library.LibType != StringDecoder.GetString(-694656136) && library.IsEnabled)
					{
						libraries.Add(library.Name);
					}
				}
			}

			// The browser script is called with 0.7 and returns a data-URL string. That string is
			// decoded into the image file next to where the archive will be written.
			string imageData = (string)MainWindow2.Instance.infoBrowser.InvokeScript(StringDecoder.GetString(-694622657), new object[] { 0.7 });
			imageFile = Path.Combine(MainWindow2.MapsFolder, mapName + StringDecoder.GetString(-694625727));
			// WriteMapArchive derives this same image path from the archive path, so the image
			// must exist before the archive is written for it to be embedded.
			WriteBase64File(imageData, imageFile);

			controller = await mainWindow.ShowProgressAsync(StringDecoder.GetString(-694622675), StringDecoder.GetString(-694625772), false);
			controller.SetIndeterminate();
			controller.SetMessage(StringDecoder.GetString(-694622261));

			// Each result is prepared for serialization: its text comes from item.enc when set, or
			// else from the index for a non-negative LuceneDocID. The fetched text is kept in enc.
			foreach (ResultItem item in MainWindow2.resultItems)
			{
				item.LibraryType = StringDecoder.GetString(-694622236);
				byte[] encodedText = null;
				if (item.enc != null)
				{
					encodedText = item.enc;
				}
				else if (item.LuceneDocID >= 0 && item.enc == null)
				{
					encodedText = IndexTools.GetEncTextDoc(item.LuceneDocID);
					item.enc = encodedText;
				}
				string documentText = string.Empty;
				// Buffers of 5 bytes or fewer are treated as having no text, so no snippet is set
				// for them.
				if (encodedText != null && encodedText.Length > 5)
				{
					documentText = await Allanex.Indexing.Index.Provider.DecompressAsync(encodedText);
					// For text longer than 50000 characters, the stored encoding is replaced by a
					// compressed encoding capped at 50000, which keeps the archive size bounded.
					if (documentText.Length > 50000)
					{
						item.enc = await Allanex.Indexing.Index.Provider.CompressAsync(Allanex.Indexing.Index.Provider.GetBytes(documentText, 50000, Encoding.UTF8));
					}
					// The snippet is the first 400 characters, or the whole text if it is shorter:
					// text of 120 characters gives a 120-character snippet.
					int snippetLength = Math.Min(documentText.Length, 400);
					item.snippet = documentText.Substring(0, snippetLength);
				}
				// Setting LuceneDocID to -1 detaches each item from the local index, so a later
				// load takes its text from enc.
				item.LuceneDocID = -1;
			}

			var resultsStream = new MemoryStream();
			try
			{
				// If serialization fails, the user sees a message but the archive is still written
				// with whatever the stream holds.
				Serializer.Serialize(resultsStream, MainWindow2.resultItems);
			}
			catch (Exception ex)
			{
				MessageBox.Show(StringDecoder.GetString(-694622316) + ex.Message);
			}
			// The stream is rewound, but WriteMapArchive copies it with ToArray, which does not
			// depend on Position.
			resultsStream.Position = 0L;
			controller.SetMessage(StringDecoder.GetString(-694622334));
			archivePath = Path.Combine(MainWindow2.MapsFolder, mapName + StringDecoder.GetString(-694625716));
			// WriteMapArchive runs on the thread pool. The archive and image paths share the
			// MapsFolder and mapName base.
			await Task.Run(() => WriteMapArchive(resultsStream, archivePath, sourceType, archiveName, mapContent, layout, libraries));
			resultsStream.Close();
		}

		if (isNew)
		{
			// The progress dialog from the build step is reused; if that step was skipped, a new
			// one is opened here.
			if (controller == null)
			{
				controller = await mainWindow.ShowProgressAsync(StringDecoder.GetString(-694622276), StringDecoder.GetString(-694625772), false);
				controller.SetIndeterminate();
			}
			else
			{
				controller.SetTitle(StringDecoder.GetString(-694622276));
				controller.SetMessage(StringDecoder.GetString(-694622370));
			}

			// The countdown runs from 10 down to 0, so there are 11 one-second steps. Cancellation
			// is checked before each step. If the user cancels, the dialog closes and nothing is
			// uploaded.
			if (mapContent.ToLowerInvariant() == StringDecoder.GetString(-694622519) && sourceType.ToLowerInvariant() == StringDecoder.GetString(-694622349))
			{
				controller.SetCancelable(true);
				for (int countdown = 10; countdown >= 0 && !controller.IsCanceled; countdown--)
				{
					controller.SetMessage(StringDecoder.GetString(-694622340) + countdown + StringDecoder.GetString(-694622983));
					await Task.Delay(1000);
				}
				if (controller.IsCanceled)
				{
					controller.SetMessage(StringDecoder.GetString(-694622993));
					await Task.Delay(1500);
					await controller.CloseAsync();
					return;
				}
			}

			// For an existing map, the source type and cloud name are added to its archive, and
			// content, layout and libraries are read back from it.
			if (selectedMap != null)
			{
				archivePath = selectedMap.Filename;
				try
				{
					using (ZipFile zip = ZipFile.Read(archivePath))
					{
						zip.Password = StringDecoder.GetString(-694672121);
						zip.Encryption = EncryptionAlgorithm.WinZipAes256;
						zip.CompressionLevel = CompressionLevel.BestCompression;
						// DotNetZip's AddEntry throws if an entry with that name already exists.
						// The catch below then shows a message, closes the dialog and ends the
						// upload.
						zip.AddEntry(StringDecoder.GetString(-694650583), sourceType);
						zip.AddEntry(StringDecoder.GetString(-694625624), archiveName);

						var contentStream = new MemoryStream();
						// The indexer throws or returns null if an entry is missing. Either way,
						// the catch below handles it.
						zip[StringDecoder.GetString(-694625644)].Extract(contentStream);
						contentStream.Position = 0L;
						using (var reader = new StreamReader(contentStream))
						{
							mapContent = reader.ReadToEnd();
						}
						contentStream.Close();

						var layoutStream = new MemoryStream();
						zip[StringDecoder.GetString(-694625611)].Extract(layoutStream);
						layoutStream.Position = 0L;
						using (var reader = new StreamReader(layoutStream))
						{
							layout = reader.ReadToEnd();
						}
						layoutStream.Close();

						var librariesStream = new MemoryStream();
						zip[StringDecoder.GetString(-694625658)].Extract(librariesStream);
						librariesStream.Position = 0L;
						using (var reader = new StreamReader(librariesStream))
						{
							string librariesText = reader.ReadToEnd();
							// Libraries were stored comma-joined by WriteMapArchive. Splitting on
							// ',' and trimming each part restores the list.
							libraries = librariesText.Split(new char[] { ',' }).Select(x => TrimLibraryName(x)).ToList();
						}
						librariesStream.Close();

						// Saving rewrites the archive in place with the two new entries.
						zip.Save();
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(StringDecoder.GetString(-694625778) + ex.Message);
					await controller.CloseAsync();
					MainWindow2.Instance.ViewModel.IsWebWindowVisible = wasWebWindowVisible;
					return;
				}
				imageFile = selectedMap.ImagePath;
			}

			controller.SetMessage(StringDecoder.GetString(-694623055));
			// The archive is uploaded under the cloud name, which is the name later read back by
			// DeleteMapAsync.
			await AllanexVault.UploadMapFileAsync(archiveName, archivePath);

			controller.SetMessage(StringDecoder.GetString(-694623140));
			// This counts the distinct LibraryName values among the results, a null name counting
			// as one group. For example, names A, A, B give 2.
			int libraryCount = MainWindow2.resultItems
				.GroupBy(x => GetResultGroupKey(x))
				.Select(x => GetGroupName(x))
				.ToList()
				.Count;
			string description = string.Concat(new object[]
			{
				StringDecoder.GetString(-694623115), archiveName,
				StringDecoder.GetString(-694623211), mapName,
				StringDecoder.GetString(-694623220), libraryCount,
				StringDecoder.GetString(-694622764), MainWindow2.LibraryCounts.Count.ToString(),
				StringDecoder.GetString(-694622729)
			});
			description = description + StringDecoder.GetString(-694622723) + layout;
			description = description + StringDecoder.GetString(-694622827) + string.Join(StringDecoder.GetString(-694680985), libraries);
			description += StringDecoder.GetString(-694622800);
			int rank = 0;
			// Up to five LibraryCounts entries are listed, numbered 1 to 5 in the dictionary's
			// enumeration order. The loop breaks when rank reaches 5.
			foreach (KeyValuePair<string, int> entry in MainWindow2.LibraryCounts)
			{
				rank++;
				description = string.Concat(new object[] { description, rank, StringDecoder.GetString(-694622889), entry.Key, StringDecoder.GetString(-694653335), entry.Value, StringDecoder.GetString(-694622884) });
				if (rank == 5)
				{
					break;
				}
			}
			description += StringDecoder.GetString(-694622904);
			// The description lists up to 25 cluster keys, while the tags use only the first five.
			description += string.Join(StringDecoder.GetString(-694680985), MainWindow2.LibraryCounts.Keys.Take(25));
			string tags = string.Join(StringDecoder.GetString(-694680985), MainWindow2.LibraryCounts.Keys.Take(5));
			// Any exception while looking up the license is ignored, and the description then goes
			// out without a license line.
			try
			{
				// The first managed library whose name is among the map's libraries supplies the
				// license, but only if it is of the managed type and has a license text.
				LibraryEntry sourceLibrary = MainWindow2.Instance.ViewModel.ManagedLibraries.FirstOrDefault(x => MatchesLibrary(x, libraries));
				if (sourceLibrary != null && sourceLibrary.LibType == StringDecoder.GetString(-694656247) && !string.IsNullOrEmpty(sourceLibrary.SourceLicense))
				{
					description += StringDecoder.GetString(-694622955) + sourceLibrary.SourceLicense;
				}
			}
			catch
			{
			}

			string postResult = string.Empty;
			// Only one source type is posted. A response containing a stored marker, compared
			// without case, is treated as failure: it ends the upload after restoring the web
			// window.
			if (sourceType.ToLowerInvariant() == StringDecoder.GetString(-694622349))
			{
				controller.SetMessage(StringDecoder.GetString(-694622925));
				postResult = await AllanexWordpress.PostKnowledgeMap(mapName, description, mapContent, imageFile, tags);
				if (postResult.ToLowerInvariant().Contains(StringDecoder.GetString(-694623529)))
				{
					MessageBox.Show(StringDecoder.GetString(-694623549) + postResult, StringDecoder.GetString(-694651289));
					await controller.CloseAsync();
					if (wasWebWindowVisible != MainWindow2.Instance.ViewModel.IsWebWindowVisible)
					{
						MainWindow2.Instance.ViewModel.IsWebWindowVisible = wasWebWindowVisible;
					}
					return;
				}
			}

			string accountEmail = Allanex.Client.Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail).ToLowerInvariant();
			string imageName = Path.GetFileNameWithoutExtension(imageFile);
			// Spaces in the image name become underscores before the name is placed twice in the
			// email body.
			imageName = imageName.Replace(' ', '_');
			// Email is sent only when the dialog produced valid recipients. The visibility text is
			// filled for just one source type.
			if (recipients.Count > 0)
			{
				string visibility = string.Empty;
				if (sourceType.ToLowerInvariant() == StringDecoder.GetString(-694622519))
				{
					visibility = StringDecoder.GetString(-694623511);
				}
				string body = string.Concat(new string[]
				{
					StringDecoder.GetString(-694623558), mapName,
					StringDecoder.GetString(-694623722), accountEmail,
					StringDecoder.GetString(-694623731), visibility,
					StringDecoder.GetString(-694623238), imageName,
					StringDecoder.GetString(-694623343), imageName,
					StringDecoder.GetString(-694623357), description,
					StringDecoder.GetString(-694623311)
				});
				controller.SetMessage(StringDecoder.GetString(-694623325));
				// A failed send shows a message for three seconds, but the upload still finishes
				// normally.
				if (!await EMailAPI.SendEMail(recipients, StringDecoder.GetString(-694623409) + mapName, body, imageFile, string.Empty, StringDecoder.GetString(-694623470)))
				{
					controller.SetMessage(StringDecoder.GetString(-694623486));
					await Task.Delay(3000);
				}
			}

			controller.SetMessage(StringDecoder.GetString(-694624048));
			await Task.Delay(3000);
		}

		if (controller != null)
		{
			await controller.CloseAsync();
		}
		// The web window goes back to its state at entry. On a successful new upload, this happens
		// after the three-second final message.
		MainWindow2.Instance.ViewModel.IsWebWindowVisible = wasWebWindowVisible;
		await Task.Run(() => LoadMapPreviews());
		// The map is reselected by exact name once the previews have been rebuilt.
		MainWindow2.Instance.ViewModel.SelectedAllanexMap = MainWindow2.Instance.ViewModel.AllanexMapPiles.FirstOrDefault(x => MatchesMap(x, mapName));
	}

	/// <summary>
	/// Deletes a saved map. If its archive carries the source-type entry, the cloud copy named
	/// inside the archive is deleted first. Then the local archive and image are deleted, and the
	/// previews and current results are reset.
	/// </summary>
	public static async Task DeleteMapAsync(string mapName)
	{
		bool wasWebWindowVisible = MainWindow2.Instance.ViewModel.IsWebWindowVisible;
		if (MainWindow2.Instance.ViewModel.IsWebWindowVisible)
		{
			MainWindow2.Instance.ViewModel.IsWebWindowVisible = false;
		}
		// This is the same path that WriteMapArchive used for the archive.
		string archivePath = Path.Combine(MainWindow2.MapsFolder, mapName + StringDecoder.GetString(-694625716));
		bool hasMapInfo = false;
		string cloudFileName = string.Empty;

		var mainWindow = (MetroWindow)Application.Current.MainWindow;
		ProgressDialogController controller = await mainWindow.ShowProgressAsync(StringDecoder.GetString(-694625672), StringDecoder.GetString(-694625772), false);
		controller.SetIndeterminate();

		try
		{
			using (ZipFile zip = ZipFile.Read(archivePath))
			{
				zip.Password = StringDecoder.GetString(-694672121);
				zip.Encryption = EncryptionAlgorithm.WinZipAes256;
				zip.CompressionLevel = CompressionLevel.BestCompression;
				// Only archives written with a non-empty source type have this entry, so only
				// uploaded maps go through the cloud delete.
				hasMapInfo = zip.Any(entry => IsMapInfoEntry(entry));
				if (hasMapInfo)
				{
					var sourceStream = new MemoryStream();
					// The source-type entry is read to its end, but its text is not used.
					zip[StringDecoder.GetString(-694650583)].Extract(sourceStream);
					sourceStream.Position = 0L;
					using (var reader = new StreamReader(sourceStream))
					{
						reader.ReadToEnd();
					}
					sourceStream.Close();

					var nameStream = new MemoryStream();
					zip[StringDecoder.GetString(-694625624)].Extract(nameStream);
					nameStream.Position = 0L;
					using (var reader = new StreamReader(nameStream))
					{
						cloudFileName = reader.ReadToEnd();
					}
					nameStream.Close();
				}
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(StringDecoder.GetString(-694625778) + ex.Message);
			await controller.CloseAsync();
			MainWindow2.Instance.ViewModel.IsWebWindowVisible = wasWebWindowVisible;
			return;
		}

		// Each failure of the cloud step (offline, no cloud name, or a failed remote delete) shows
		// a message, restores the web window and leaves the local files untouched.
		if (hasMapInfo)
		{
			if (!Allanex.Client.Utils.isOnline)
			{
				MessageBox.Show(StringDecoder.GetString(-694625745));
				await controller.CloseAsync();
				MainWindow2.Instance.ViewModel.IsWebWindowVisible = wasWebWindowVisible;
				return;
			}
			controller.SetMessage(StringDecoder.GetString(-694625398));
			if (string.IsNullOrEmpty(cloudFileName))
			{
				MessageBox.Show(StringDecoder.GetString(-694625416));
				await controller.CloseAsync();
				MainWindow2.Instance.ViewModel.IsWebWindowVisible = wasWebWindowVisible;
				return;
			}
			if (!await AllanexVault.FileDeleteAsync(cloudFileName))
			{
				MessageBox.Show(StringDecoder.GetString(-694625367));
				await controller.CloseAsync();
				MainWindow2.Instance.ViewModel.IsWebWindowVisible = wasWebWindowVisible;
				return;
			}
		}

		controller.SetMessage(StringDecoder.GetString(-694625486));
		string zipFile = Path.Combine(MainWindow2.MapsFolder, mapName + StringDecoder.GetString(-694625716));
		string imageFile = Path.Combine(MainWindow2.MapsFolder, mapName + StringDecoder.GetString(-694625727));
		try
		{
			// File.Delete does not throw when the file itself is missing, so a map without an
			// image still deletes cleanly.
			File.Delete(zipFile);
			File.Delete(imageFile);
		}
		catch (Exception ex)
		{
			MessageBox.Show(StringDecoder.GetString(-694625492) + ex.Message);
		}
		// The web window is not restored on this path; the previews are rebuilt and the browser is
		// sent to a fixed page.
		await controller.CloseAsync();
		await Task.Run(() => LoadMapPreviews());
		// Both the view model collection and the shared result list are cleared, so the deleted
		// map's results no longer show.
		MainWindow2.Instance.ViewModel.Resultitemscol.Clear();
		MainWindow2.resultItems.Clear();
		MainWindow2.Instance.infoBrowser.Navigate(StringDecoder.GetString(-694672791));
		MainWindow2.Instance.ViewModel.SelectedAllanexMap = null;
	}

	/// <summary>
	/// Asks for a map name, downloads that map from the vault to a fixed file in MapsFolder, names
	/// it after the image entry inside it, and imports it.
	/// </summary>
	public static async Task DownloadMapAsync()
	{
		if (MainWindow2.Instance.ViewModel.IsWebWindowVisible)
		{
			MainWindow2.Instance.ViewModel.IsWebWindowVisible = false;
		}
		var settings = new MetroDialogSettings
		{
			AffirmativeButtonText = StringDecoder.GetString(-694626053),
			AnimateShow = true,
			AnimateHide = false,
			NegativeButtonText = StringDecoder.GetString(-694651244),
			ColorScheme = MetroDialogColorScheme.Accented
		};
		var mainWindow = (MetroWindow)Application.Current.MainWindow;
		string mapName = await mainWindow.ShowInputAsync(StringDecoder.GetString(-694626070), StringDecoder.GetString(-694626170), settings);
		if (mapName == null)
		{
			return;
		}

		ProgressDialogController controller = await mainWindow.ShowProgressAsync(StringDecoder.GetString(-694626120), StringDecoder.GetString(-694626219), false);
		controller.SetIndeterminate();
		// The download always goes to the same file name. An earlier download still there is
		// overwritten or blocks the move below.
		string downloadPath = Path.Combine(MainWindow2.MapsFolder, StringDecoder.GetString(-694626225));
		if (!await AllanexVault.DownloadMapFileAsync(mapName, downloadPath))
		{
			controller.SetMessage(StringDecoder.GetString(-694626206));
			await Task.Delay(1500);
			await controller.CloseAsync();
			return;
		}

		controller.SetMessage(StringDecoder.GetString(-694626298));
		var pageBuffer = new MemoryStream();
		var imageBuffer = new MemoryStream();
		var resultsBuffer = new MemoryStream();
		string baseName = string.Empty;
		// The lambda assigns the captured baseName. Awaiting makes the value visible here.
		await Task.Run(() => baseName = ExtractDownloadedMap(downloadPath, resultsBuffer, imageBuffer, pageBuffer));

		string archivePath = Path.Combine(MainWindow2.MapsFolder, baseName + StringDecoder.GetString(-694625716));
		string imagePath = Path.Combine(MainWindow2.MapsFolder, baseName + StringDecoder.GetString(-694625727));
		// Archive and image paths must resolve inside MapsFolder. An image entry name that climbs
		// out of it, or is rooted so that Path.Combine discards the folder, is rejected and the
		// download is deleted.
		if (!IsPathInFolder(MainWindow2.MapsFolder, archivePath) || !IsPathInFolder(MainWindow2.MapsFolder, imagePath))
		{
			controller.SetMessage(StringDecoder.GetString(-694626206));
			await Task.Delay(1500);
			File.Delete(downloadPath);
			await controller.CloseAsync();
			return;
		}
		try
		{
			// An existing map with the same base name is replaced by the downloaded archive.
			if (File.Exists(archivePath))
			{
				File.Delete(archivePath);
			}
			File.Move(downloadPath, archivePath);
		}
		catch (Exception ex)
		{
			MessageBox.Show(StringDecoder.GetString(-694626242) + ex.Message);
			File.Delete(downloadPath);
			await controller.CloseAsync();
			return;
		}

		// imageBuffer holds the preview image bytes produced by ExtractDownloadedMap.
		using (var imageStream = new FileStream(imagePath, FileMode.Create, FileAccess.Write))
		{
			// WriteTo copies the whole buffer no matter its Position.
			imageBuffer.WriteTo(imageStream);
		}
		await Task.Run(() => LoadMapPreviews());
		await controller.CloseAsync();
		// ImportMapAsync opens the moved archive again, this time to load its results and page.
		await ImportMapAsync(archivePath);
	}

	/// <summary>
	/// Returns whether path resolves to a location under folder, compared without case. An empty
	/// folder means the current directory.
	/// </summary>
	private static bool IsPathInFolder(string folder, string path)
	{
		string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
		// The trailing separator makes C:\Maps2\a fail the check for C:\Maps instead of matching
		// on the shared prefix.
		if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
		{
			root += Path.DirectorySeparatorChar;
		}
		return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Rebuilds AllanexMapPiles from the map archives in a subfolder of DataFolder, adding first a
	/// fixed preview tile when details are shown. Each tile's image is read from a path built from
	/// the file's base name.
	/// </summary>
	public static void LoadMapPreviews()
	{
		if (!Directory.Exists(Path.Combine(MainWindow2.DataFolder, StringDecoder.GetString(-694628448))))
		{
			return;
		}
		string[] files = Directory.GetFiles(Path.Combine(MainWindow2.DataFolder, StringDecoder.GetString(-694628448)), StringDecoder.GetString(-694624077));
		// Dispatcher.CurrentDispatcher is the dispatcher of the thread running this method, and
		// each collection change is marshalled through it.
		Dispatcher.CurrentDispatcher.Invoke(new Action(ResetMapPreviews));

		if (MainWindow2.Instance.IsDetailsShown)
		{
			var previewMap = new MapItem();
			var previewImage = new BitmapImage();
			previewImage.BeginInit();
			// OnLoad reads the whole image during EndInit, so the file is not held open
			// afterwards. Freeze lets the bitmap be used from other threads.
			previewImage.CacheOption = BitmapCacheOption.OnLoad;
			previewImage.UriSource = new Uri(StringDecoder.GetString(-694624068));
			previewImage.EndInit();
			previewImage.Freeze();
			previewMap.MapImageSource = previewImage;
			previewMap.Name = StringDecoder.GetString(-694650574);
			Dispatcher.CurrentDispatcher.Invoke(new Action(() => AddMapPile(previewMap)));
		}

		foreach (string file in files)
		{
			string name = Path.GetFileNameWithoutExtension(file);
			var mapEntry = new MapItem();
			mapEntry.Name = name;
			// The image path is built from DataFolder, a stored prefix and the archive's base
			// name.
			mapEntry.ImagePath = Path.Combine(MainWindow2.DataFolder, StringDecoder.GetString(-694624134) + name + StringDecoder.GetString(-694625727));
			mapEntry.Filename = file;
			try
			{
				var mapImage = new BitmapImage();
				mapImage.BeginInit();
				mapImage.CacheOption = BitmapCacheOption.OnLoad;
				mapImage.UriSource = new Uri(mapEntry.ImagePath);
				mapImage.EndInit();
				mapImage.Freeze();
				mapEntry.MapImageSource = mapImage;
			}
			catch (Exception ex)
			{
				// If the image fails to load, a message is shown, but the tile is still added with
				// no image.
				MessageBox.Show(StringDecoder.GetString(-694624152) + ex.Message);
			}
			Dispatcher.CurrentDispatcher.Invoke(new Action(() => AddMapPile(mapEntry)));
		}
	}

	/// <summary>
	/// Entry names of a map archive beside the ones the upload names: the serialized results and
	/// the map page.
	/// </summary>
	private const string ResultsEntryName = "results.bin";

	private const string PageEntryName = "map.html";

	/// <summary>
	/// Opens a map archive with the shared password and AES-256 set. The caller owns the ZipFile
	/// and must dispose it.
	/// </summary>
	private static ZipFile ReadMapArchive(string path)
	{
		ZipFile zip = ZipFile.Read(path);
		zip.Password = StringDecoder.GetString(-694672121);
		zip.Encryption = EncryptionAlgorithm.WinZipAes256;
		return zip;
	}

	/// <summary>
	/// Copies the results, the map page and the image of a map archive into the buffers.
	/// </summary>
	private static void ExtractImportArchive(string sourcePath, MemoryStream resultsBuffer, MemoryStream pageBuffer, MemoryStream imageBuffer)
	{
		using (ZipFile zip = ReadMapArchive(sourcePath))
		{
			foreach (ZipEntry entry in zip)
			{
				// The two fixed entries are matched by exact name. Any entry ending in the image
				// extension is copied into imageBuffer.
				if (entry.FileName == ResultsEntryName)
				{
					entry.Extract(resultsBuffer);
				}
				else if (entry.FileName == PageEntryName)
				{
					entry.Extract(pageBuffer);
				}
				else if (entry.FileName.EndsWith(StringDecoder.GetString(-694625727)))
				{
					entry.Extract(imageBuffer);
				}
			}
		}
		// The buffers are rewound so that readers start at the first byte.
		resultsBuffer.Position = 0L;
		pageBuffer.Position = 0L;
		imageBuffer.Position = 0L;
	}

	/// <summary>
	/// Makes the results of the archive the current results.
	/// </summary>
	private static void ReadImportResults(string sourcePath, MemoryStream resultsBuffer, MemoryStream pageBuffer, MemoryStream imageBuffer)
	{
		// An empty results buffer gives an empty list, so an archive with no results clears the
		// current results. The list is replaced, not merged.
		List<ResultItem> results = resultsBuffer.Length > 0 ? Serializer.Deserialize<List<ResultItem>>(resultsBuffer) : new List<ResultItem>();
		MainWindow2.resultItems.Clear();
		MainWindow2.resultItems.AddRange(results);
	}

	private static string GetResultKey(ResultItem item)
	{
		return item.cluster;
	}

	private static bool HasResults(IGrouping<string, ResultItem> group)
	{
		// Drops groups whose cluster is null or empty.
		return !string.IsNullOrEmpty(group.Key) && group.Any();
	}

	private static KeyValuePair<string, int> ToGroupCount(IGrouping<string, ResultItem> group)
	{
		return new KeyValuePair<string, int>(group.Key, group.Count());
	}

	private static bool IsImportedMap(MapItem map, string path)
	{
		return string.Equals(map.Filename, path, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Shows the current results in the list and the map page in the browser.
	/// </summary>
	private static void RefreshResultView()
	{
		// The lock guards the collection swap against other users of resultItemsLock.
		lock (MainWindow2.Instance.ViewModel.resultItemsLock)
		{
			MainWindow2.Instance.ViewModel.Resultitemscol.ClearItems();
			MainWindow2.Instance.ViewModel.Resultitemscol.AddRange(MainWindow2.resultItems);
		}
		// An empty page leaves whatever the browser was already showing.
		if (!string.IsNullOrEmpty(MainWindow2.HtmlContent))
		{
			MainWindow2.Instance.infoBrowser.NavigateToString(MainWindow2.HtmlContent);
		}
	}

	/// <summary>
	/// Writes a map archive: the results, the map page, its content, layout and libraries, the
	/// upload details where there are any, and the map image beside the archive.
	/// </summary>
	private static void WriteMapArchive(MemoryStream resultsStream, string archivePath, string sourceType, string cloudName, string content, string layout, List<string> libraries)
	{
		// The image path is the archive path with the archive extension removed and the image
		// extension appended, so Maps\Foo plus the archive extension becomes Maps\Foo plus the
		// image extension.
		string imagePath = archivePath.Substring(0, archivePath.Length - StringDecoder.GetString(-694625716).Length) + StringDecoder.GetString(-694625727);
		using (ZipFile zip = new ZipFile())
		{
			zip.Password = StringDecoder.GetString(-694672121);
			zip.Encryption = EncryptionAlgorithm.WinZipAes256;
			zip.CompressionLevel = CompressionLevel.BestCompression;
			zip.AddEntry(ResultsEntryName, resultsStream.ToArray());
			zip.AddEntry(PageEntryName, MainWindow2.HtmlContent ?? string.Empty);
			zip.AddEntry(StringDecoder.GetString(-694625644), content);
			zip.AddEntry(StringDecoder.GetString(-694625611), layout ?? string.Empty);
			// Libraries are joined with ",". UploadMapAsync splits them on ',' and trims each part
			// when reading them back.
			zip.AddEntry(StringDecoder.GetString(-694625658), string.Join(",", libraries));
			// Upload details are written only when a source type is given. DeleteMapAsync relies
			// on their presence to decide on a cloud delete.
			if (!string.IsNullOrEmpty(sourceType))
			{
				zip.AddEntry(StringDecoder.GetString(-694650583), sourceType);
				zip.AddEntry(StringDecoder.GetString(-694625624), cloudName);
			}
			if (File.Exists(imagePath))
			{
				zip.AddEntry(Path.GetFileName(imagePath), File.ReadAllBytes(imagePath));
			}
			// Save writes to archivePath, replacing any earlier archive with that name.
			zip.Save(archivePath);
		}
	}

	private static string TrimLibraryName(string name)
	{
		return name.Trim();
	}

	private static string GetResultGroupKey(ResultItem item)
	{
		return item.LibraryName;
	}

	private static string GetGroupName(IGrouping<string, ResultItem> group)
	{
		return group.Key;
	}

	/// <summary>
	/// True when the library's name appears in the list, compared with the default string equality.
	/// </summary>
	private static bool MatchesLibrary(LibraryEntry library, List<string> libraries)
	{
		return libraries.Contains(library.Name);
	}

	private static bool MatchesMap(MapItem map, string mapName)
	{
		return map.Name == mapName;
	}

	private static bool IsMapInfoEntry(ZipEntry entry)
	{
		return entry.FileName == StringDecoder.GetString(-694650583);
	}

	/// <summary>
	/// Copies the image of a downloaded map archive into imageBuffer and returns the map's name,
	/// the name of its image.
	/// </summary>
	private static string ExtractDownloadedMap(string downloadPath, MemoryStream resultsBuffer, MemoryStream imageBuffer, MemoryStream pageBuffer)
	{
		// The download file's own name is the fallback when no image entry exists. When several
		// image entries exist, the last one in the archive names the map.
		string baseName = Path.GetFileNameWithoutExtension(downloadPath);
		using (ZipFile zip = ReadMapArchive(downloadPath))
		{
			foreach (ZipEntry entry in zip)
			{
				if (entry.FileName.EndsWith(StringDecoder.GetString(-694625727)))
				{
					entry.Extract(imageBuffer);
					// The base name is the entry name minus the image extension. Entry names may
					// contain folders, which IsPathInFolder checks afterwards.
					baseName = entry.FileName.Substring(0, entry.FileName.Length - StringDecoder.GetString(-694625727).Length);
				}
			}
		}
		return baseName;
	}

	private static void ResetMapPreviews()
	{
		MainWindow2.Instance.ViewModel.AllanexMapPiles.Clear();
	}

	private static void AddMapPile(MapItem map)
	{
		MainWindow2.Instance.ViewModel.AllanexMapPiles.Add(map);
	}
}

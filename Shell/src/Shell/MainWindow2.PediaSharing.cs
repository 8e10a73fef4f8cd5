/*
 * Pushes a local pedia's sharing settings and items to the remote service through SelraNix, drains
 * a queue of pending network operations, and runs library searches either locally through LibTools
 * or against one managed library. Small nested classes carry state into lambdas and background
 * work: PediaMatcher is the predicate for finding a pedia, SearchContext holds the query, folder
 * list, limit and counters that RunSearch fills on a worker thread, and PasswordContext keeps what
 * a login dialog returns. A pedia's IsShared flag and item list are changed under
 * ViewModel.NogglepediaLock, and the result collection under ViewModel.resultItemsLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;

namespace Shell
{
	public sealed partial class MainWindow2 : MetroWindow
	{
		/// <summary>
		/// Returns false if the pedia can't be resolved to exactly one entry, if the owner check
		/// fails, if it isn't found, if the list update fails, or if the first upload of its items
		/// fails; otherwise true.
		/// </summary>
		private async Task<bool> SyncPediaSharingAsync(string pediaName, string pediaOwner)
		{
			PediaMatcher matcher = new PediaMatcher();
			matcher.Name = pediaName;
			matcher.Owner = pediaOwner;
			AllanexPedia pedia = null;
			try
			{
				// SingleOrDefault throws when several pedias share this name and owner, which
				// lands in the catch and aborts with a message; no match gives null instead.
				pedia = ViewModel.AllanexPedias.SingleOrDefault(matcher.Matches);
			}
			catch
			{
				MessageBox.Show(StringDecoder.GetString(-694669392), StringDecoder.GetString(-694669504));
				return false;
			}
			// The owner check comes before the null check, so an owner mismatch is reported even
			// when no pedia was found.
			if (matcher.Owner != ownerName)
			{
				MessageBox.Show(StringDecoder.GetString(-694669458), StringDecoder.GetString(-694670134));
				return false;
			}
			if (pedia == null)
			{
				return false;
			}
			string name = pedia.Name;
			string description = pedia.Description;
			List<string> sharedWith = pedia.SharedWith;
			ViewModel.StatusInfoRight = StringDecoder.GetString(-694670112);
			// The existing remote list record is read before the update so its old sharer list can
			// be compared afterwards; null means the list isn't on the server yet and takes the
			// else branch.
			AllanexPediaListR listInfo = await SelraNix.TryGetPediaListInfoR(name, pedia.Owner);
			// A failed update marks the pedia as not shared and stops; a success marks it
			// shared.
			bool updated = await SelraNix.InsertOrUpdateAllanexPediaListTAsync(name, sharedWith, null, description);
			if (!updated)
			{
				MessageBox.Show(StringDecoder.GetString(-694670199));
				lock (ViewModel.NogglepediaLock)
				{
					pedia.IsShared = false;
				}
				return false;
			}
			lock (ViewModel.NogglepediaLock)
			{
				pedia.IsShared = true;
			}
			if (listInfo != null)
			{
				// Example: server sharers "Ann, bob,," and local SharedWith ["BOB"] give ["ann"].
				// The server string is lowercased, split on commas with empty entries dropped,
				// trimmed, then compared ignoring case. Each name left over has been removed
				// locally.
				IEnumerable<string> removedSharers = (from sharer in listInfo.sharedwith.ToLowerInvariant().Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries)
					select sharer.Trim()).ToList().Except(pedia.SharedWith, StringComparer.InvariantCultureIgnoreCase);
				foreach (string sharer in removedSharers)
				{
					// A failed delete only shows a message; the local cleanup for that sharer
					// still runs.
					bool deleted = await SelraNix.AllanexPediaList_DeleteEntriesFromSharerT(listInfo.PediaName, listInfo.PediaOwner, sharer);
					if (!deleted)
					{
						MessageBox.Show(StringDecoder.GetString(-694670272) + sharer);
					}
					// Items are gathered first and removed in a second pass, so the list isn't
					// changed while it is enumerated. The match uses ordinal == against the
					// lowercased sharer name, so an addedBy value that differs in case is kept.
					List<LibTools.ResultItem> itemsToRemove = new List<LibTools.ResultItem>();
					foreach (LibTools.ResultItem item in pedia.NogglepediaList)
					{
						if (item.addedBy == sharer)
						{
							itemsToRemove.Add(item);
						}
					}
					lock (ViewModel.NogglepediaLock)
					{
						foreach (LibTools.ResultItem item in itemsToRemove)
						{
							pedia.NogglepediaList.Remove(item);
						}
					}
				}
				ViewModel.StatusInfoRight = StringDecoder.GetString(-694670231);
			}
			else
			{
				// With no remote list yet, only the items the owner added are uploaded; items from
				// other sharers stay local.
				string owner = pedia.Owner;
				List<LibTools.ResultItem> ownItems = (from item in pedia.NogglepediaList
					where item.addedBy == pedia.Owner
					select item).ToList();
				bool inserted = await SelraNix.InsertOrUpdateAllanexPediaItemsTAsync(name, ownItems, owner, null);
				if (!inserted)
				{
					MessageBox.Show(StringDecoder.GetString(-694670282), StringDecoder.GetString(-694672836));
					return false;
				}
				ViewModel.StatusInfoRight = StringDecoder.GetString(-694669886);
			}
			return true;
		}

		/// <summary>
		/// Holds the password entered in a login dialog shown on Host.owner with the username
		/// hidden. A null dialog result, as when the dialog is cancelled, gives an empty string;
		/// otherwise the entered password is stored with a fixed decoded suffix appended.
		/// </summary>
		private sealed class PasswordContext
		{
			public string Password;

			public LibraryJoinContext Host;

			internal async Task PromptPasswordAsync()
			{
				LoginDialogData loginData = await DialogManager.ShowLoginAsync(Host.owner, StringDecoder.GetString(-694679667), StringDecoder.GetString(-694680980), new LoginDialogSettings
				{
					ColorScheme = MetroDialogColorScheme.Accented,
					AffirmativeButtonText = StringDecoder.GetString(-694679729),
					ShouldHideUsername = true,
					EnablePasswordPreview = true
				});
				if (loginData == null)
				{
					Password = string.Empty;
				}
				else
				{
					Password = loginData.Password + StringDecoder.GetString(-694653191);
				}
			}
		}

		/// <summary>
		/// Returns true when the queue is already empty or has been drained, false when offline or
		/// when the library check fails; silent suppresses the failure message.
		/// </summary>
		private async Task<bool> FlushNetworkQueueAsync(bool silent)
		{
			if (AllanexPediaNetworkState.IsEmpty)
			{
				return true;
			}
			if (!Utils.isOnline)
			{
				return false;
			}
			bool connected = await IsLibAvailableAsync(2, silent);
			if (!connected)
			{
				if (!silent)
				{
					MessageBox.Show(StringDecoder.GetString(-694674263), StringDecoder.GetString(-694654954));
				}
				return false;
			}
			AllanexPediaNetworkQueueItem queueItem;
			// Each item is awaited before the next dequeue, so items are handled one at a time in
			// queue order.
			while (AllanexPediaNetworkState.TryDequeue(out queueItem))
			{
				await ProcessNetworkQueueItemAsync(queueItem);
			}
			// The queue file in DataFolder is deleted only if nothing is queued after draining; a
			// failed delete is ignored and leaves the file in place.
			if (AllanexPediaNetworkState.IsEmpty)
			{
				string queueFile = DataFolder + StringDecoder.GetString(-694671084);
				if (File.Exists(queueFile))
				{
					try
					{
						File.Delete(queueFile);
					}
					catch
					{
					}
				}
			}
			ViewModel.StatusInfoRight = StringDecoder.GetString(-694671049);
			return true;
		}

		/// <summary>
		/// Predicate over remote list records, matching name and owner exactly and
		/// case-sensitively.
		/// </summary>
		private sealed class ListQueryContext
		{
			public string PediaName;

			public string PediaOwner;

			internal bool MatchesPedia(AllanexPediaListR list)
			{
				return list.PediaName == PediaName && list.PediaOwner == PediaOwner;
			}
		}

		private async Task SearchLibrariesAsync(string searchText, bool includeAll)
		{
			SearchContext context = new SearchContext();
			context.Window = this;
			context.Query = searchText;
			// An empty query, or one containing a particular decoded substring, shows a message
			// and stops. The web window is hidden while the dialog shows and then set back to its
			// earlier visibility.
			if (context.Query.Length == 0 || context.Query.Contains(StringDecoder.GetString(-694677238)))
			{
				bool webWindowVisible = ViewModel.IsWebWindowVisible;
				ViewModel.IsWebWindowVisible = false;
				await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694667893), StringDecoder.GetString(-694667857), MessageDialogStyle.Affirmative);
				ViewModel.IsWebWindowVisible = webWindowVisible;
				return;
			}
			context.Libraries = new List<string>();
			// In local mode only checked, enabled entries with a folder are searched, excluding
			// one name and one library type; with none left the library flyout is opened.
			if (!ViewModel.IsActiveManagedLibraries)
			{
				foreach (global::LibraryEntry library in ViewModel.Libraries)
				{
					if (!string.IsNullOrEmpty(library.Folder) && library.IsChecked && library.Name != StringDecoder.GetString(-694650563) && library.LibType != StringDecoder.GetString(-694656136) && library.IsEnabled)
					{
						context.Libraries.Add(library.Folder);
					}
				}
				if (context.Libraries.Count <= 0)
				{
					bool webWindowVisible = ViewModel.IsWebWindowVisible;
					ViewModel.IsWebWindowVisible = false;
					await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694667925), StringDecoder.GetString(-694673822), MessageDialogStyle.Affirmative);
					ViewModel.IsWebWindowVisible = webWindowVisible;
					ViewModel.IsLibraryFlyoutOpen = true;
					return;
				}
			}
			context.LoadedCount = 0L;
			context.Elapsed = 0L;
			// Results are capped at 200 unless includeAll raises the cap to 99999.
			context.Limit = 200;
			if (includeAll)
			{
				context.Limit = 99999;
			}
			SearchResults.Clear();
			SelectedResult = null;
			UpdateFilterCounts();
			context.Results = new List<LibTools.ResultItem>();
			int hitCount = 0;
			if (!ViewModel.IsActiveManagedLibraries)
			{
				// The local search runs on the thread pool; the context object carries Results,
				// LoadedCount and Elapsed back to this method.
				await Task.Run(context.RunSearch);
				AppFlags.IsManagedResult = false;
				hitCount = LibTools.CentralresulthitsCount();
			}
			else
			{
				bool loggedIn = await IsLibAvailableAsync(1, false);
				if (!loggedIn)
				{
					return;
				}
				// A role id of 1 or less only shows an info line; the search still goes on.
				if (SelraNix.SessionInfo.role_allanex_id <= 1)
				{
					ViewModel.IsInfoLineVisible = true;
					ViewModel.InfoLineText = StringDecoder.GetString(-694667977);
					ViewModel.InfoLineUri = StringDecoder.GetString(-694677529);
					ViewModel.InfoLineUriText = StringDecoder.GetString(-694674231);
				}
				foreach (global::LibraryEntry library in ViewModel.ManagedLibraries)
				{
					if (library.IsChecked && library.Name != StringDecoder.GetString(-694650563) && library.LibType == StringDecoder.GetString(-694656247) && library.IsEnabled)
					{
						context.Libraries.Add(library.Name);
					}
				}
				// A managed search needs exactly one checked library; zero or several show a
				// message and stop.
				if (context.Libraries.Count != 1)
				{
					await DialogManager.ShowMessageAsync(this, StringDecoder.GetString(-694668554), StringDecoder.GetString(-694668669), MessageDialogStyle.Affirmative);
					return;
				}
				string libraryName = context.Libraries[0];
				int maxResults = Allanex.Client.Properties.Settings.Default.ManagedMaxSearchResults;
				context.Results = await SearchJournalArticlesAsync(context.Query, libraryName, maxResults);
				AppFlags.IsManagedResult = true;
				SearchResults.AddRange(context.Results);
				context.LoadedCount = SearchResults.Count;
				hitCount = foundArticleHits;
			}
			lock (ViewModel.resultItemsLock)
			{
				ViewModel.Resultitemscol.ClearItems();
				ViewModel.Resultitemscol.AddRange(context.Results);
			}
			string moreHitsInfo = string.Empty;
			// This reads LibTools state in both modes; when the central hit count exceeds the hits
			// kept, the status notes how many were kept.
			if (LibTools.CentralresulthitsCount() > LibTools._hits.Count)
			{
				moreHitsInfo = StringDecoder.GetString(-694668718) + LibTools._hits.Count() + StringDecoder.GetString(-694668708);
			}
			string timingInfo = string.Empty;
			if (context.Elapsed > 0)
			{
				timingInfo = StringDecoder.GetString(-694668722) + context.Elapsed.ToString() + StringDecoder.GetString(-694677173);
			}
			// Status is the loaded count, the hit count, then the optional more-hits and timing
			// parts.
			ViewModel.StatusInfo = context.LoadedCount.ToString() + StringDecoder.GetString(-694677146) + hitCount + StringDecoder.GetString(-694677231) + moreHitsInfo + timingInfo;
		}

		private sealed partial class KeywordRefreshAction
		{
			public string DocumentText;

			public KeywordLoadContext Context;
		}

		/// <summary>
		/// Supplies the predicate for finding a pedia, matching name and owner exactly and
		/// case-sensitively.
		/// </summary>
		private sealed class PediaMatcher
		{
			public string Name;

			public string Owner;

			internal bool Matches(AllanexPedia pedia)
			{
				return pedia.Name == Name && pedia.Owner == Owner;
			}
		}

		/// <summary>
		/// Bundles one search's inputs and outputs so they can be passed to Task.Run as a single
		/// method group.
		/// </summary>
		private sealed class SearchContext
		{
			public MainWindow2 Window;

			public string Query;

			public List<string> Libraries;

			public long LoadedCount;

			public long Elapsed;

			public int Limit;

			public List<LibTools.ResultItem> Results;

			/// <summary>
			/// Searches the library folders in Libraries; Elapsed gets the milliseconds taken and
			/// LoadedCount the number of results loaded.
			/// </summary>
			internal void RunSearch()
			{
				// Elapsed is passed by ref so SearchMLT2 writes the time straight into this field.
				Results = LibTools.SearchMLT2(Query, Libraries, Limit, ref Elapsed, string.Empty, false, false, -99);
				Window.SearchResults.AddRange(Results);
				LoadedCount = Results.Count;
			}
		}
	}
}

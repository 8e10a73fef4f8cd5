/*
 * Keeps the user's pedias in step with shared lists on the server and refreshes the account
 * session. SyncPediaAsync fills the cached shared-list set in sharedPediaLists when it is empty or
 * null, matches the given pedia against it and rebuilds the pedia's items from the server. A
 * foreign pedia whose share is gone either goes into withdrawnPedias or becomes the user's own and
 * is saved under the user's name. CheckShareAcceptedAsync asks the server whether a queued pedia
 * is shared with the user, and selecting a shared pedia starts a silent sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using Allanex.Client.Properties;
using ProtoBuf;
using Path = System.IO.Path;
using ResultItem = Allanex.Client.LibTools.ResultItem;

namespace Shell
{
	public sealed partial class MainWindow2 : MetroWindow
	{
		private async Task SyncPediaAsync(AllanexPedia pedia, bool suppressMessages)
		{
			// Holding this lock for the whole method means only one sync runs at a time, so the
			// cached shared-list set in sharedPediaLists is never refilled by two syncs at once.
			using (await sharedListLock.LockAsync())
			{
				ListQueryContext queryContext = new ListQueryContext();
				// The set is fetched only when nothing is cached, so later syncs reuse it. If the
				// fetch throws, sharedPediaLists becomes null, and the check further down then
				// keeps a foreign pedia as it is instead of treating it as withdrawn.
				if (sharedPediaLists == null || sharedPediaLists.Count == 0)
				{
					if (!Utils.isOnline)
					{
						if (!suppressMessages)
						{
							System.Windows.MessageBox.Show(StringDecoder.GetString(-694674281), StringDecoder.GetString(-694654954));
						}
						return;
					}
					// Both checks must pass before the server is asked for the shared lists.
					if (!await IsLibAvailableAsync(2, suppressMessages))
					{
						if (!suppressMessages)
						{
							System.Windows.MessageBox.Show(StringDecoder.GetString(-694674263), StringDecoder.GetString(-694654954));
						}
						return;
					}
					if (string.IsNullOrEmpty(ownerName))
					{
						System.Windows.MessageBox.Show(StringDecoder.GetString(-694668994));
						return;
					}
					if (sharedPediaLists != null)
					{
						sharedPediaLists.Clear();
					}
					try
					{
						sharedPediaLists = await SelraNix.GetSharedAllanexPediaListsR(ownerName);
					}
					catch
					{
						sharedPediaLists = null;
					}
				}
				queryContext.PediaName = pedia.Name;
				queryContext.PediaOwner = pedia.Owner;
				int addedCount = 0;
				int removedCount = 0;
				// This is an exact, case-sensitive comparison of owner names, while the
				// shared-with entries below are compared in lower case.
				bool isForeign = pedia.Owner != ownerName;
				AllanexPediaListR sharedEntry = null;
				if (pedia.Owner != ownerName)
				{
					try
					{
						if (sharedPediaLists != null)
						{
							// SingleOrDefault throws when more than one entry matches. The catch
							// turns that into no entry, the same as no match.
							sharedEntry = sharedPediaLists.SingleOrDefault(queryContext.MatchesPedia);
						}
					}
					catch
					{
						sharedEntry = null;
					}
					if (sharedEntry != null)
					{
						// This turns the stored comma list into lower-case, trimmed names without
						// empty entries. For example, "Ann, bob,,Cy " becomes ann, bob and cy.
						List<string> sharedWith = sharedEntry.sharedwith.ToLowerInvariant().Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(delegate(string entry)
						{
							return entry.Trim();
						})
							.ToList();
						// Changes to a pedia happen under ViewModel.NogglepediaLock, which every other writer
						// of these lists also locks.
						lock (ViewModel.NogglepediaLock)
						{
							pedia.SharedWith = sharedWith;
						}
					}
				}
				List<ResultItem> serverItems = null;
				// Items are fetched only if the user owns the pedia or the share is still listed.
				// Otherwise serverItems stays null and, unless the list fetch failed, the "no longer
				// shared" branch runs.
				if (sharedEntry != null || pedia.Owner == ownerName)
				{
					// The extra third argument is passed only when the pedia belongs to someone
					// else.
					serverItems = await SelraNix.RetrieveAllSharedAllanexPediaItemsAsync(queryContext.PediaName, queryContext.PediaOwner, isForeign ? StringDecoder.GetString(-694672447) : null);
				}
				// A failed fetch (of the shared-list set or of a listed share's items) gives null and
				// says nothing about the share, so a foreign pedia is kept as it is.
				if (isForeign && serverItems == null && (sharedPediaLists == null || sharedEntry != null))
				{
					if (!suppressMessages)
					{
						System.Windows.MessageBox.Show(StringDecoder.GetString(-694674263), StringDecoder.GetString(-694654954));
					}
					return;
				}
				List<ResultItem> foreignItems = new List<ResultItem>();
				// Items added by other users are dropped before the merge and come back only if
				// the server still returns them. Their number counts as removed.
				foreach (ResultItem item in pedia.NogglepediaList)
				{
					if (item.addedBy != ownerName)
					{
						foreignItems.Add(item);
					}
				}
				lock (ViewModel.NogglepediaLock)
				{
					foreach (ResultItem foreignItem in foreignItems)
					{
						pedia.NogglepediaList.Remove(foreignItem);
					}
				}
				removedCount += foreignItems.Count;
				if (serverItems != null)
				{
					if (serverItems.Count > 0)
					{
						if (isForeign)
						{
							// For a foreign pedia the user's own items are cleared as well, so
							// afterwards the list holds only what the server returned.
							removedCount += pedia.NogglepediaList.Count;
							lock (ViewModel.NogglepediaLock)
							{
								pedia.NogglepediaList.Clear();
							}
						}
						foreach (ResultItem serverItem in serverItems)
						{
							try
							{
								// Items the list already contains, by ResultItem's own equality,
								// are skipped and not counted as added.
								if (pedia.NogglepediaList.Contains(serverItem))
								{
									continue;
								}
								lock (ViewModel.NogglepediaLock)
								{
									pedia.NogglepediaList.Add(serverItem);
								}
								addedCount++;
							}
							catch (Exception ex)
							{
								if (!suppressMessages)
								{
									System.Windows.MessageBox.Show(StringDecoder.GetString(-694665476) + ex.Message);
								}
							}
						}
						// The flag depends on the net count. If 3 items are removed and 5 added,
						// the pedia is marked. If 3 are removed and 3 re-added, it is not.
						if (addedCount - removedCount != 0)
						{
							pedia.HasUpdates = true;
						}
					}
					else if (pedia.Owner != ownerName)
					{
						// An empty pedia that is no longer shared is collected in withdrawnPedias instead of
						// being kept.
						if (pedia.NogglepediaList.Count <= 0)
						{
							withdrawnPedias.Add(pedia);
						}
						else
						{
							// The file named after the old owner is deleted before Owner changes,
							// because its name comes from the owner. A failed delete is ignored.
							string path = Path.Combine(pediaFolderPath, pedia.Owner + StringDecoder.GetString(-694673226) + pedia.Name + StringDecoder.GetString(-694673218));
							try
							{
								File.Delete(path);
							}
							catch
							{
							}
							lock (ViewModel.NogglepediaLock)
							{
								pedia.IsShared = false;
								pedia.Owner = ownerName;
								pedia.SharedWith.Clear();
							}
							// The path is worked out again after Owner was set to ownerName, so
							// the pedia is now stored under the user's name. It is written with
							// protobuf-net.
							path = Path.Combine(pediaFolderPath, pedia.Owner + StringDecoder.GetString(-694673226) + pedia.Name + StringDecoder.GetString(-694673218));
							using (FileStream fileStream = File.Create(path))
							{
								Serializer.Serialize(fileStream, pedia);
							}
							if (!suppressMessages)
							{
								ViewModel.StatusInfoRight = StringDecoder.GetString(-694665571) + pedia.Name;
							}
						}
					}
				}
				else if (pedia.Owner != ownerName)
				{
					// The share is no longer listed, so it is treated as withdrawn, the same as
					// the empty-result case above.
					if (pedia.NogglepediaList.Count <= 0)
					{
						withdrawnPedias.Add(pedia);
					}
					else
					{
						// This branch does the same conversion as the empty-result branch above,
						// but shows a different status text.
						string path = Path.Combine(pediaFolderPath, pedia.Owner + StringDecoder.GetString(-694673226) + pedia.Name + StringDecoder.GetString(-694673218));
						try
						{
							File.Delete(path);
						}
						catch
						{
						}
						lock (ViewModel.NogglepediaLock)
						{
							pedia.IsShared = false;
							pedia.Owner = ownerName;
							pedia.SharedWith.Clear();
						}
						path = Path.Combine(pediaFolderPath, pedia.Owner + StringDecoder.GetString(-694673226) + pedia.Name + StringDecoder.GetString(-694673218));
						using (FileStream fileStream = File.Create(path))
						{
							Serializer.Serialize(fileStream, pedia);
						}
						if (!suppressMessages)
						{
							ViewModel.StatusInfoRight = StringDecoder.GetString(-694665647) + pedia.Name;
						}
					}
				}
			}
		}

		/// <summary>
		/// Logs out, applies the credentials decrypted from settings and checks for a valid
		/// session. If there is no valid session, it shows the signed-out text and a dialog, then
		/// stops. If there is one, it shows the role and, when present, the expiry.
		/// </summary>
		private async void RefreshAccountSession()
		{
			if (string.IsNullOrWhiteSpace(ownerName))
			{
				ViewModel.AccountInfoText = StringDecoder.GetString(-694680767);
				return;
			}
			await SelraNix.Logout();
			string nmsEmail = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
			string nmsPwd = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
			SelraNix.SetAllanexCredidentials(nmsEmail, nmsPwd);
			bool result = await SelraNix.GetValidSessionAsync();
			string accountText = StringDecoder.GetString(-694680814);
			if (!result)
			{
				ViewModel.AccountInfoText = accountText;
				await DialogManager.ShowMessageAsync((MetroWindow)System.Windows.Application.Current.MainWindow, StringDecoder.GetString(-694681118), StringDecoder.GetString(-694681216));
				return;
			}
			accountText = StringDecoder.GetString(-694681402) + Environment.NewLine + StringDecoder.GetString(-694681346) + SelraNix.SessionInfo.role_allanex;
			// Role id 2 with an expiry date also shows the days left. An expiry ten days away
			// gives TotalDays of about 10, formatted with the decoded format string.
			if (SelraNix.SessionInfo.role_allanex_id == 2 && SelraNix.SessionInfo.roleValidUntil.HasValue)
			{
				accountText = accountText + Environment.NewLine + StringDecoder.GetString(-694681470) + (SelraNix.SessionInfo.roleValidUntil.Value - DateTime.Now).TotalDays.ToString(StringDecoder.GetString(-694681452)) + StringDecoder.GetString(-694681409) + SelraNix.SessionInfo.roleValidUntil.Value.ToShortDateString() + StringDecoder.GetString(-694681425);
			}
			ViewModel.AccountInfoText = accountText;
			// The flag is set before the index is rebuilt and saved, so the rebuild happens after
			// the new session's role is known.
			LibTools.AvailableLibsUpdate = true;
			await RebuildIndexAsync();
			await SaveIndexAsync();
			await DialogManager.ShowMessageAsync((MetroWindow)System.Windows.Application.Current.MainWindow, StringDecoder.GetString(-694681496), StringDecoder.GetString(-694681549) + SelraNix.SessionInfo.role_allanex + StringDecoder.GetString(-694681135));
		}

		/// <summary>
		/// Returns true when the user's name, in lower case, is in the server's comma list for the
		/// queued pedia, and returns false when there is no entry. On a match it also copies that
		/// list into the local pedia, if one matches.
		/// </summary>
		private async Task<bool> CheckShareAcceptedAsync(AllanexPediaNetworkQueueItem item)
		{
			NetworkItemContext itemContext = new NetworkItemContext();
			itemContext.QueueItem = item;
			AllanexPediaListR sharedEntry = await SelraNix.TryGetPediaListInfoR(itemContext.QueueItem.PediaName, itemContext.QueueItem.PediaOwner);
			if (sharedEntry != null && sharedEntry.sharedwith.ToLowerInvariant().Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries).Any(entry => entry.Trim() == ownerName.ToLowerInvariant()))
			{
				try
				{
					// If this lookup or the update throws, the error is swallowed and the method
					// still returns true, because the share itself was confirmed.
					AllanexPedia allanexPedia = ViewModel.AllanexPedias.SingleOrDefault(itemContext.MatchesPedia);
					if (allanexPedia != null)
					{
						List<string> sharedWith = sharedEntry.sharedwith.ToLowerInvariant().Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(delegate(string entry)
						{
							return entry.Trim();
						})
							.ToList();
						lock (ViewModel.NogglepediaLock)
						{
							allanexPedia.SharedWith = sharedWith;
						}
					}
				}
				catch
				{
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// The sync runs with suppressMessages set to true, so the offline and availability message
		/// boxes are not shown.
		/// </summary>
		private async void OnPediaSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (ViewModel.SelectedAllanexPedia != null && ViewModel.SelectedAllanexPedia.IsShared)
			{
				await SyncPediaAsync(ViewModel.SelectedAllanexPedia, true);
			}
		}
	}
}

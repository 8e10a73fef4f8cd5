using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.Controls;
using Allanex.Client;
using ProtoBuf;

namespace Shell
{
 public sealed partial class MainWindow2 : MetroWindow {

  //Load the team libraries and fill the library list
  void LoadLibraries()
  {
   LibTools.LoadAvailableTeamLibraries(global::Allanex.Client.Properties.Settings.Default.IndexFolder, Utils.DecryptStringElsaNex(global::Allanex.Client.Properties.Settings.Default.AllanexAccountEMail));
   // The library list is bound to the UI, so it is filled on the dispatcher thread.
   Dispatcher.Invoke(new System.Action(RefreshLibraryList));
  }

  internal void RefreshLibraryList() {
   String libraryPath;
   bool isChecked;
   bool isEnabled;
   bool isPublished;
   String subject;
   ViewModel.Libraries.Clear();
   // Libraries kept in the index folder; a saved selection keeps its checks, with none checked every one is searched.
   foreach (LibTools.LibInfo lib in LibTools.AvailableLibs)
   {
    isChecked=global::Allanex.Client.Properties.Settings.Default.LibsSelected==null || global::Allanex.Client.Properties.Settings.Default.LibsSelected.Count==0 || global::Allanex.Client.Properties.Settings.Default.LibsSelected.Contains(lib.LibName);
    ViewModel.Libraries.Add(new global::LibraryEntry(lib.LibName, Path.Combine(global::Allanex.Client.Properties.Settings.Default.IndexFolder, lib.LibName), isChecked, lib.NumDocs, "Local", lib.Description, lib.isInternal, lib.isInternal, false, false, false, false, true, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty));
   }
   foreach (LibTools.LibInfo lib in LibTools.AvailableLibsTeam)
   {
    libraryPath=lib.LibFolder+ "\\" +lib.LibName;
    if (File.Exists(Path.Combine(libraryPath, "index.NGGI")))
    {
     isChecked=false;
     isPublished=true;
     isEnabled=false;
     subject=StringDecoder.GetString(-694627802);
     if (lib.isInternal && lib.CreatorUser==Utils.DecryptStringElsaNex(global::Allanex.Client.Properties.Settings.Default.AllanexAccountEMail))
     {
      // An internal library created by the current account starts checked unless its index is
      // still being built; it is enabled only in that incomplete case.
      isChecked=lib.JobStatus!="incomplete_index_building";
      subject=StringDecoder.GetString(-694627370);
      isPublished=false;
      isEnabled=!isChecked;
     }
     ViewModel.Libraries.Add(new global::LibraryEntry(lib.LibName, libraryPath, false, lib.NumDocs, "Team", lib.Description, isChecked, isChecked, isEnabled, false, isPublished, false, true, String.Empty, "mailto:"+lib.ContactEmail, StringDecoder.GetString(-694627335)+subject, String.Empty, String.Empty));
    } else
    {
     // A team library without index.NGGI is reported and left out of the list, so it can never be
     // restored as selected.
     System.Windows.MessageBox.Show("Error loading index from file "+ Path.Combine(libraryPath, "index.NGGI"));
    }
   }
   foreach (LibTools.LibInfo unavailableLib in LibTools.AvailableLibsTeamNotAvailable)
   {
    var libPath = unavailableLib.LibFolder+ "\\"+ unavailableLib.LibName;
    // Unavailable libraries get every flag false, so the restore step below never checks them.
    ViewModel.Libraries.Add(new global::LibraryEntry(unavailableLib.LibName, libPath, false, unavailableLib.NumDocs, "Team", unavailableLib.Description, false, false, false, false, false, false, false, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty));
   }
   //select checked libs from settings
   if (global::Allanex.Client.Properties.Settings.Default.LibsSelected != null)
   {
    foreach (string name in global::Allanex.Client.Properties.Settings.Default.LibsSelected) {
     try {
      // Single throws when no entry or more than one entry has this name; the empty catch skips
      // that saved name and continues with the rest.
      var entry = ViewModel.Libraries.Single(o => o.Name == name);
      // Only enabled team entries are re-checked from settings.
      if (entry != null && entry.LibType== "Team" && entry.IsEnabled)
      {
       entry.IsChecked= true;
      }
     } catch {
     }
    }
   }
   libraryListBox.Items.Refresh();
  }

  //Update status info field
  void SetStatus(String info) {
   ViewModel.StatusInfo=statusPrefix+ " - "+info+"            ";
  }

  async Task ShowIndexMapAsync()
  {
   await ApplyIndexMapAsync();
  }

  void UpdateResultItems() {
   // The lock keeps other writers of the result collection out between the clear and the refill.
   lock (ViewModel.resultItemsLock)
   {
    ViewModel.Resultitemscol.ClearItems();
    ViewModel.Resultitemscol.AddRange(resultItems);
   }
   // Deferring makes the group change a single view refresh.
   using (LibraryView.DeferRefresh())
   {
    LibraryView.GroupDescriptions.Clear();
    LibraryView.GroupDescriptions.Add(groupByLibrary);
   }
  }

  void ShowInfoPage() {
   infoBrowser.NavigateToString(HtmlContent);
  }

  private async void OnIndexingStateChangedAsync(object sender, IndexTools.IndexingEventArgs e)
  {
   var context = new IndexingContext();
   context.indexingArgs = e;
   // Read before the first await: the run clears the flag once its handlers have returned.
   bool waitUntilAllIndexersEnded = IndexTools.GetStatus_WaitUntilAllIndexersEnded();
   UpdateLibraryState(context.indexingArgs.IndexingIndex._activeLib, true);
   // documentsAdded is a 64-bit counter, so it is read atomically in case indexer threads still
   // update it.
   long documentsAdded = Interlocked.Read(ref context.indexingArgs.IndexingIndex.documentsAdded);
   MainWindow2.indexingIndicator.Stop();
   if (context.indexingArgs.Indexing_type == 0)
   {
    OnFileIndexed(null, new IndexTools.FileCustomEventArgs("Task ended " + context.indexingArgs.IndexingIndex._activeLib.LibName + " added " + documentsAdded + " docs "));
   } else
   {
    ViewModel.StatusInfo = documentsAdded + " documents updated in next layout for " + context.indexingArgs.IndexingIndex._activeLib.LibName + StringDecoder.GetString(-694674748);
    OnFileIndexed(null, new IndexTools.FileCustomEventArgs("Task ended " + context.indexingArgs.IndexingIndex._activeLib.LibName + " added " + documentsAdded + " docs "));
   }
   AllanexBackend.AllanexProtocol.Add("[L]  Task ended " + context.indexingArgs.IndexingIndex._activeLib.LibName + " added " + documentsAdded + " docs ");
   lock (IndexTools.indexLock)
   {
    LibTools.LibInfo lib = null;
    var indexFolder = global::Allanex.Client.Properties.Settings.Default.IndexFolder;
    // Personal libraries are searched first; a team library is matched only as a fallback and is
    // indexed in its own folder.
    var libIndex = LibTools.AvailableLibs.FindIndex(context.MatchesLibName);
    if (libIndex != -1)
    {
     lib = LibTools.AvailableLibs[libIndex];
    } else
    {
     libIndex = LibTools.AvailableLibsTeam.FindIndex(context.MatchesInternalLib);
     if (libIndex != -1)
     {
      lib = LibTools.AvailableLibsTeam[libIndex];
      indexFolder = lib.LibFolder;
     }
    }
    if (lib != null)
    {
     // A cancelled run writes its directory cache to <LibName>.ngx, and a finished run deletes
     // that file; errors in either file operation are ignored.
     if (context.indexingArgs.IndexingIndex.WasCancellationRequested)
     {
      lib.JobStatus = StringDecoder.GetString(-694649027);
      try
      {
       using (var stream = File.Create(indexFolder + "\\" + lib.LibName + ".ngx"))
       {
        Serializer.Serialize(stream, context.indexingArgs.IndexingIndex.IndexedDirsCache);
       }
      } catch
      {
      }
     } else
     {
      lib.JobStatus = string.Empty;
      try
      {
       File.Delete(indexFolder + "\\" + lib.LibName + ".ngx");
      } catch
      {
      }
     }
     if (documentsAdded == 0)
     {
      // The "/" and ":" in the format are culture-dependent separators, so en-US keeps them
      // literal; this culture stays set on the thread afterwards.
      var cultureInfo = new CultureInfo("en-US");
      Thread.CurrentThread.CurrentCulture = cultureInfo;
      lib.LastModified = DateTime.Now.ToString("MM/dd/yyyy HH:mm");
     } else
     {
      // In en-US, 12345 documents are stored as "12,345".
      lib.NumDocs = string.Format("{0:0,0}", IndexTools.CountOfIndex2(indexFolder + "\\" + lib.LibName));
      lib.LibSize = LibTools.FormatFileSize(IndexTools.GetSizeOfIndex(indexFolder + "\\" + lib.LibName));
     }
     LibTools.SaveLibInfo(lib, global::Allanex.Client.Properties.Settings.Default.IndexFolder);
    } else
    {
     System.Windows.MessageBox.Show(StringDecoder.GetString(-694674777));
    }
   }
   if (documentsAdded != 0)
   {
    LibTools.AvailableLibsUpdate = true;
   }
   LibTools.force_reopen_indexreader = true;
   // A rebuild happens only for a non-zero indexing type that added documents, after the selection
   // is saved.
   if (context.indexingArgs.Indexing_type != 0 && documentsAdded != 0)
   {
    LibTools.AvailableLibsUpdate = true;
    SaveSelectedLibraries();
    await RebuildIndexAsync();
   }
   // Pending jobs restart the indexer unless it is waiting for all indexers to end.
   if (MainWindow2.GetIndexingQueue().HasPendingJobs() && !waitUntilAllIndexersEnded)
   {
    MainWindow2.Instance.SetStatus("Waiting...");
    AllanexBackend.AllanexProtocol.Add("[L]  Single Indexer holded, restart indexer.");
    LibTools.RestartIndexingServices(0, global::Allanex.Client.Properties.Settings.Default.IndexFolder, false);
   } else
   {
    AllanexBackend.AllanexProtocol.Add("[L]  I'm Exiting...bye");
   }
  }

  private async void OnLibraryItemClick(object sender, RoutedEventArgs args)
  {
   DependencyObject dependObj = (DependencyObject)args.OriginalSource;
   // The click source can be an element inside the item, so the visual tree is walked up to its
   // ListBoxItem; clicks outside any item are ignored.
   while (dependObj != null && !(dependObj is ListBoxItem))
    dependObj = VisualTreeHelper.GetParent(dependObj);

   if (dependObj == null)
    return;

   var entry = (global::LibraryEntry)((ListBoxItem)dependObj).Content;
   await LoadLibraryAsync(entry.Name);
  }

  //Open selected allanex map
  private async void LoadSelectedMap()
  {
   if (ViewModel.SelectedAllanexMap == null || String.IsNullOrEmpty(ViewModel.SelectedAllanexMap.Filename))
    return;

   await MapFileManager.ImportMapAsync(ViewModel.SelectedAllanexMap.Filename);
  }

  private async void OnDeleteMapClick(object sender, RoutedEventArgs args)
  {
   await MapFileManager.DeleteMapAsync(((MapItem)((FrameworkElement)sender).DataContext).Name);
  }

  private async void OnMapItemClick(object sender, RoutedEventArgs args)
  {
   DependencyObject dependObj = (DependencyObject)args.OriginalSource;
   while (dependObj != null && !(dependObj is ListBoxItem))
    dependObj = VisualTreeHelper.GetParent(dependObj);

   if (dependObj == null)
    return;

   var mapItem = (MapItem)((ListBoxItem)dependObj).Content;
   if (mapItem == null)
    return;

   if (IsDetailsShown)
   {
    HideSidePanel();
   }
   ViewModel.IsWebWindowVisible = true;
   infoBrowser.Navigate("about:blank");
   // The "<New>" entry downloads a map instead of importing one and leaves the current selection
   // unchanged.
   if (mapItem.Name == "<New>")
   {
    await MapFileManager.DownloadMapAsync();
    return;
   }
   ViewModel.SelectedAllanexMap = mapItem;
   await MapFileManager.ImportMapAsync(mapItem.Filename);
  }

  //check internet connection
  private async void CheckNetworkConnectionIfNeeded()
  {
   if (NetworkInterface.GetIsNetworkAvailable())
   {
    ShowNetworkAvailable();
    return;
   }
   await Application.Current.Dispatcher.InvokeAsync(new System.Action(ShowNetworkUnavailable));
  }

  private async void ReloadSelectedDocument()
  {
   if (ViewModel.SelectedDocListViewItem == null)
    return;

   await OpenLibraryItemAsync(ViewModel.SelectedDocListViewItem, false);
  }

  private sealed class IndexingContext
  {
   public IndexTools.IndexingEventArgs indexingArgs;

   internal bool MatchesLibName(LibTools.LibInfo lib)
   {
    return lib.LibName == indexingArgs.IndexingIndex._activeLib.LibName;
   }

   internal bool MatchesInternalLib(LibTools.LibInfo lib)
   {
    return lib.isInternal && lib.LibName == indexingArgs.IndexingIndex._activeLib.LibName;
   }
  }

  /// <summary>
  /// Shows a library's document count and whether it is still being indexed in the library list.
  /// </summary>
  void UpdateLibraryState(LibTools.LibInfo lib, bool refreshList)
  {
   Dispatcher.Invoke(delegate
   {
    foreach (global::LibraryEntry entry in ViewModel.Libraries.Where(o => o.Name == lib.LibName))
    {
     entry.NumDocs = lib.NumDocs;
     entry.IsIndexBuilding = IndexTools.NamesOfIndexingLibs.ContainsKey(lib.LibName);
    }
    if (refreshList)
    {
     libraryListBox.Items.Refresh();
    }
   });
  }

  //Indexer messages go to the indexer report
  void OnFileIndexed(object sender, IndexTools.FileCustomEventArgs e)
  {
   lock (ViewModel.indexingMessagesLock)
   {
    ViewModel.IndexingMessages.Add(e.Message);
   }
  }

  static IndexingQueue GetIndexingQueue()
  {
   return new IndexingQueue();
  }

  /// <summary>
  /// The libraries of this account whose index was left unfinished and that no indexer works on.
  /// </summary>
  sealed class IndexingQueue
  {
   internal bool HasPendingJobs()
   {
    return LibTools.AvailableLibs.Concat(LibTools.AvailableLibsTeam).ToList().Any(lib => lib.isInternal && !string.IsNullOrEmpty(lib.JobStatus) && !IndexTools.NamesOfIndexingLibs.ContainsKey(lib.LibName));
   }
  }

  void ShowNetworkAvailable()
  {
   ViewModel.AllanexNetworkStatus = "Online";
  }

  void ShowNetworkUnavailable()
  {
   ViewModel.AllanexNetworkStatus = "Offline";
  }
 }
}

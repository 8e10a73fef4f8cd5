/*
 * Handles the main window's joining of shared team libraries, its search runs and the buttons on
 * result items. AddSharedLibraryAsync checks the connection, the downloaded library folder and,
 * when the server protects the library, a password. Only then does it write the library entry into
 * the index folder and rebuild and save the index. SearchAsync records the query and sometimes
 * widens it with matched terms. It runs the library search behind an IsSearching guard, loads any
 * remaining hits and counts searches and days of use toward a feedback prompt.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Shell
{
  public sealed partial class MainWindow2 : MetroWindow
  {
    /// <summary>
    /// Returns true only after the library entry is saved and the index is rebuilt and saved. Each
    /// failed check shows a message and returns false.
    /// </summary>
    private async Task<bool> AddSharedLibraryAsync(Allanex.Client.sharedlibinfoR library)
    {
      LibraryJoinContext joinContext = new LibraryJoinContext();
      joinContext.owner = this;
      joinContext.shared = library;
      await Task.Delay(10);
      if (!Allanex.Client.Utils.isOnline)
      {
        await this.ShowMessageAsync(StringDecoder.GetString(-694679406), StringDecoder.GetString(-694679372));
        return false;
      }
      if (joinContext.shared == null)
      {
        MessageBox.Show(StringDecoder.GetString(-694679526), StringDecoder.GetString(-694679516));
        return false;
      }
      string libName = joinContext.shared.LibName;
      // Closes the main index reader and searcher before the library list is read and changed.
      LibTools.CloseMainIndexReaderSearcher();
      try
      {
        // If an available library already has this LibName, a fixed suffix is added to the local
        // name so the new entry stays distinct. Any exception from this lookup is ignored and
        // leaves the name as it was.
        if (Enumerable.FirstOrDefault<LibTools.LibInfo>(LibTools.AvailableLibs, new Func<LibTools.LibInfo, bool>(joinContext.Matches)) != null)
          libName += StringDecoder.GetString(-694679085);
      }
      catch
      {
      }
      string libFolder = joinContext.shared._dlfilename;
      if (!joinContext.shared.IsTeamNetworkLib)
      {
        MessageBox.Show(StringDecoder.GetString(-694679074), StringDecoder.GetString(-694679117), MessageBoxButton.OK, MessageBoxImage.Hand);
        return false;
      }
      if (Utils.isOnline && joinContext.shared.IsTeamNetworkLib)
      {
        // The library must sit in a subfolder named LibName under libFolder, joined by a fixed
        // separator string, and that subfolder must hold one specific file. Otherwise the join is
        // refused.
        if (!Directory.Exists(libFolder + StringDecoder.GetString(-694652061) + joinContext.shared.LibName) || !File.Exists(Path.Combine(libFolder + StringDecoder.GetString(-694652061) + joinContext.shared.LibName, StringDecoder.GetString(-694680078))))
        {
          MessageBox.Show(StringDecoder.GetString(-694679129), StringDecoder.GetString(-694679117), MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }
      }
      else
      {
        MessageBox.Show(StringDecoder.GetString(-694679248), StringDecoder.GetString(-694679117), MessageBoxButton.OK, MessageBoxImage.Hand);
        return false;
      }
      // An empty or whitespace password cancels without a message. A password that differs from
      // the decrypted network secret shows an error.
      if (joinContext.shared.IsProtectedOnServer)
      {
        PasswordContext passwordContext = new PasswordContext();
        passwordContext.Host = joinContext;
        passwordContext.Password = string.Empty;
        // The prompt is started through the window's Dispatcher and its task is awaited, so the
        // prompt runs on the UI thread.
        await this.Dispatcher.Invoke<Task>(new Func<Task>(passwordContext.PromptPasswordAsync));
        if (string.IsNullOrWhiteSpace(passwordContext.Password))
          return false;
        // The key for the secret is LibName followed by a fixed suffix.
        if (passwordContext.Password != Allanex.Client.Utils.DecryptStringElsaNex(passwordContext.Host.shared._networksecret, passwordContext.Host.shared.LibName + StringDecoder.GetString(-694675755)))
        {
          await ((MetroWindow) System.Windows.Application.Current.MainWindow).ShowMessageAsync(StringDecoder.GetString(-694675775), StringDecoder.GetString(-694675715));
          return false;
        }
        passwordContext = null;
      }
      try
      {
        // The new entry is a non-internal team library, shared with the account email decrypted
        // from settings.
        LibTools.LibInfo libInfo = new LibTools.LibInfo()
        {
          LibName = libName,
          ContactEmail = joinContext.shared._contactemail,
          ContactName = joinContext.shared._contactname,
          isInternal = false,
          isTeam = true,
          LibFolder = libFolder,
          SharedWithUser = Allanex.Client.Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail),
          Description = joinContext.shared.Description
        };
        // Both calls write into the configured index folder. If the second one throws, the first
        // write has already happened, yet the method still returns false.
        LibTools.AddXMLLibInfos(libInfo, Allanex.Client.Properties.Settings.Default.IndexFolder);
        LibTools.SaveLibInfo(libInfo, Allanex.Client.Properties.Settings.Default.IndexFolder);
      }
      catch
      {
        MessageBox.Show(StringDecoder.GetString(-694675895));
        return false;
      }
      // Flags the available-library list as changed, then saves the selection, rebuilds the index
      // and saves it, in that order, before setting the status text.
      LibTools.AvailableLibsUpdate = true;
      this.SaveSelectedLibraries();
      await this.RebuildIndexAsync();
      await this.SaveIndexAsync();
      this.ViewModel.StatusInfo = StringDecoder.GetString(-694675965);
      return true;
    }

    private async void ShowInputPrompt(object sender, RoutedEventArgs e)
    {
      await this.RequestTrialAsync(StringDecoder.GetString(-694649586), StringDecoder.GetString(-694650150));
    }

    /// <summary>
    /// forceRefresh and managed libraries both skip query widening. An empty search box only shows
    /// a message.
    /// </summary>
    internal async Task SearchAsync(bool forceRefresh)
    {
      if (this.SearchBox.Text.Length == 0)
      {
        // The web window is hidden while the dialog shows and is put back to its earlier
        // visibility afterwards.
        bool savedWebWindowVisible = this.ViewModel.IsWebWindowVisible;
        this.ViewModel.IsWebWindowVisible = false;
        await this.ShowMessageAsync(StringDecoder.GetString(-694676004), StringDecoder.GetString(-694675971));
        this.ViewModel.IsWebWindowVisible = savedWebWindowVisible;
        return;
      }
      if (this.ViewModel.VisibleTabIndex == 1)
        this.ViewModel.VisibleTabIndex = 0;
      this.ViewModel.ThumbURL = null;
      if (LibraryView.GroupDescriptions != null)
        LibraryView.GroupDescriptions.Clear();
      this.SetBusy(true);
      this.PushQuery(this.SearchBox.Text);
      // The query is read back from LastQuery after PushQuery, so any widening builds on what
      // PushQuery recorded.
      string query = LastQuery;
      // A call made while another search is running returns here without searching.
      if (!this.IsSearching && this.SearchBox.Text.Length > 0)
      {
        this.IsSearching = true;
        if (!forceRefresh && !this.ViewModel.IsActiveManagedLibraries)
        {
          // Widening happens only for at most three matches. Each capture longer than three
          // characters is appended twice, once as typed and once lower-cased, wrapped in fixed
          // strings. For example, captures "Xyz" and "Beam" add only Beam and beam. Four or more
          // matches leave the query unchanged.
          MatchCollection matches = this.FindMatches(LastQuery);
          if (matches.Count <= 3)
          {
            foreach (Match match in matches)
            {
              foreach (Capture capture in match.Captures)
              {
                if (capture.Value.Length > 3)
                  query = query + StringDecoder.GetString(-694676040) + capture.Value + StringDecoder.GetString(-694676054) + capture.Value.ToLowerInvariant() + StringDecoder.GetString(-694680993);
              }
            }
          }
        }
        try
        {
          await this.SearchLibrariesAsync(query, forceRefresh);
        }
        catch
        {
          // A failed search clears the busy state and the flag it set, so the next search runs.
          this.SetBusy(false);
          this.IsSearching = false;
          throw;
        }
      }
      else
        return;
      this.SetBusy(false);
      this.UpdateFilterCounts();
      // When fewer documents are loaded than the central hit count, the rest are fetched and the
      // filter counts are refreshed again.
      if (LibTools.LoadedDocsIncludingDoubles != LibTools.CentralresulthitsCount())
        await this.LoadRemainingResultsAsync();
      this.UpdateFilterCounts();
      this.ViewModel.iAllanexOwnRelatedDocs.Clear();
      this.IsSearching = false;
      // daysInUse grows at most once per calendar day, while searchCounter grows on every search.
      // The flyout opens once both thresholds are met, for example on the third day of use with
      // the 20th search.
      if (Allanex.Client.Properties.Settings.Default.askForFeedback && LicenseCheck.IsLicensed())
      {
        if (System.DateTime.Now.Date > Allanex.Client.Properties.Settings.Default.lastDayUsed)
        {
          ++Allanex.Client.Properties.Settings.Default.daysInUse;
          Allanex.Client.Properties.Settings.Default.lastDayUsed = System.DateTime.Now.Date;
        }
        ++Allanex.Client.Properties.Settings.Default.searchCounter;
        Allanex.Client.Properties.Settings.Default.Save();
        if (Allanex.Client.Properties.Settings.Default.daysInUse >= 3L && Allanex.Client.Properties.Settings.Default.searchCounter >= 20L)
          this.ViewModel.IsFeedbackFlyoutOpen = true;
      }
    }

    private async void Reload(object sender, RoutedEventArgs e)
    {
      await this.ReloadLibrariesAsync();
    }

    private static async Task<string> GetKeywordTagsAsync(string keyword, CancellationToken cancellationToken)
    {
      return await APIFunctions.GetKeywordTagsAsync(keyword, cancellationToken);
    }

    /// <summary>
    /// Shows the backend's keyword tags of a document's text; runs on a pool thread.
    /// </summary>
    private void UpdateKeywords(string text, string libraryName, string path, CancellationToken cancellationToken, bool showProgress)
    {
      // The retrieving flag is always cleared afterwards, because any failure from the fetch is
      // swallowed by the catch.
      this.ViewModel.iAllanexIsRetrievingKeywords = true;
      try
      {
        // .Result blocks the current thread until the tags arrive. The result is stored only if no
        // cancellation was requested, so an outdated answer is dropped.
        string keywords = MainWindow2.GetKeywordTagsAsync(text, cancellationToken).Result;
        if (!cancellationToken.IsCancellationRequested)
          this.ViewModel.iAllanexAllKeywords = keywords;
      }
      catch
      {
      }
      this.ViewModel.iAllanexIsRetrievingKeywords = false;
    }

    /// <summary>
    /// Chooses the action by the clicked button's Name. Nothing happens when the sender is not a
    /// Button or its DataContext is not a ResultItem.
    /// </summary>
    private async void OnResultButtonClick(object sender, RoutedEventArgs e)
    {
      Allanex.Client.LibTools.ResultItem resultItem = null;
      Button button = null;
      try
      {
        // A failed cast is caught and leaves resultItem null, so the handler returns.
        button = (Button) sender;
        object dataContext = button?.DataContext;
        resultItem = dataContext as Allanex.Client.LibTools.ResultItem;
      }
      catch
      {
      }
      if (resultItem == null)
        return;
      // Two names show the document, three others add the item to uploads, open it or search for
      // similar items, and any other name does nothing.
      if (button.Name == StringDecoder.GetString(-694632083) || button.Name == StringDecoder.GetString(-694632186))
      {
        await this.ShowDocumentAsync(resultItem);
      }
      else if (button.Name == StringDecoder.GetString(-694632157))
      {
        await this.AsyncAddResultItemToLibraryUserUploadsCatalogDB(resultItem, false);
      }
      else if (button.Name == StringDecoder.GetString(-694628652))
      {
        await this.OpenLibraryItemAsync(resultItem, false);
      }
      else if (button.Name == StringDecoder.GetString(-694628623))
      {
        await this.SearchSimilarToItemAsync(resultItem);
      }
    }

    private async void ShowIndexMap()
    {
      await this.ApplyIndexMapAsync();
    }
  
    /// <summary>
    /// Carries the window and the shared library through a join. Matches serves as the predicate
    /// over the available libraries, and PasswordContext.Host refers back to this object.
    /// </summary>
    private sealed class LibraryJoinContext
    {
      public MainWindow2 owner;

      public Allanex.Client.sharedlibinfoR shared;

      internal bool Matches(LibTools.LibInfo libInfo)
      {
        // Compares by LibName alone, with ordinal, case-sensitive string equality.
        return libInfo.LibName == this.shared.LibName;
      }
    }
  }
}

/*
 * Switches the main window between two layouts: a centered search screen with an animated side
 * panel (ShowSidePanel), and a results layout where the search box sits above the results and
 * details (HideSidePanel). The IsDetailsShown flag records which layout is active; ShowSidePanel
 * sets it, and HideSidePanel acts only while it is set. The rest handles the busy state, the
 * result filter toggles and the result column widths. It also reads and writes the stop-word and
 * stop-label files in DataFolder: SaveStopWords writes StopWordList or StopLabelList followed by
 * an [IGNORES] block, and ReadAllStopWords strips that layout back out before adding the default
 * ignore*.txt files.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;
using MahApps.Metro.Controls;
using Allanex.Client;
using static Allanex.Client.IndexTools;
using static Allanex.Client.IndexTools.Enumerations;

#endregion

namespace Shell
{
    /// <summary>
    ///     Interaction logic for MainWindow2.xaml
    /// </summary>
    public sealed partial class MainWindow2 : MetroWindow
    {
        /// <summary>
        /// With a non-default Indexing_type, clears the indexed-file and message lists, posts an
        /// update line and sets the status to Ready before returning. With the default type, it
        /// only posts the update line, with "Ready for more action." appended.
        /// </summary>
        private void OnIndexingStateChanged(object sender, IndexingEventArgs e)
        {
            UpdateLibraryState(e.IndexingIndex._activeLib, false);
            // The counter is reset with an atomic exchange, so the reset stays consistent with any
            // other Interlocked update of the same field.
            Interlocked.Exchange(ref e.IndexingIndex.documentsAdded, 0);
            IndexingWindow.RefreshIndexerStatus();

            if (e.Indexing_type != default(IndexingType))
            {
                // Each list is cleared under its own lock object from the view model, the same
                // objects other code can lock on while changing these lists.
                lock (ViewModel.indexedFilesLock)
                {
                    ViewModel.IndexedFiles.Clear();
                }

                lock (ViewModel.indexingMessagesLock)
                {
                    ViewModel.IndexingMessages.Clear();
                }

                OnFileIndexed(null,
                    new FileCustomEventArgs("审" + e.IndexingIndex._activeLib.LibName + " Updated: " +
                                            DateTime.Now.ToShortTimeString()));

                ViewModel.StatusInfo = "♪ Ready ♪";
                return;
            }

            OnFileIndexed(null,
                new FileCustomEventArgs("审" + e.IndexingIndex._activeLib.LibName + " Updated: " +
                                        DateTime.Now.ToShortTimeString() + "\nReady for more action."));
        }

        /// <summary>
        /// Turning Topmost on and then off at once lifts the window above other windows without
        /// leaving it always on top.
        /// </summary>
        private void BringToFront()
        {
            Show();
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>
        /// Runs when the side-panel button has slid into place: the search box takes the focus.
        /// </summary>
        private void FocusSearchBox(object animationClock)
        {
            SearchBox.Focus();
        }

        private string GetStopWordsConfigPath()
        {
            // SaveStopWords writes this file and ReadAllStopWords reads it back.
            return Path.Combine(DataFolder, "ignoreWords.cfg");
        }

        private string GetStopLabelsConfigPath()
        {
            // SaveStopWords writes the labels here, one [IGNORE]…[/IGNORE] line per label.
            return Path.Combine(DataFolder, "ignoreLabels.cfg");
        }

        /// <summary>
        /// Timing: the search box, details grid and toggle button start moving and fading in at 0.2
        /// s and take 1 s, so they settle at about 1.2 s. MainTabs starts at 1 s and finishes at 2
        /// s. HideSidePanel undoes the placement done here.
        /// </summary>
        private void ShowSidePanel()
        {
            double timeInSec = 1;
            double speedInSec = .2;

            // The side panel row is 400 px tall here; HideSidePanel shrinks it to 20 px.
            SidePanelRow.Height = new GridLength(400);

            // Opacity starts at 0 because the fade-in below waits 0.2 s before starting, and until
            // then the element would show at its base opacity.
            SearchBox.Opacity = 0;
            SearchBox.SetCurrentValue(Grid.RowProperty, 0);
            SearchBox.SetCurrentValue(Grid.RowSpanProperty, 4);
            SearchBox.SetCurrentValue(Grid.ColumnProperty, 0);
            SearchBox.SetCurrentValue(Grid.ColumnSpanProperty, 2);
            SearchBox.SetCurrentValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            SearchBox.SetCurrentValue(VerticalAlignmentProperty, VerticalAlignment.Top);
            SearchBox.Width = 350;

            DetailsGrid.Opacity = 0;
            DetailsGrid.SetCurrentValue(Grid.RowProperty, 0);
            DetailsGrid.SetCurrentValue(Grid.RowSpanProperty, 4);
            DetailsGrid.SetCurrentValue(Grid.ColumnProperty, 0);
            DetailsGrid.SetCurrentValue(Grid.ColumnSpanProperty, 2);
            DetailsGrid.SetCurrentValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            DetailsGrid.SetCurrentValue(VerticalAlignmentProperty, VerticalAlignment.Top);
            // A 420 px left margin on a centered element pushes the details grid right of center,
            // beside the 350 px search box.
            DetailsGrid.SetCurrentValue(MarginProperty, new Thickness(420, 0, 0, 0));


            TogglePaneButton.SetCurrentValue(Grid.RowProperty, 0);
            TogglePaneButton.SetCurrentValue(Grid.ColumnProperty, 0);
            TogglePaneButton.SetCurrentValue(Grid.ColumnSpanProperty, 2);
            TogglePaneButton.SetCurrentValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            TogglePaneButton.SetCurrentValue(VerticalAlignmentProperty, VerticalAlignment.Top);

            MainTabs.SetCurrentValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            MainTabs.SetCurrentValue(VerticalAlignmentProperty, VerticalAlignment.Top);

            SecondaryTabs.Visibility = Visibility.Hidden;
            ResultsList.Visibility = Visibility.Hidden;
            // Undoes what HideSidePanel hid.
            TogglePaneButton.Visibility = Visibility.Visible;
            MainTabs.Visibility = Visibility.Visible;
            MainTabs.IsEnabled = true;
            RestoreButton.Visibility = Visibility.Collapsed;

            IsDetailsShown = true;

            var speed = speedInSec;
            // GetOffset returns the position from the last finished layout pass. No layout is
            // forced after the placement changes above, so this is the position before the move.
            var searchBoxOffset = VisualTreeHelper.GetOffset(SearchBox).Y;

            var searchBoxTransform = new TranslateTransform();
            SearchBox.RenderTransform = searchBoxTransform;

            // Moves the box from its current place to 50 px from the top of its parent. For
            // example, an offset of 300 gives a Y animation from 0 to -250.
            var animateSearchBox = new DoubleAnimation(
                0, 50 - searchBoxOffset, TimeSpan.FromSeconds(timeInSec)
            );

            // The details grid shares the search box's transform, so both move by the same
            // animated Y amount.
            DetailsGrid.RenderTransform = searchBoxTransform;
            var button = TogglePaneButton;
            var buttonOffset = VisualTreeHelper.GetOffset(button).Y;

            var buttonTransform = new TranslateTransform();
            button.RenderTransform = buttonTransform;
            // The button starts 40 px below its laid-out place and ends at 70 px from the top of
            // its parent.
            var animateButton = new DoubleAnimation(40, 70 - buttonOffset, TimeSpan.FromSeconds(timeInSec));


            var delay = timeInSec;
            var translateTransform = new TranslateTransform();
            MainTabs.RenderTransform = translateTransform;
            var animateStackPanel = new DoubleAnimation(80, 120, TimeSpan.FromSeconds(delay));

            var opacityAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1),
                BeginTime = TimeSpan.FromSeconds(delay)
            };

            #region animation keyframe setup

            // EaseOut BackEase overshoots the target a little and then settles back onto it.
            var ease = new BackEase {EasingMode = EasingMode.EaseOut};

            animateSearchBox.EasingFunction = ease;
            animateButton.EasingFunction = ease;
            animateStackPanel.EasingFunction = ease;

            animateSearchBox.BeginTime = TimeSpan.FromSeconds(speed);
            animateButton.BeginTime = TimeSpan.FromSeconds(speed);
            animateStackPanel.BeginTime = TimeSpan.FromSeconds(delay);

            // One opacity animation is shared by the search box, the details grid and the toggle
            // button, so all three fade in together.
            var animateOpacity = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(timeInSec),

                BeginTime = TimeSpan.FromSeconds(speed)
            };
            // Fires at about 1.2 s, when the button has finished moving, so the search box only
            // gets focus once the layout has stopped moving. A new animation and handler are made
            // on each call.
            animateButton.Completed += (s, _) => FocusSearchBox(s);

            #endregion

            SearchBox.BeginAnimation(OpacityProperty, animateOpacity);
            DetailsGrid.BeginAnimation(OpacityProperty, animateOpacity);
            TogglePaneButton.BeginAnimation(OpacityProperty, animateOpacity);
            searchBoxTransform.BeginAnimation(TranslateTransform.YProperty, animateSearchBox);
            buttonTransform.BeginAnimation(TranslateTransform.YProperty, animateButton);
            MainTabs.BeginAnimation(OpacityProperty, opacityAnimation);
            translateTransform.BeginAnimation(TranslateTransform.YProperty, animateStackPanel);
        }

        /// <summary>
        /// The restore button is visible only after HideSidePanel, so this brings back the centered
        /// search layout.
        /// </summary>
        private void OnRestoreClick(object sender, RoutedEventArgs e)
        {
            ShowSidePanel();
        }

        /// <summary>
        /// async void is the form WPF needs for an awaited click handler; the panel is hidden
        /// before the search starts.
        /// </summary>
        private async void OnSearchClick(object sender, RoutedEventArgs e)
        {
            // As Enter in the search box.
            if (IsDetailsShown)
                HideSidePanel();
            await SearchAsync(false);
        }

        /// <summary>
        /// Does nothing if the panel is already hidden, so calling it twice is harmless.
        /// </summary>
        public void HideSidePanel()
        {
            if (IsDetailsShown)
            {
                // The placeholder pile, which LoadMapPreviews lists only while the details are
                // shown, is removed, if there is one.
                ViewModel.AllanexMapPiles.Remove(
                    ViewModel.AllanexMapPiles.FirstOrDefault(pile => pile.Name == StringDecoder.GetString(-694650574)));
                SecondaryTabs.Visibility = Visibility.Visible;
                ResultsList.Visibility = Visibility.Visible;

                // Show the doc_trails tab
                ViewModel.Show_DocTrailsButton = true;

                // Update the layout.
                TogglePaneButton.Visibility = Visibility.Hidden;
                MainTabs.Visibility = Visibility.Hidden;
                MainTabs.IsEnabled = false;

                // 20 px leaves a thin row where the 400 px panel was.
                SidePanelRow.Height = new GridLength(20);

                //document demand layout modifications
                SearchBox.ClearValue(RenderTransformProperty);
                // Clearing RenderTransform drops the TranslateTransform that ShowSidePanel
                // animated, so the box returns to its laid-out place in row 1 of the grid.
                SearchBox.SetCurrentValue(MarginProperty, new Thickness(10, 0, 0, 0));
                SearchBox.SetCurrentValue(Grid.RowProperty, 1);
                SearchBox.ClearValue(Grid.RowSpanProperty);
                SearchBox.SetCurrentValue(Grid.ColumnProperty, 0);
                SearchBox.ClearValue(Grid.ColumnSpanProperty);
                SearchBox.ClearValue(WidthProperty);
                SearchBox.SetCurrentValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                SearchBox.SetCurrentValue(VerticalAlignmentProperty, VerticalAlignment.Top);

                // First clears every placement ShowSidePanel set on the details grid, including
                // the shared transform. It then sets row 1, column 1, span 2 and a zero margin, so
                // the grid sits beside the results.
                DetailsGrid.ClearValue(HorizontalAlignmentProperty);
                DetailsGrid.ClearValue(VerticalAlignmentProperty);
                DetailsGrid.ClearValue(Grid.RowProperty);
                DetailsGrid.ClearValue(Grid.RowSpanProperty);

                DetailsGrid.ClearValue(Grid.ColumnProperty);
                DetailsGrid.ClearValue(Grid.ColumnSpanProperty);

                DetailsGrid.ClearValue(MarginProperty);
                DetailsGrid.ClearValue(RenderTransformProperty);
                DetailsGrid.SetCurrentValue(Grid.RowProperty, 1);
                DetailsGrid.SetCurrentValue(Grid.ColumnProperty, 1);
                DetailsGrid.SetCurrentValue(Grid.RowSpanProperty, 2);
                DetailsGrid.SetCurrentValue(MarginProperty, new Thickness(0, 0, 0, 0));

                RestoreButton.Visibility = Visibility.Visible;
                IsDetailsShown = false;
                // Closes the library flyout along with the panel.
                ViewModel.IsLibraryFlyoutOpen = false;
            }
        }

        /// <summary>
        /// Saves the names of checked libraries, in the order of ViewModel.Libraries, to user
        /// settings; the "Check All Indexed Locations" entry is never stored. With nothing checked,
        /// an empty collection is saved.
        /// </summary>
        public void SaveSelectedLibraries()
        {
            var activeLibs = new StringCollection();
            foreach (var library in ViewModel.Libraries)
            {
                if (library.IsChecked && library.Name != "Check All Indexed Locations")
                {
                    activeLibs.Add(library.Name);
                }
            }

            Allanex.Client.Properties.Settings.Default.LibsSelected = activeLibs;
            Allanex.Client.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Parses the ignore config files for the list of stop words to filter out of the indexer.
        /// </summary>
        private List<string> ReadAllStopWords()
        {
            List<string> stopWords = new List<string>();
            //if terms are saved in config file, parse them out into the Stop Words List
            var pluginWords = ReadStopWords(GetStopWordsConfigPath());
            // The same file is read twice: once for the plugin section only, and once for all of
            // its lines.
            var fileWords = ReadLinesSafe(GetStopWordsConfigPath());

            // remove initial config file tag lines.
            fileWords.Remove("[IGNORES]");
            // List.Remove deletes only the first matching line, so each marker is removed once.
            fileWords.Remove("[/IGNORES]");

            // remove the terms that are in the ignores config section of the file to get a list of ignore terms only
            var wordStart = fileWords.Count - pluginWords.Count;
            fileWords.RemoveRange(wordStart, pluginWords.Count);

            // grab the file gizmos and gadgets for a total stop word word_list
            stopWords.AddRange(fileWords);

            // Directory.GetFiles is outside any try, so a missing defaultConfigs folder throws out
            // of this method. The "Annotations" check is made against the full path GetFiles
            // returns.
            foreach (var filename in
                Directory.GetFiles(Path.Combine(DataFolder, "defaultConfigs"), "ignore*.txt"))
            {
                //skip ignore files with annotations
                if (filename.Contains("Annotations"))
                {
                    continue;
                }

                stopWords.AddRange(ReadLinesSafe(filename));
            }

            return stopWords;
        }

        /// <summary>
        /// Any read failure, not only a missing file, shows the "File not found" box and gives an
        /// empty list, so callers carry on with no lines.
        /// </summary>
        private List<string> ReadLinesSafe(string fileToParse)
        {
            try
            {
                return File.ReadAllLines(fileToParse).ToList();
            }
            catch
            {
                MessageBox.Show("File not found:" + fileToParse);
                return new List<string>();
            }
        }

        /// <summary>
        ///     Reads the lines between the plugin tag markers of a config file
        /// </summary>
        /// <param name="configPath"> Path to the config file </param>
        /// <returns></returns>
        private List<string> ReadStopWords(string configPath)
        {
            List<string> words = new List<string>();
            try
            {
                var markerCount = 0;
                foreach (var term in File.ReadAllLines(configPath))
                {
                    if (term.Length > 0 && term.Contains("PLUGINSTAG"))
                    {
                        if (markerCount > 0)
                        {
                            return words;
                        }

                        markerCount += 1;
                    }
                    else
                    {
                        if (markerCount > 0)
                        {
                            words.Add(term);
                        }
                    }
                }
            }
            catch
            {
            }

            return words;
        }

        /// <summary>
        /// Uses the same PLUGINSTAG section rule as ReadStopWords, but keeps only the text between
        /// the first "[IGNORE]" and the last "[/IGNORE]" on each line.
        /// </summary>
        private List<string> ReadStopLabels(string configPath)
        {
            var labels = new List<string>();
            try
            {
                var inPluginSection = false;
                foreach (var line in File.ReadAllLines(configPath))
                {
                    string label;
                    if (line.Length > 0 && line.Contains("PLUGINSTAG"))
                    {
                        if (inPluginSection)
                        {
                            return labels;
                        }

                        inPluginSection = true;
                    }
                    else
                    {
                        if (inPluginSection)
                        {
                            // For "[IGNORE]foo[/IGNORE]", start is 8 and final is 11, which gives
                            // "foo". A line without the tags gives a negative length. Substring
                            // then throws, and the catch below returns the labels gathered so far.
                            var start = line.IndexOf("[IGNORE]") + "[IGNORE]".Length;
                            var final = line.LastIndexOf("[/IGNORE]");
                            label = line.Substring(start, final - start);

                            labels.Add(label);
                        }
                    }
                }
            }
            catch
            {
            }

            return labels;
        }

        private void SaveStopWords(object sender, RoutedEventArgs e)
        {
            // File layout: the StopWordList lines first, then the user's words between [IGNORES]
            // and [/IGNORES], the layout ReadAllStopWords expects.
            var stopWordBuilder = new List<string>();
            stopWordBuilder.AddRange(StopWordList);
            stopWordBuilder.Add("[IGNORES]");
            // Splits only on Environment.NewLine and drops empty entries, so blank lines are not
            // saved.
            string[] StopText = ViewModel.StopWords.Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
            stopWordBuilder.AddRange(StopText.ToList());
            stopWordBuilder.Add("[/IGNORES]");
            try
            {
                File.WriteAllLines(GetStopWordsConfigPath(), stopWordBuilder);
            }
            catch
            {
                MessageBox.Show("Allanex Ignore Configuration file not accessible, settings won't be saved.");
            }

            var stopLabelBuilder = new List<string>();
            stopLabelBuilder.AddRange(StopLabelList);
            stopLabelBuilder.Add("[IGNORES]");
            // Each label is wrapped as [IGNORE]label[/IGNORE], the form ReadStopLabels extracts.
            var newlabels = ViewModel.StopLabels.Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in newlabels)
            {
                stopLabelBuilder.Add("[IGNORE]" + s + "[/IGNORE]");
            }

            stopLabelBuilder.Add("[/IGNORES]");
            try
            {
                File.WriteAllLines(GetStopLabelsConfigPath(), stopLabelBuilder);
            }
            catch
            {
                MessageBox.Show("Allanex Ignore Configuration file not accessible, settings won't be saved.");
            }

            // Set even when one or both writes failed; each failure only shows a message, and the
            // other file is still written.
            StopWordsSaved = true;
        }

        /// <summary>
        /// Deletes a folder's files, then its subfolders recursively, then the folder itself; each
        /// failed delete is ignored. GetFiles and GetDirectories are outside a try, so a missing
        /// folder throws to the caller. A null or empty path returns at once.
        /// </summary>
        public static void DeleteFolderSafe(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            DirectoryInfo directory;
            try
            {
                directory = new DirectoryInfo(path);
            }
            catch
            {
                return;
            }

            foreach (var file in directory.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                }
            }

            foreach (var subDirectory in directory.GetDirectories())
            {
                try
                {
                    subDirectory.Delete(true);
                }
                catch
                {
                }
            }

            try
            {
                // The delete is not recursive, so it quietly fails if anything could not be
                // removed above.
                Directory.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decodes as ASCII, so any byte above 127 becomes '?'. An unknown resource name gives a
        /// null stream, which the StreamReader constructor rejects with an exception.
        /// </summary>
        private string ReadEmbeddedResource(string resourceName)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Busy: disables input and dims the results to 25%. Idle: scrolls to the first result,
        /// shows the splitter, map and group buttons only when there are results, and gives the
        /// search box focus. The cluster search button is hidden in both idle cases.
        /// </summary>
        public void SetBusy(bool busy)
        {
            BusyIndicator.IsActive = busy;
            ResultsList.IsEnabled = !busy;
            SearchBox.IsEnabled = !busy;
            ActionButton.IsEnabled = !busy;
            OptionsDropDown.IsEnabled = !busy;
            FilterStackPanel.IsEnabled = !busy;

            if (busy)
            {
                ResultsList.Opacity = 0.25;
                ResultsSplitter.Visibility = Visibility.Hidden;
                return;
            }

            ResultsList.Opacity = 1;
            if (ResultsList.Items.Count > 0)
            {
                ResultsList.ScrollIntoView(ResultsList.Items[0]);
                ResultsSplitter.Visibility = Visibility.Visible;
                ViewModel.Show_MapButton = true;
                ViewModel.Show_ClusterSearchButton = false;
                ViewModel.Show_GroupFileTypesButton = true;
            }
            else
            {
                ResultsSplitter.Visibility = Visibility.Hidden;
                ViewModel.Show_MapButton = false;
                ViewModel.Show_ClusterSearchButton = false;
                ViewModel.Show_GroupFileTypesButton = false;
            }

            SearchBox.Focus();
        }

        public void UpdateFilterCounts()
        {
            var count1 = 0;
            var count3 = 0;
            var count2 = 0;
            var count4 = 0;
            var count5 = 0;
            var count6 = 0;
            var count7 = 0;

            // Each result counts toward the first pattern it matches, in the order 1 to 7, so a
            // type matching several patterns is counted once. Types matching none are not counted.
            foreach (var item in SearchResults)
            {
                if (TypePattern1.IsMatch(item.Type))
                {
                    count1++;
                }
                else if (TypePattern2.IsMatch(item.Type))
                {
                    count2++;
                }
                else if (TypePattern3.IsMatch(item.Type))
                {
                    count3++;
                }
                else if (TypePattern4.IsMatch(item.Type))
                {
                    count4++;
                }
                else if (TypePattern5.IsMatch(item.Type))
                {
                    count5++;
                }
                else if (TypePattern6.IsMatch(item.Type))
                {
                    count6++;
                }
                else if (TypePattern7.IsMatch(item.Type))
                {
                    count7++;
                }
            }

            ApplyFilterToggleCount(TypeFilterToggle6, count6);
            ApplyFilterToggleCount(TypeFilterToggle1, count1);
            ApplyFilterToggleCount(TypeFilterToggle2, count2);
            ApplyFilterToggleCount(TypeFilterToggle3, count3);
            ApplyFilterToggleCount(TypeFilterToggle4, count4);
            ApplyFilterToggleCount(TypeFilterToggle5, count5);
            ApplyFilterToggleCount(TypeFilterToggle7, count7);
        }

        /// <summary>
        /// A category with no results is hidden and unchecked, so no filter stays on for a category
        /// the current results lack.
        /// </summary>
        private static void ApplyFilterToggleCount(ToggleButton toggle, int count)
        {
            if (count == 0)
            {
                toggle.Visibility = Visibility.Collapsed;
                toggle.IsChecked = false;
            }
            else
            {
                toggle.Visibility = Visibility.Visible;
            }
        }

        public void ResizeResultColumns(GridView gridView)
        {
            if (gridView == null || gridView.Columns.Count < 1)
            {
                return;
            }

            // Column 1 takes what remains after the two fixed columns (30 + 110 = 140 px) and the
            // scrollbar. For example, 800 px with a 17 px scrollbar gives 643 px.
            var width = ResultsList.ActualWidth - 140 - SystemParameters.VerticalScrollBarWidth;
            gridView.Columns[1].Width = width;
            gridView.Columns[0].Width = 30;
            gridView.Columns[2].Width = 110;
        }

        /// <summary>
        /// Keeps each UTF-16 char that XmlConvert.IsXmlChar accepts. A lone surrogate half fails
        /// that test, so characters outside the Basic Multilingual Plane are removed as well. Null
        /// gives null, and empty gives empty.
        /// </summary>
        public static string StripInvalidXmlChars(string text)
        {
            if (text == null)
            {
                return null;
            }

            var builder = new StringBuilder();
            foreach (var character in text)
            {
                if (XmlConvert.IsXmlChar(character))
                {
                    builder.Append(character);
                }
            }

            return builder.ToString();
        }

        private MatchCollection FindMatches(string text)
        {
            // The pattern comes from StringDecoder.GetString on each call.
            return Regex.Matches(text, StringDecoder.GetString(-694630040));
        }

        public void PushQuery(string query)
        {
            // The leading-wildcard setting is copied into LibTools before each push, so the
            // setting in force when the query is pushed applies.
            LibTools.allowLeadingWildcardSearch = Allanex.Client.Properties.Settings.Default.AllowLeadingWildcardSearch;
            LibTools.QuerryStack.Push(query);
            LastQuery = query;
        }

        /// <summary>
        /// Accepts every drag with all effects allowed, and marks the event handled so no other
        /// handler processes it.
        /// </summary>
        public void OnDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.All;
            e.Handled = true;
        }
    }
}

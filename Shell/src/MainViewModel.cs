/*
 * Serves as the view model behind the main WPF window, exposing texts, visibility flags,
 * observable collections and one command that the window binds to. Setters compare the old and new
 * value and raise PropertyChanged only on a real change. Most collections are created on first
 * read and registered with WPF collection synchronization under their own lock object, so other
 * threads can fill them while holding that lock. Several setters chain into each other: the flyout
 * flags drive the WinForms host and web window visibility, and the managed-library switch rebinds
 * the window's library list and recomputes whether the list or one of two "no libraries" notices
 * is shown. The instance needs the window at construction, because some setters and the drop
 * handler reach into it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Allanex.Client;
using System.ComponentModel;
using MahApps.Metro.Controls;
using static Allanex.Client.LibTools;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Xml.Serialization;
using Nito.AsyncEx;
using System.Xml.Linq;
using AllanexBackend;
using MahApps.Metro.Controls.Dialogs;
using System.Diagnostics.Contracts;
using Shell;

public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The body is empty, so calling Dispose has no effect on the collections, bindings or window
    /// reference held here.
    /// </summary>
    public void Dispose()
    {
    }

    #region ctor
    /// <summary>
    /// The window this model drives; IsActiveManagedLibraries, the drop handler and the text box
    /// command all reach it through this field.
    /// </summary>
    private MainWindow2 _mainWindow = null;
    /// <summary>
    /// The two indexer collections are created eagerly here instead of lazily, and each is
    /// registered with the lock of the same name. From then on WPF takes that lock whenever it
    /// reads the collection, so a thread that adds items must hold the same lock.
    /// </summary>
    public MainViewModel(MainWindow2 view)
    {
        _mainWindow = view;

        IndexedFiles = new ObservableCollection<string>();
        // A collection assigned later through IndexedFiles or IndexingMessages is not registered
        // by this class, because those setters only store the reference.
        BindingOperations.EnableCollectionSynchronization(IndexedFiles, indexedFilesLock);

        IndexingMessages = new ObservableCollection<string>();
        BindingOperations.EnableCollectionSynchronization(IndexingMessages, indexingMessagesLock);
    }
    #endregion


    #region Various Texts
    /// <summary>
    /// Default texts shown before any setter replaces them; the info line starts hidden, because
    /// infoLineVisible is false.
    /// </summary>
    private string header = "Your Shared Library on arXiv";
    private string headerknb = "Your Shared Library on arXiv";
    private string updateInfo;
    private string accountInfo;
    private bool infoLineVisible = false;
    private string infoLine = "Interested in secure Private Shared Library? Learn more about Private Folders...";
    private string infoLineUri = "http://forum.research-app.example/announcements";
    private string infoLineUriText = "Click here to learn more";

    /// <summary>
    /// Exposes the include-file masks as editable multi-line text while the setting itself holds a
    /// single regular expression.
    /// </summary>
    public string FilesToInclude
    {
        get 
        {
            // Turns the stored pattern back into one entry per line. REGEX_CONTROLCHARACTERS
            // becomes a line break, and every "$" is removed, not only the final one. The escapes
            // added by the setter are undone, so "\*\.pdf" is shown as typed, "*.pdf". A null
            // setting gives an empty text.
            String patterns="";
            if (Allanex.Client.Properties.Settings.Default.IncludeFileRegEx != null) {
                patterns = Allanex.Client.Properties.Settings.Default.IncludeFileRegEx.Replace(allanex_settings.REGEX_CONTROLCHARACTERS, Environment.NewLine);
                patterns = Regex.Unescape(patterns.Replace(@"$", String.Empty));
            }
            return patterns;
        }
        // Builds the regex from the edited text. A null value makes Split throw a
        // NullReferenceException, and an empty text produces the expression "$" alone.
        set 
        {
            // Splits on Environment.NewLine, which is "\r\n" on Windows, so lines separated by a
            // bare "\n" stay together. Example: "*.pdf\r\n  *.docx \r\n\r\n" drops the empty entry
            // and gives "\*\.pdf" and "\*\.docx" after Trim and Regex.Escape; spaces inside a mask
            // would be escaped as "\ ".
            var masks = value.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(s => Regex.Escape(s.Trim())).ToArray();
            // The escaped masks are joined with REGEX_FILEINDEXER_FORMAT as the separator, so a
            // single mask gets no separator at all.
            var itemmasks = String.Join(allanex_settings.REGEX_FILEINDEXER_FORMAT, masks);
            // In a .NET regex a trailing $ matches only at the end of the input or just before a
            // final newline.
            itemmasks += @"$"; // add this save 
            // The comparison is against the stored setting, not a field, so an edit that yields
            // the same expression raises no event. This setter changes the in-memory setting only
            // and never calls Save.
            if (Allanex.Client.Properties.Settings.Default.IncludeFileRegEx != itemmasks) {
                Allanex.Client.Properties.Settings.Default.IncludeFileRegEx = itemmasks;
                if (PropertyChanged != null)
                    PropertyChanged(
                        this, new PropertyChangedEventArgs("FilesToInclude")); // send event if property value has changed
            }
        }
    }

    /// <summary>
    /// Same pattern as the other notifying setters here: assigning an equal string raises nothing,
    /// so the view is not refreshed twice for one value.
    /// </summary>
    public string Shared_HeaderText
    {
        get { return header; }
        set
        {
            if (header != value)
            {
                header = value;
                if (PropertyChanged != null)
                    PropertyChanged(
                        this, new PropertyChangedEventArgs("Shared_HeaderText"));
            }
        }
    }
    public string Shared_HeaderKNBText
    {
        get { return headerknb; }
        set
        {
            if (headerknb != value)
            {
                headerknb = value;
                if (PropertyChanged != null)
                    PropertyChanged(
                        this, new PropertyChangedEventArgs("Shared_HeaderKNBText"));
            }
        }
    }
    public string UpdateInfoText
    {
        get { return updateInfo; }
        set
        {
            if (updateInfo != value)
            {
                updateInfo = value;
                if (PropertyChanged != null)
                    PropertyChanged(
                        this, new PropertyChangedEventArgs("UpdateInfoText"));
            }
        }
    }
    public string AccountInfoText
    {
        get { return accountInfo; }
        set
        {
            if (accountInfo != value)
            {
                accountInfo = value;
                if (PropertyChanged != null)
                    PropertyChanged(
                        this, new PropertyChangedEventArgs("AccountInfoText"));
            }
        }
    }
    public bool IsInfoLineVisible
    {
        get { return infoLineVisible; }
        set
        {
            if (infoLineVisible != value)
            {
                infoLineVisible = value;
                if (PropertyChanged != null)
                    PropertyChanged(
                        this, new PropertyChangedEventArgs("IsInfoLineVisible"));
            }
        }
    }
    public string InfoLineText
    {
        get { return infoLine; }
        set
        {
            if (infoLine != value)
            {
                infoLine = value;
                if (PropertyChanged != null)
                    PropertyChanged(
                        this, new PropertyChangedEventArgs("InfoLineText"));
            }
        }
    }
    public string InfoLineUri
    {
        get { return infoLineUri; }
        set
        {
            if (infoLineUri != value)
            {
                infoLineUri = value;
                if (PropertyChanged != null)
                    PropertyChanged(
                        this, new PropertyChangedEventArgs("InfoLineUri"));
            }
        }
    }
    public string InfoLineUriText
    {
        get { return infoLineUriText; }
        set
        {
            if (infoLineUriText != value)
            {
                infoLineUriText = value;
                if (PropertyChanged != null)
                    PropertyChanged(
                        this, new PropertyChangedEventArgs("InfoLineUriText"));
            }
        }
    }     
    #endregion

    #region AllanexPedia Piles

    /// <summary>
    /// Each collection in this region has its own lock object. The getter creates the collection
    /// once and registers it with that lock.
    /// </summary>
    readonly object lockAllanexMapPiles = new object();
    ObservableCollection<MapItem> allanexMapPiles;
    public ObservableCollection<MapItem> AllanexMapPiles {
        get {
            if (allanexMapPiles == null) {
                allanexMapPiles = new ObservableCollection<MapItem>();
                BindingOperations.EnableCollectionSynchronization(allanexMapPiles, lockAllanexMapPiles);
            }
            return allanexMapPiles; 
        }
        // The setter only swaps the reference under the lock. It raises no PropertyChanged and
        // does not register the new collection for synchronization.
        set {
            lock (lockAllanexMapPiles) allanexMapPiles = value;                
        }
    }

    readonly object lockAllanexPedias = new object();
    ObservableCollection<AllanexPedia> allanexPedias;
    public ObservableCollection<AllanexPedia> AllanexPedias { 
        get { 
                if (allanexPedias == null) { 
                    allanexPedias = new ObservableCollection<AllanexPedia>();
                    BindingOperations.EnableCollectionSynchronization(allanexPedias, lockAllanexPedias);
                }
                return allanexPedias; 
        } 
        set { 
            lock (lockAllanexPedias) allanexPedias = value;                
        } 
    }
    /// <summary>
    /// Both selection properties compare by reference and notify only when a different item is
    /// selected; null is accepted as "no selection".
    /// </summary>
    AllanexPedia selectedAllanexPedia;
    public AllanexPedia SelectedAllanexPedia { get { return selectedAllanexPedia; } set { if (selectedAllanexPedia != value) { selectedAllanexPedia = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("SelectedAllanexPedia")); } } }
    MapItem selectedAllanexMap;
    public MapItem SelectedAllanexMap { get { return selectedAllanexMap; } set { if (selectedAllanexMap != value) { selectedAllanexMap = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("SelectedAllanexMap")); } } }
    readonly object lockSharedKNBs = new object();
    ObservableCollection<AllanexPediaListR> sharedKNBs;
    public ObservableCollection<AllanexPediaListR> SharedKNBs { 
        get { 
                if (sharedKNBs == null) { 
                    sharedKNBs = new ObservableCollection<AllanexPediaListR>();
                    BindingOperations.EnableCollectionSynchronization(sharedKNBs, lockSharedKNBs);
                }
                return sharedKNBs; 
        } 
        set { 
            lock (lockSharedKNBs) sharedKNBs = value;                
        } 
    }
    #endregion

    #region Shared Library

    readonly object lockSharedLibraries = new object();
    ObservableCollection<sharedlibinfoR> sharedLibraries;
    /// <summary>
    /// Same lazy create-and-register getter as the collections above; replacing the collection
    /// through the setter raises no event.
    /// </summary>
    public ObservableCollection<sharedlibinfoR> SharedLibraries { 
        get { 
            if (sharedLibraries == null) {
                sharedLibraries = new ObservableCollection<sharedlibinfoR>();
                BindingOperations.EnableCollectionSynchronization(sharedLibraries, lockSharedLibraries);
            }
            return sharedLibraries; 
        } 
        set { 
            lock (lockSharedLibraries) sharedLibraries = value;                
        } 
    }
    /// <summary>
    /// Starts true, so the list is shown until a computation from _Calculate_IsLibraryListVisible
    /// says otherwise.
    /// </summary>
    bool isLibraryListVisible = true;
    public bool IsLibraryListVisible 
    { 
        get { return isLibraryListVisible; } 
        set 
        { 
            if (isLibraryListVisible != value) { 
                isLibraryListVisible = value; 
                if (PropertyChanged != null) 
                    PropertyChanged(this, new PropertyChangedEventArgs("IsLibraryListVisible")); 

                // When the list hides, exactly one of the two notices is shown: the managed notice
                // in managed mode, the plain one otherwise. Setting the list visible again leaves
                // both notice flags as they were.
                if (!value) { // i.e. we have no Active Libs in this view
                    IsNoManagedLibsInfoVisible = IsActiveManagedLibraries;
                    IsNoLibsInfoVisible = !IsNoManagedLibsInfoVisible;
                }

            } 
        } 
    }
    bool isNoManagedLibsInfoVisible = false;
    public bool IsNoManagedLibsInfoVisible { get { return isNoManagedLibsInfoVisible; } set { if (isNoManagedLibsInfoVisible != value) { isNoManagedLibsInfoVisible = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsNoManagedLibsInfoVisible")); } } }
    bool isNoLibsInfoVisible = false;
    public bool IsNoLibsInfoVisible { get { return isNoLibsInfoVisible; } set { if (isNoLibsInfoVisible != value) { isNoLibsInfoVisible = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsNoLibsInfoVisible")); } } }

    /// <summary>
    /// Decides whether the library list has anything to show in the current mode; &amp;&amp; binds
    /// tighter than ||, so each mode is checked on its own line.
    /// </summary>
    bool _Calculate_IsLibraryListVisible() {
        // In plain mode it counts LibTools.AvailableLibs plus AvailableLibsExtern, not the
        // Libraries collection; for example 0 + 2 gives true. In managed mode it reads the field
        // managedLibraries directly, not the property, because the ManagedLibraries getter calls
        // this method.
        return (!isActiveManagedLibraries && (LibTools.AvailableLibs.Count + LibTools.AvailableLibsExtern.Count) != 0 ||
            isActiveManagedLibraries && (managedLibraries != null && managedLibraries.Count != 0));
    }


    readonly object lockLibraries = new object();
    ObservableCollection<LibraryEntry> libraries;
    /// <summary>
    /// Lazy collection like the others, except that every access also updates the list visibility.
    /// </summary>
    public ObservableCollection<LibraryEntry> Libraries {
        get { 
            if (libraries == null) {
                libraries = new ObservableCollection<LibraryEntry>();                    
                BindingOperations.EnableCollectionSynchronization(libraries, lockLibraries);
            }
            // Every read, including the one WPF makes when the binding is set, recomputes
            // IsLibraryListVisible, so the list and notices follow the LibTools counts at the
            // moment of reading.
            IsLibraryListVisible = _Calculate_IsLibraryListVisible();
            return libraries;
        }
        // The visibility is recomputed inside the lock, so the setters it chains into also run
        // while the lock is held.
        set {
            lock (lockLibraries) {
                libraries = value;
                IsLibraryListVisible = _Calculate_IsLibraryListVisible();
            }
        }
    }

    readonly object lockManagedLibraries = new object();
    ObservableCollection<LibraryEntry> managedLibraries;
    /// <summary>
    /// Mirrors Libraries for managed mode; IsActiveManagedLibraries switches the window's list
    /// between the two.
    /// </summary>
    public ObservableCollection<LibraryEntry> ManagedLibraries
    {
        get
        {
            if (managedLibraries == null) {
                managedLibraries = new ObservableCollection<LibraryEntry>();
                BindingOperations.EnableCollectionSynchronization(managedLibraries, lockManagedLibraries);
            }
            // Read here before managedLibraries is returned, so after the first access the
            // managed-mode check sees a non-null collection and tests only its count.
            IsLibraryListVisible = _Calculate_IsLibraryListVisible();
            return managedLibraries;
        }
        set
        {
            lock (lockManagedLibraries) {
                managedLibraries = value;
                IsLibraryListVisible = _Calculate_IsLibraryListVisible();
            }
        }
    }


    #endregion

    #region FileIndexer
    /// <summary>
    /// Plain auto-property: setting it raises no PropertyChanged, so bindings that read it are not
    /// refreshed by code changes.
    /// </summary>
    public ResultItem SelectedDocListViewItem { get; set; }

    /// <summary>
    /// These lock objects are public, so code outside this class can take the same lock before
    /// changing the matching collection from another thread.
    /// </summary>
    public readonly object resultItemsLock = new object();
    public readonly object NogglepediaLock = new object();
    public readonly object indexedFilesLock = new object();
    public readonly object indexingMessagesLock = new object();
    RangeObservableCollection<ResultItem> __resultitemscol;
    /// <summary>
    /// Unlike the library collections, replacing this collection happens under resultItemsLock and
    /// does raise PropertyChanged.
    /// </summary>
    public RangeObservableCollection<ResultItem> Resultitemscol { get { if (__resultitemscol == null) { __resultitemscol = new RangeObservableCollection<ResultItem>(); BindingOperations.EnableCollectionSynchronization(__resultitemscol, resultItemsLock); } return __resultitemscol; } set { lock (resultItemsLock) { if (__resultitemscol != value) { __resultitemscol = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Resultitemscol")); } } } }

    AllanexPediaDropHandler _myNPDropHandler = null;
    /// <summary>
    /// Created on first read with the ?? assignment, so every later read returns the same handler
    /// until Nogglepedia replaces it.
    /// </summary>
    public AllanexPediaDropHandler MyAllanexPediaDropHandler {
        get { 
                return _myNPDropHandler ?? (_myNPDropHandler = new AllanexPediaDropHandler(_mainWindow)); 
        } 
        private set {
            _myNPDropHandler = value; 
        }
    }

    RangeObservableCollection<ResultItem> _allanexPedia;
    public RangeObservableCollection<ResultItem> Nogglepedia
    {
        // The drop handler is created together with the first collection, unless the view's
        // binding already asked for it.
        get {
            // On first access a new drop handler is assigned through the private setter, replacing
            // any handler that MyAllanexPediaDropHandler created earlier.
            if (_allanexPedia == null) {
                _allanexPedia = new RangeObservableCollection<ResultItem>();
                BindingOperations.EnableCollectionSynchronization(_allanexPedia, NogglepediaLock);
                MyAllanexPediaDropHandler = new AllanexPediaDropHandler(_mainWindow);
            }
            return _allanexPedia; 
        }
        // If nothing has been created yet, the setter first builds a collection and a drop
        // handler, so a handler exists even when the collection is then replaced by the given one.
        set {
            if (_allanexPedia == null) {
                _allanexPedia = new RangeObservableCollection<ResultItem>();
                BindingOperations.EnableCollectionSynchronization(_allanexPedia, NogglepediaLock);
                MyAllanexPediaDropHandler = new AllanexPediaDropHandler(_mainWindow);
            }

            // The swap and the event happen under NogglepediaLock; assigning the instance already
            // held raises nothing.
            lock (NogglepediaLock) {
                if (_allanexPedia != value) {
                    _allanexPedia = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Nogglepedia"));
                }
            }
        }
    }
    /// <summary>
    /// Backing fields for the two indexer lists; their getters return whatever was assigned, which
    /// is the constructor's collection unless a caller replaces it.
    /// </summary>
    ObservableCollection<string> indexedFilesBindList;
    ObservableCollection<string> indexingmessageBindList;
    public ObservableCollection<string> IndexedFiles { get { return indexedFilesBindList; } set { indexedFilesBindList = value; } }
    public ObservableCollection<string> IndexingMessages { get { return indexingmessageBindList; } set { indexingmessageBindList = value; } }
    /// <summary>
    /// The three indexer status properties notify on change; the counter is a string, so the caller
    /// chooses its text.
    /// </summary>
    public bool IsRunningIndexer { get { return isRunningIndexer; } set { if (isRunningIndexer != value) { isRunningIndexer = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsRunningIndexer")); } } }// send event if property value has changed
    public string NumRunningIndexer { get { return numRunningIndexer; } set { if (numRunningIndexer != value) { numRunningIndexer = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("NumRunningIndexer")); } } }// send event if property value has changed
    public string NameRunningIndexer { get { return nameRunningIndexer; } set { if (nameRunningIndexer != value) { nameRunningIndexer = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("NameRunningIndexer")); } } }// send event if property value has changed

    #region FileIndexer_Private
    bool isRunningIndexer;
    string numRunningIndexer;
    string nameRunningIndexer;
    #endregion

    /// <summary>
    /// Built once on first read with four fixed labels; the empty setter ignores any assignment.
    /// </summary>
    List<string> groupingOptions = null;
    public List<string> GroupingOptions { 
        get { 
                if (groupingOptions == null) {
                    groupingOptions = new List<string>();
                    groupingOptions.Add("Pdf Files");
                    groupingOptions.Add("Documents");
                    groupingOptions.Add("Images");
                    groupingOptions.Add("Other");
                }
                return groupingOptions; 
        } 
        set {} 
    }
    #endregion

    #region various booleans
    /// <summary>
    /// Set to true whenever a flyout hides the web window; nothing in this class resets it, so
    /// other code decides when to reopen the window.
    /// </summary>
    public bool webWindowWasHidden = false;
    bool isLibraryFlyoutOpen = false;
    /// <summary>
    /// Opening or closing this flyout recomputes IsWinFormsVisible, which is true only when the
    /// settings, library and doc-trails flyouts are all closed; the getters already read the new
    /// value. If the web window is visible it is hidden and webWindowWasHidden is set, on opening
    /// and on closing alike.
    /// </summary>
    public bool IsLibraryFlyoutOpen { get { return isLibraryFlyoutOpen; } set { if (isLibraryFlyoutOpen != value) { isLibraryFlyoutOpen = value; IsWinFormsVisible = !IsSettingsFlyoutOpen && !IsLibraryFlyoutOpen && !IsDocTrailsFlyoutOpen; if (IsWebWindowVisible) { webWindowWasHidden = true; IsWebWindowVisible = false; } if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsLibraryFlyoutOpen")); } } }
    bool isSettingsFlyoutOpen=false;
    /// <summary>
    /// Same chain as the library flyout. Example: opening settings makes IsWinFormsVisible false;
    /// closing it while the other two flyouts are closed makes it true again.
    /// </summary>
    public bool IsSettingsFlyoutOpen { get { return isSettingsFlyoutOpen; } set { if (isSettingsFlyoutOpen != value) { isSettingsFlyoutOpen = value; IsWinFormsVisible = !IsSettingsFlyoutOpen && !IsLibraryFlyoutOpen && !IsDocTrailsFlyoutOpen; if (IsWebWindowVisible) { webWindowWasHidden = true; IsWebWindowVisible = false; } if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsSettingsFlyoutOpen")); } } }
    bool isFeedbackFlyoutOpen = false;
    /// <summary>
    /// The feedback flyout takes no part in the WinForms or web window chain; it only notifies.
    /// </summary>
    public bool IsFeedbackFlyoutOpen { get { return isFeedbackFlyoutOpen; } set { if (isFeedbackFlyoutOpen != value) { isFeedbackFlyoutOpen = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsFeedbackFlyoutOpen")); } } }
    bool isDocTrailsFlyoutOpen = false;
    /// <summary>
    /// Third member of the flyout trio; its state also feeds IsWinFormsVisible through the other
    /// two setters.
    /// </summary>
    public bool IsDocTrailsFlyoutOpen { get { return isDocTrailsFlyoutOpen; } set { if (isDocTrailsFlyoutOpen != value) { isDocTrailsFlyoutOpen = value; IsWinFormsVisible = !IsSettingsFlyoutOpen && !IsLibraryFlyoutOpen && !IsDocTrailsFlyoutOpen; if (IsWebWindowVisible) { webWindowWasHidden = true; IsWebWindowVisible = false; } if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsDocTrailsFlyoutOpen")); } } }

    bool isAllanexPediaUpdateProcessing = false;
    public bool IsAllanexPediaUpdateProcessing { get { return isAllanexPediaUpdateProcessing; } set { if (isAllanexPediaUpdateProcessing != value) { isAllanexPediaUpdateProcessing = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsAllanexPediaUpdateProcessing")); } } }


    /// <summary>
    /// Starts as "MESH", so the tooltip first shows the login hint.
    /// </summary>
    string networkStatus = "MESH";
    public string AllanexNetworkStatus { get { return networkStatus; } set { if (networkStatus != value) { networkStatus = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("AllanexNetworkStatus")); } } }
    /// <summary>
    /// Derived from AllanexNetworkStatus and raises no PropertyChanged of its own, so a bound
    /// tooltip only refreshes when something rereads it; the empty setter ignores assignments.
    /// </summary>
    public string AllanexNetworkStatusToolTip
    {
        get
        {
            // The comparison is case-insensitive through ToUpperInvariant; a null status would
            // throw a NullReferenceException here.
            switch (AllanexNetworkStatus.ToUpperInvariant()) {
                case "MESH":
                    return "Double click to login for connection to Allanex Network.";
                case "CONNECTING":
                    return "Connecting to Allanex Network.\r\nClick to abort.";
                case "CONNECTED":
                    return "Connected to Allanex Network.\r\nDouble click to abort.";
            }
            // Any status other than the three known ones yields an empty tooltip.
            return String.Empty;
        }
        set {}
    }
    bool isExpanded_SharedLibsListBox=false;
    public bool Expanded_SharedLibsListBox { get { return isExpanded_SharedLibsListBox; } set { if (isExpanded_SharedLibsListBox != value) { isExpanded_SharedLibsListBox = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Expanded_SharedLibsListBox")); } } }// send event if property value has changed
    bool isExpanded_SharedKNBListBox = false;
    public bool Expanded_SharedKNBListBox { get { return isExpanded_SharedKNBListBox; } set { if (isExpanded_SharedKNBListBox != value) { isExpanded_SharedKNBListBox = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Expanded_SharedKNBListBox")); } } }// send event if property value has changed
    bool isShowLargeSearchPreview = false;
    public bool Show_LargeSearchPreview { get { return isShowLargeSearchPreview; } set { if (isShowLargeSearchPreview != value) { isShowLargeSearchPreview = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_LargeSearchPreview")); } } }// send event if property value has changed
    bool isShowLargeSearchPreviewAllanexPedia = false;
    public bool Show_LargeSearchPreviewAllanexPedia { get { return isShowLargeSearchPreviewAllanexPedia; } set { if (isShowLargeSearchPreviewAllanexPedia != value) { isShowLargeSearchPreviewAllanexPedia = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_LargeSearchPreviewAllanexPedia")); } } }// send event if property value has changed
    bool isShowSharedButtonPannel = true;
    public bool Show_SharedButtonPannel { get { return isShowSharedButtonPannel; } set { if (isShowSharedButtonPannel != value) { isShowSharedButtonPannel = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_SharedButtonPannel")); } } }// send event if property value has changed
    bool isShowGroupFileTypesButton = false;
    public bool Show_GroupFileTypesButton { get { return isShowGroupFileTypesButton; } set { if (isShowGroupFileTypesButton != value) { isShowGroupFileTypesButton = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_GroupFileTypesButton")); } } }// send event if property value has changed
    bool isShowMapButton = false;
    public bool Show_MapButton { get { return isShowMapButton; } set { if (isShowMapButton != value) { isShowMapButton = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_MapButton")); } } }// send event if property value has changed
    bool isShowClusterSearchButton = false;
    public bool Show_ClusterSearchButton { get { return isShowClusterSearchButton; } set { if (isShowClusterSearchButton != value) { isShowClusterSearchButton = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_ClusterSearchButton")); } } }// send event if property value has changed
    bool isShowLibraryButton = false;
    public bool Show_LibraryButton { get { return isShowLibraryButton; } set { if (isShowLibraryButton != value) { isShowLibraryButton = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_LibraryButton")); } } }// send event if property value has changed
    bool isShowDocTrailsButton = false;
    public bool Show_DocTrailsButton { get { return isShowDocTrailsButton; } set { if (isShowDocTrailsButton != value) { isShowDocTrailsButton = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_DocTrailsButton")); } } }// send event if property value has changed

    bool isShowFlyoutStatus = false;
    public bool Show_FlyoutStatus { get { return isShowFlyoutStatus; } set { if (isShowFlyoutStatus != value) { isShowFlyoutStatus = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_FlyoutStatus")); } } }// send event if property value has changed
    bool isShowSharingWindowStatus = false;
    public bool Show_SharingWindowStatus { get { return isShowSharingWindowStatus; } set { if (isShowSharingWindowStatus != value) { isShowSharingWindowStatus = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_SharingWindowStatus")); } } }// send event if property value has changed
    bool isShowAutomaticUpdater = false;
    public bool Show_AutomaticUpdater { get { return isShowAutomaticUpdater; } set { if (isShowAutomaticUpdater != value) { isShowAutomaticUpdater = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_AutomaticUpdater")); } } }// send event if property value has changed
    bool isWinFormsVisible = false;
    public bool IsWinFormsVisible { get { return isWinFormsVisible; } set { if (isWinFormsVisible != value) { isWinFormsVisible = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsWinFormsVisible")); } } }// send event if property value has changed
    bool isWebWindowVisible = false;
    /// <summary>
    /// Hiding the web window also hides the cluster search button; showing it leaves that button
    /// unchanged.
    /// </summary>
    public bool IsWebWindowVisible { 
        get { return isWebWindowVisible; } 
        set { 
            if (isWebWindowVisible != value) {
                isWebWindowVisible = value;
                if (!value)
                    Show_ClusterSearchButton = false;

                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsWebWindowVisible")); 
            }
        }
    }


    private int visibleTabIndex;
    /// <summary>
    /// Switching to tab 1 shows the web window; switching to any other tab does not hide it.
    /// </summary>
    public int VisibleTabIndex { get { return visibleTabIndex; } set { if (visibleTabIndex != value) { visibleTabIndex = value; if (visibleTabIndex == 1) { IsWebWindowVisible = true; } if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("VisibleTabIndex")); } } }// send event if property value has changed
    string statusInfo;
    public string StatusInfo { get { return statusInfo; } set { if (statusInfo != value) { statusInfo = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("StatusInfo")); } } }// send event if property value has changed
    string statusInfoRight = string.Empty;
    public string StatusInfoRight { get { return statusInfoRight; } set { if (statusInfoRight != value) { statusInfoRight = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("StatusInfoRight")); } } }// send event if property value has changed
    
    string flyoutStatusInfo;
    public string FlyoutStatusInfo { get { return flyoutStatusInfo; } set { if (flyoutStatusInfo != value) { flyoutStatusInfo = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("FlyoutStatusInfo")); } } }// send event if property value has changed
    string sharingWindowStatusInfo;
    public string SharingWindowStatusInfo { get { return sharingWindowStatusInfo; } set { if (sharingWindowStatusInfo != value) { sharingWindowStatusInfo = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("SharingWindowStatusInfo")); } } }// send event if property value has changed
    string sharedContacts;
    public string SharedContacts { get { return sharedContacts; } set { if (sharedContacts != value) { sharedContacts = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("SharedContacts")); } } }// send event if property value has changed
    string nogglepediaDescription;
    public string NPDescription { get { return nogglepediaDescription; } set { if (nogglepediaDescription != value) { nogglepediaDescription = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("NPDescription")); } } }// send event if property value has changed
    string stopWords;
    public string StopWords { get { return stopWords; } set { if (stopWords != value) { stopWords = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("StopWords")); } } }// send event if property value has changed
    string stopLabels;
    public string StopLabels { get { return stopLabels; } set { if (stopLabels != value) { stopLabels = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("StopLabels")); } } }// send event if property value has changed
    /// <summary>
    /// Holds a Nito.AsyncEx task wrapper, so the view can bind to the bitmap's result and loading
    /// state; it compares wrappers by reference.
    /// </summary>
    INotifyTaskCompletion<BitmapImage> _ThumbURL = null;
    public INotifyTaskCompletion<BitmapImage> ThumbURL { get { return _ThumbURL; } set { if (_ThumbURL == value) return; _ThumbURL = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("ThumbURL")); } }// send event if property value has changed        
    /// <summary>
    /// Starts as an empty ResultItem, so bindings to its members do not see a null document before
    /// the first assignment.
    /// </summary>
    ResultItem forensicsDoc = new ResultItem();
    public ResultItem iAllanexForensicsDoc { get { return forensicsDoc; } set { if (forensicsDoc != value) { forensicsDoc = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("iAllanexForensicsDoc")); } } }
    string allanexTextExtract;
    public string iAllanexTextExtract { get { return allanexTextExtract; } set { if (allanexTextExtract != value) { allanexTextExtract = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("iAllanexTextExtract")); } } }// send event if property value has changed
    string allanexAllDocumentKeywords;
    public string iAllanexAllKeywords { get { return allanexAllDocumentKeywords; } set { if (allanexAllDocumentKeywords != value) { allanexAllDocumentKeywords = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("iAllanexAllKeywords")); } } }// send event if property value has changed
    bool allanexIsRetrievingKeyword = false;
    public bool iAllanexIsRetrievingKeywords { get { return allanexIsRetrievingKeyword; } set { if (allanexIsRetrievingKeyword != value) { allanexIsRetrievingKeyword = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("iAllanexIsRetrievingKeywords")); } } }// send event if property value has changed
    bool allanexIsRetrievingSection2 = false;
    public bool iAllanexIsRetrievingSection2 { get { return allanexIsRetrievingSection2; } set { if (allanexIsRetrievingSection2 != value) { allanexIsRetrievingSection2 = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("iAllanexIsRetrievingSection2")); } } }// send event if property value has changed
    bool allanexShowKewordUpdateButton = false;
    public bool iAllanexShowKeywordUpdateButton { get { return allanexShowKewordUpdateButton; } set { if (allanexShowKewordUpdateButton != value) { allanexShowKewordUpdateButton = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("iAllanexShowKeywordUpdateButton")); } } }// send event if property value has changed
    bool allanexIsRetrievingSection3 = false;
    public bool iAllanexIsRetrievingSection3 { get { return allanexIsRetrievingSection3; } set { if (allanexIsRetrievingSection3 != value) { allanexIsRetrievingSection3 = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("iAllanexIsRetrievingSection3")); } } }// send event if property value has changed

    /// <summary>
    /// Bindings for the two list sources, created once on the first switch to each mode and reused
    /// afterwards.
    /// </summary>
    System.Windows.Data.Binding sourceBinding_onManagedIsActive;
    System.Windows.Data.Binding sourceBinding_onAvailableLibsIsActive;
    /// <summary>
    /// Only a change starting from false takes effect, so the window's list keeps whatever
    /// ItemsSource XAML set until the first switch to managed mode.
    /// </summary>
    bool isActiveManagedLibraries = false;
    public bool IsActiveManagedLibraries { 
        get { 
            return isActiveManagedLibraries; 
        } 
        set { 
            if (isActiveManagedLibraries != value) {
                // The field is updated before SetBinding, because rebinding reads Libraries or
                // ManagedLibraries, whose getters compute visibility from the new mode.
                isActiveManagedLibraries = value;

                if (isActiveManagedLibraries) {
                    // Needs _mainWindow and its libraryListBox to be non-null; binding to this
                    // model by property name means later PropertyChanged events for that name
                    // update the list.
                    if (sourceBinding_onManagedIsActive == null) sourceBinding_onManagedIsActive = new System.Windows.Data.Binding("ManagedLibraries") { Source = this };
                    _mainWindow.libraryListBox.SetBinding(System.Windows.Controls.ItemsControl.ItemsSourceProperty, sourceBinding_onManagedIsActive);
                }
                else {
                    if (sourceBinding_onAvailableLibsIsActive == null) sourceBinding_onAvailableLibsIsActive = new System.Windows.Data.Binding("Libraries") { Source = this };
                    _mainWindow.libraryListBox.SetBinding(System.Windows.Controls.ItemsControl.ItemsSourceProperty, sourceBinding_onAvailableLibsIsActive);
                }

                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsActiveManagedLibraries"));
                // The block below repeats the notice logic because the IsLibraryListVisible setter
                // only applies it when the value actually changes; if the list was already hidden,
                // the notices still have to follow the new mode.
                IsLibraryListVisible = _Calculate_IsLibraryListVisible();
                // Example: switching to managed mode with no managed libraries leaves the list
                // hidden and shows the managed notice instead of the plain one.
                if (!isLibraryListVisible) {
                    IsNoManagedLibsInfoVisible = value;
                    IsNoLibsInfoVisible = !IsNoManagedLibsInfoVisible;
                }
            } 
        } 
    }
    bool isiAllanexShowLargeSearchPreview = false;
    public bool Show_iAllanexLargeSearchPreview { get { return isiAllanexShowLargeSearchPreview; } set { if (isiAllanexShowLargeSearchPreview != value) { isiAllanexShowLargeSearchPreview = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Show_iAllanexLargeSearchPreview")); } } }// send event if property value has changed

    /// <summary>
    /// The lock objects for these three related-document lists are static, so every instance of
    /// this class shares them while each instance has its own collections.
    /// </summary>
    static readonly object lockAddiAllanexOwnRelatedDocs = new object();
    ObservableCollection<ResultItem> inoggleownRelatedDocs;
    public ObservableCollection<ResultItem> iAllanexOwnRelatedDocs { get { 
        if (inoggleownRelatedDocs == null) {
            inoggleownRelatedDocs = new ObservableCollection<ResultItem>();
            BindingOperations.EnableCollectionSynchronization(inoggleownRelatedDocs, lockAddiAllanexOwnRelatedDocs);
        }
        return inoggleownRelatedDocs; } set { inoggleownRelatedDocs = value; } }

    static readonly object lockAddiSelraNixdRelatedDocs = new object();
    ObservableCollection<ResultItem> iselraNixdRelatedDocs;
    public ObservableCollection<ResultItem> iSelraNixdRelatedDocs { get { 
        if (iselraNixdRelatedDocs == null) {
            iselraNixdRelatedDocs = new ObservableCollection<ResultItem>();
            BindingOperations.EnableCollectionSynchronization(iselraNixdRelatedDocs, lockAddiSelraNixdRelatedDocs);
        }
        return iselraNixdRelatedDocs; 
    } set { iselraNixdRelatedDocs = value; } }

    static readonly object lockAddiAllanexPubMedArticles = new object();
    ObservableCollection<ResultItem> inogglepubmedRelatedDocs;
    public ObservableCollection<ResultItem> iAllanexOpenJournalArticles { get { 
        if (inogglepubmedRelatedDocs == null) {
            inogglepubmedRelatedDocs = new ObservableCollection<ResultItem>();
            BindingOperations.EnableCollectionSynchronization(inogglepubmedRelatedDocs, lockAddiAllanexPubMedArticles);
        }
        return inogglepubmedRelatedDocs; 
    } set { inogglepubmedRelatedDocs = value; } }


    #endregion

    #region PropertyEvents

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Helper for raising the event by name; most setters in this class inline the same null check
    /// instead.
    /// </summary>
    protected void RaisePropertyChanged(string name)
    {
        if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(name));
    }
    /// <summary>
    /// Always returns an empty string.
    /// </summary>
    public string Error { get { return string.Empty; } }

    #endregion


    #region AsyncCommand

    /// <summary>
    /// Built on first read: the two Set calls hand the RelayCommand its can-execute predicate and
    /// its action, and the same command object is returned afterwards.
    /// </summary>
    private ICommand _textBoxButton;
    public ICommand TextBoxButtonCmd {
        get {
            if (_textBoxButton == null) {
                var command = new RelayCommand();
                command.Set(CanExecuteTextBoxButtonAsyncCmd);
                command.Set(DoTextBoxButtonAsyncCmd);
                _textBoxButton = command;
            }
            return _textBoxButton;
        }
    }
    /// <summary>
    /// Chooses the unit from the decimal digit count, floor(log10), but divides by powers of 1024.
    /// Example: 999 gives 2 and "999B"; 1000 gives 3 and 1000/1024, about "0.98KB"; 1,500,000 gives
    /// 6 and about "1.43MB". Zero and negative values take the byte branch, such as "0B". Decimals
    /// follow the current culture's N format.
    /// </summary>
    public static string FormatByteSize(long input)
    {
        // For input of 1 or more the logarithm is at least 0, and anything of 10^9 bytes or more
        // lands in the GB branch.
        switch (input > 0 ? (int)Math.Log10(input) : 0) {
            case -1:
            case 0:
            case 1:
            case 2:
                return System.String.Format("{0:N0}B", input);
            case 3://kiloByte
            case 4:
            case 5:
                return System.String.Format("{0:N}KB", input / 1024f);
            case 6://megaByte
            case 7:
            case 8:
                return System.String.Format("{0:N}MB", input / 1024f / 1024);
            default://Giga, Tera, and so on
                return System.String.Format("{0:N}GB", input / 1024f / 1024 / 1024);
        }
    }


    /// <summary>
    /// Runs as async void, so the caller cannot await it, and exceptions from the TextBox branch
    /// are not caught in this method.
    /// </summary>
    async void DoTextBoxButtonAsyncCmd(object parameter) {
        if (parameter is System.Windows.Controls.TextBox) {

            // Dispatch is by the control's Name, so renaming these boxes in XAML silently turns
            // the command into a no-op for them.
            if (((System.Windows.Controls.TextBox)parameter).Name == "_aboutTextBox") {
                await DialogManager.ShowMessageAsync((MetroWindow)Application.Current.MainWindow, "", "UPDATE!");
            }
            else if (((System.Windows.Controls.TextBox)parameter).Name == "_devConsoleTextBox") {
                // The side panel is hidden before the search is awaited, so it is already closed
                // while SearchAsync(false) runs.
                if (_mainWindow.IsDetailsShown)
                    _mainWindow.HideSidePanel();
                await _mainWindow.SearchAsync(false);
            } 
        }
        else if (parameter is string) {
            try {
                string url = (parameter as string);
                if (url.StartsWith("textbox://")) {
                    url = url.Remove(0, 10);
                    // Only a path containing "help.txt" is started with Process.Start; any failure
                    // from it is swallowed by the empty catch.
                    if (url.Contains("help.txt")) {
                        System.Diagnostics.Process.Start(url);
                    }
                }
            } catch { }
        }
    }
    /// <summary>
    /// Enabled for any TextBox except _helpColumnTextBox and _syncMapTextBox, for any PasswordBox
    /// and for any string; all other parameters, including null, disable the command.
    /// </summary>
    bool CanExecuteTextBoxButtonAsyncCmd(object parameter) { 
        return (parameter is System.Windows.Controls.TextBox && 
            ((System.Windows.Controls.TextBox)parameter).Name != "_helpColumnTextBox" &&
            ((System.Windows.Controls.TextBox)parameter).Name != "_syncMapTextBox") || 
            parameter is System.Windows.Controls.PasswordBox || parameter is string; 
    }

    /// <summary>
    /// Returns a fixed text; string.Format is given no arguments, and the empty setter ignores
    /// assignments.
    /// </summary>
    public string AboutText {
        get { return string.Format(
                "Thank you for downloading Allanex Research!\r\nAlpha Build: 0.3.x.x\r\n\r\nDesign: Alex Sample\r\nDevelopment: Dr. Alex Sample\r\nDevelopment: Dr. Sam Example\r\n\r\n2018 - All Rights reserved for http://www.research-app.example"); } set {} }
    #endregion
}

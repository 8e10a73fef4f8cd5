/*
 * View model that exposes a LibInfo record to data binding, validates its contact e-mail and
 * library name, and raises PropertyChanged when a value changes. Several properties read and write
 * Info directly. LibFolder, IsTeam, ContactEmail and ContactName keep a local copy loaded from
 * Info on first read and write to both on set, so Info must be assigned before those properties
 * are used. FilesToInclude and FolderToIndex translate between one-entry-per-line text and Info's
 * stored pattern string and string collection. SharedLibraries is registered for cross-thread
 * binding under sharedLibrariesLock.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Windows.Input;
using static Allanex.Client.LibTools;

public sealed class LibraryViewModel : INotifyPropertyChanged, IDataErrorInfo, IDisposable
{
	public LibInfo Info { get; set; }

	private int border;

	private string libTitle;

	private string libFolder;

	private bool? isTeam;

	private string contactEmail;

	private string contactName;

	/// <summary>
	/// Created lazily by the SharedLibraries getter and guarded by sharedLibrariesLock when
	/// replaced.
	/// </summary>
	private System.Collections.ObjectModel.ObservableCollection<global::Allanex.Client.sharedlibinfoR> sharedLibraries;

	private readonly object sharedLibrariesLock = new object();

	private System.Collections.ObjectModel.ObservableCollection<LibraryImageItem> dataProvider = new System.Collections.ObjectModel.ObservableCollection<LibraryImageItem>();

	public LibraryViewModel()
	{
	}

	/// <summary>
	/// Built once for the type and matched case-insensitively.
	/// </summary>
	private static Regex emailRegex = CreateEmailRegex();

	private static Regex CreateEmailRegex()
	{
		return new Regex(StringDecoder.GetString(-694653857), RegexOptions.IgnoreCase);
	}

	internal static bool IsValidEmail(string email)
	{
		// A null address is rejected without running the regex.
		return email != null && emailRegex.IsMatch(email);
	}

	public void Dispose()
	{
	}

	public string FilesToInclude
	{
		get
		{
			// Rebuilds the stored pattern as text with one entry per line. Each separator string
			// becomes a newline, and the marker string that the setter appends is removed wherever
			// it occurs. With no stored pattern the result is empty.
			string patterns = string.Empty;
			if (Info.ExludeFilePattern != null)
			{
				patterns = Info.ExludeFilePattern.Replace(StringDecoder.GetString(-694653504), Environment.NewLine);
				patterns = patterns.Replace(StringDecoder.GetString(-694653496), string.Empty);
			}
			return patterns;
		}
		set
		{
			// Blank lines are dropped and each remaining line is trimmed; the lines are then
			// joined with the separator and the marker appended. A null value throws on Split.
			string[] lines = value.Split(new string[1] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select((string line) => line.Trim()).ToArray();
			string pattern = string.Join(StringDecoder.GetString(-694653456), lines);
			pattern += StringDecoder.GetString(-694653496);
			// Ordinal string comparison, so re-entering the same text stores nothing and raises no
			// notification.
			if (!(Info.ExludeFilePattern != pattern))
			{
				return;
			}
			Info.ExludeFilePattern = pattern;
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653447)));
			}
		}
	}

	public string FolderToIndex
	{
		get
		{
			string folders = string.Empty;
			if (Info.FoldersToIndex != null)
			{
				// count tracks the non-empty folders already written, so newlines go only between
				// entries and null or empty entries vanish. For example, a collection holding a
				// folder, an empty string and another folder yields two lines.
				int count = 0;
				foreach (string folder in Info.FoldersToIndex)
				{
					if (!string.IsNullOrEmpty(folder))
					{
						if (count > 0)
						{
							folders += Environment.NewLine;
						}
						folders += folder;
						count++;
					}
				}
			}
			return folders;
		}
		set
		{
			string[] folders = value.Split(new string[1] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select((string line) => line.Trim()).ToArray();
			System.Collections.Specialized.StringCollection folderCollection = new System.Collections.Specialized.StringCollection();
			folderCollection.AddRange(folders);
			// StringCollection has no value equality, so this compares references. The collection
			// just built is always a new object, so every set stores it and notifies, even when
			// the text is unchanged.
			if (!(Info.FoldersToIndex != folderCollection))
			{
				return;
			}
			Info.FoldersToIndex = folderCollection;
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653550)));
			}
		}
	}

	public System.Collections.ObjectModel.ObservableCollection<LibraryImageItem> DataProvider
	{
		get
		{
			return dataProvider;
		}
		set
		{
			if (dataProvider != value)
			{
				dataProvider = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653562)));
				}
			}
		}
	}

	public int Border
	{
		get
		{
			return border;
		}
		set
		{
			if (border != value)
			{
				border = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653515)));
				}
			}
		}
	}

	public string LibTitle
	{
		get
		{
			return libTitle;
		}
		set
		{
			if (libTitle != value)
			{
				libTitle = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653530)));
				}
			}
		}
	}

	public string LibFolder
	{
		get
		{
			// Loaded from Info only while the local copy is null; if Info.LibFolder is null, it is
			// read again on the next get.
			if (libFolder == null)
			{
				libFolder = Info.LibFolder;
			}
			return libFolder;
		}
		set
		{
			if (!(libFolder != value))
			{
				return;
			}
			libFolder = value;
			// Written to both the local copy and Info so later reads of either agree.
			Info.LibFolder = value;
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653615)));
			}
		}
	}

	public int MaxFileSize
	{
		get
		{
			return Info.maxFileSize;
		}
		set
		{
			if (Info.maxFileSize != value)
			{
				Info.maxFileSize = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653631)));
				}
			}
		}
	}

	public bool OCRForPics
	{
		get
		{
			return Info.OCRforPics;
		}
		set
		{
			if (Info.OCRforPics != value)
			{
				Info.OCRforPics = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653577)));
				}
			}
		}
	}

	public bool IsTeam
	{
		get
		{
			// Stays null until first read, then holds Info.isTeam.
			if (!isTeam.HasValue)
			{
				isTeam = Info.isTeam;
			}
			return isTeam.Value;
		}
		set
		{
			// Compares bool? with bool. A set made before any read counts as a change, even if
			// Info already holds that value.
			if (isTeam != value)
			{
				isTeam = value;
				Info.isTeam = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653596)));
				}
			}
		}
	}

	public string LibName
	{
		get
		{
			return Info.LibName;
		}
		set
		{
			if (Info.LibName != value)
			{
				Info.LibName = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653679)));
				}
			}
		}
	}

	public string ContactEmail
	{
		get
		{
			if (contactEmail == null)
			{
				contactEmail = Info.ContactEmail;
			}
			return contactEmail;
		}
		set
		{
			if (contactEmail != value)
			{
				contactEmail = value;
				Info.ContactEmail = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653693)));
				}
			}
		}
	}

	public string Description
	{
		get
		{
			return Info.Description;
		}
		set
		{
			if (Info.Description != value)
			{
				Info.Description = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653074)));
				}
			}
		}
	}

	public string ContactName
	{
		get
		{
			if (contactName == null)
			{
				contactName = Info.ContactName;
			}
			return contactName;
		}
		set
		{
			if (contactName != value)
			{
				contactName = value;
				Info.ContactName = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653642)));
				}
			}
		}
	}

	public int ReIndexInterval
	{
		get
		{
			return Info.ReIndexInterval;
		}
		set
		{
			if (Info.ReIndexInterval != value)
			{
				Info.ReIndexInterval = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694653660)));
				}
			}
		}
	}

	/// <summary>
	/// Reads and writes the same Info field as MaxFileSize, with its own notification name.
	/// </summary>
	public int maxFileSize
	{
		get
		{
			return Info.maxFileSize;
		}
		set
		{
			if (Info.maxFileSize != value)
			{
				Info.maxFileSize = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694654242)));
				}
			}
		}
	}

	public string Provider
	{
		get
		{
			return Info.Provider;
		}
		set
		{
			if (Info.Provider != value)
			{
				Info.Provider = value;
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(StringDecoder.GetString(-694654260)));
				}
			}
		}
	}

	public System.Collections.ObjectModel.ObservableCollection<global::Allanex.Client.sharedlibinfoR> SharedLibraries
	{
		get
		{
			if (sharedLibraries == null)
			{
				// Registering the collection with WPF synchronization lets bound views accept
				// changes from other threads, provided writers hold sharedLibrariesLock.
				sharedLibraries = new System.Collections.ObjectModel.ObservableCollection<global::Allanex.Client.sharedlibinfoR>();
				System.Windows.Data.BindingOperations.EnableCollectionSynchronization(sharedLibraries, sharedLibrariesLock);
			}
			return sharedLibraries;
		}
		set
		{
			// The swap happens under the same lock the bound views use. The new collection is
			// registered with that lock before listeners are notified.
			lock (sharedLibrariesLock)
			{
				sharedLibraries = value;
			}
			if (value != null)
			{
				System.Windows.Data.BindingOperations.EnableCollectionSynchronization(value, sharedLibrariesLock);
			}
			RaisePropertyChanged(nameof(SharedLibraries));
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// Only SharedLibraries calls this; the other setters raise the event inline with names from
	/// StringDecoder.
	/// </summary>
	protected void RaisePropertyChanged(string propertyName)
	{
		if (this.PropertyChanged != null)
		{
			this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	public ICommand TextBoxButtonCmd
	{
		get
		{
			if (textBoxButtonCommand == null)
			{
				// Built on first access and cached. The first lambda always returns true; the
				// second opens a folder picker. A confirmed choice is assigned through LibFolder,
				// so Info is updated and PropertyChanged is raised.
				RelayCommand command = new RelayCommand();
				command.Set((object parameter) => true);
				command.Set((object parameter) =>
				{
					using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
					{
						if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
						{
							LibFolder = dialog.SelectedPath;
						}
					}
				});
				textBoxButtonCommand = command;
			}
			return textBoxButtonCommand;
		}
	}

	public string this[string columnName]
	{
		get
		{
			// IDataErrorInfo check, where a non-empty return marks the column invalid. For the
			// e-mail column, a failing address returns a message. A valid address with a blank
			// contact name fills ContactName from the user part of the address, so reading
			// validation can change state.
			if (columnName == StringDecoder.GetString(-694653693))
			{
				if (!IsValidEmail(ContactEmail))
				{
					return StringDecoder.GetString(-694654209);
				}
				if (string.IsNullOrWhiteSpace(ContactName))
				{
					// Reached only after the regex accepted the address; MailAddress throws
					// FormatException if it still rejects the text.
					mailAddress = new MailAddress(ContactEmail);
					ContactName = mailAddress.User;
				}
			}
			// A null name passes. A name shorter than five characters, including an empty one,
			// gets the error message.
			if (columnName == StringDecoder.GetString(-694653679) && LibName != null && LibName.Length < 5)
			{
				return StringDecoder.GetString(-694654331);
			}
			return string.Empty;
		}
	}

	private ICommand textBoxButtonCommand;

	private MailAddress mailAddress;

	/// <summary>
	/// The object-level error is always empty; only the per-column checks in the indexer report
	/// problems.
	/// </summary>
	public string Error => string.Empty;

	/// <summary>
	/// Plain image and label pair held by DataProvider; setting its properties raises no
	/// notifications.
	/// </summary>
	public sealed class LibraryImageItem
	{
		private string image;

		private string label;

		public LibraryImageItem(string image, string label)
		{
			Image = image;
			Label = label;
		}

		public string Image
		{
			get
			{
				return image;
			}
			set
			{
				image = value;
			}
		}

		public string Label
		{
			get
			{
				return label;
			}
			set
			{
				label = value;
			}
		}
	}
}

using System.ComponentModel;

/// <summary>
/// One row of the library lists: a local, team or managed library that can be checked for search.
/// </summary>
public sealed class LibraryEntry : INotifyPropertyChanged
{
	private bool isChecked;

	public LibraryEntry(string name, string folder, bool isChecked, string numDocs, string libType, string description, bool isOwnLibrary, bool canShare, bool isIndexBuilding, bool isShared, bool isPublished, bool showManagedLibInfoButton, bool isEnabled, string toolText, string toolText2, string toolText3, string weblink, string sourceLicense)
	{
		Name = name;
		Folder = folder;
		this.isChecked = isChecked;
		NumDocs = numDocs;
		LibType = libType;
		Description = description;
		IsOwnLibrary = isOwnLibrary;
		CanShare = canShare;
		IsIndexBuilding = isIndexBuilding;
		IsShared = isShared;
		IsPublished = isPublished;
		ShowManagedLibInfoButton = showManagedLibInfoButton;
		IsEnabled = isEnabled;
		ToolText = toolText;
		ToolText2 = toolText2;
		ToolText3 = toolText3;
		Weblink = weblink;
		SourceLicense = sourceLicense;
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public string Name { get; set; }

	public string Folder { get; set; }

	/// <summary>
	/// Checked libraries are searched; the list shows changes made from code.
	/// </summary>
	public bool IsChecked
	{
		get { return isChecked; }
		set
		{
			if (isChecked != value)
			{
				isChecked = value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("IsChecked"));
			}
		}
	}

	public string NumDocs { get; set; }

	public string LibType { get; set; }

	public string Description { get; set; }

	public bool IsOwnLibrary { get; set; }

	public bool CanShare { get; set; }

	public bool IsIndexBuilding { get; set; }

	public bool IsShared { get; set; }

	public bool IsPublished { get; set; }

	public bool ShowManagedLibInfoButton { get; set; }

	public bool IsEnabled { get; set; }

	public string ToolText { get; set; }

	public string ToolText2 { get; set; }

	public string ToolText3 { get; set; }

	public string Weblink { get; set; }

	public string SourceLicense { get; set; }
}

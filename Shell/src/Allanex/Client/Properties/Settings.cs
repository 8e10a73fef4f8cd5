using System;
using System.Collections.Specialized;
using System.Configuration;

namespace Allanex.Client.Properties
{
	/// <summary>
	/// The shell's user settings. Values live in the per-user config; each default is used until a
	/// value is saved.
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get { return defaultInstance; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string AllanexAccountEMail
		{
			get { return (string)this["AllanexAccountEMail"]; }
			set { this["AllanexAccountEMail"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string AllanexAccountPW
		{
			get { return (string)this["AllanexAccountPW"]; }
			set { this["AllanexAccountPW"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("Index")]
		public string IndexFolder
		{
			get { return (string)this["IndexFolder"]; }
			set { this["IndexFolder"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool RunAtStartup
		{
			get { return (bool)this["RunAtStartup"]; }
			set { this["RunAtStartup"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue(@"\.pdf$|\.doc$|\.docx$|\.txt$")]
		public string IncludeFileRegEx
		{
			get { return (string)this["IncludeFileRegEx"]; }
			set { this["IncludeFileRegEx"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("50")]
		public int MaxFileSize
		{
			get { return (int)this["MaxFileSize"]; }
			set { this["MaxFileSize"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool DEBUG
		{
			get { return (bool)this["DEBUG"]; }
			set { this["DEBUG"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool askForFeedback
		{
			get { return (bool)this["askForFeedback"]; }
			set { this["askForFeedback"] = value; }
		}

		[UserScopedSetting]
		public StringCollection LibsSelected
		{
			get { return (StringCollection)this["LibsSelected"]; }
			set { this["LibsSelected"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("0")]
		public long searchCounter
		{
			get { return (long)this["searchCounter"]; }
			set { this["searchCounter"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("0")]
		public long daysInUse
		{
			get { return (long)this["daysInUse"]; }
			set { this["daysInUse"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("2000-01-01")]
		public DateTime lastDayUsed
		{
			get { return (DateTime)this["lastDayUsed"]; }
			set { this["lastDayUsed"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool InitialInfoShown
		{
			get { return (bool)this["InitialInfoShown"]; }
			set { this["InitialInfoShown"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool SearchQuerryHistoryMapShownOnce
		{
			get { return (bool)this["SearchQuerryHistoryMapShownOnce"]; }
			set { this["SearchQuerryHistoryMapShownOnce"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool IndexerShutdownFinished
		{
			get { return (bool)this["IndexerShutdownFinished"]; }
			set { this["IndexerShutdownFinished"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("30")]
		public int IdleThreshold
		{
			get { return (int)this["IdleThreshold"]; }
			set { this["IdleThreshold"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool EnableBackgroundIndexing
		{
			get { return (bool)this["EnableBackgroundIndexing"]; }
			set { this["EnableBackgroundIndexing"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool AllowLeadingWildcardSearch
		{
			get { return (bool)this["AllowLeadingWildcardSearch"]; }
			set { this["AllowLeadingWildcardSearch"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool UseStrongClustering
		{
			get { return (bool)this["UseStrongClustering"]; }
			set { this["UseStrongClustering"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("100")]
		public int MaxSearchResults
		{
			get { return (int)this["MaxSearchResults"]; }
			set { this["MaxSearchResults"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("50")]
		public int ManagedMaxSearchResults
		{
			get { return (int)this["ManagedMaxSearchResults"]; }
			set { this["ManagedMaxSearchResults"] = value; }
		}
	}
}

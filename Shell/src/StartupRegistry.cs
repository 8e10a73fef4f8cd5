using System.Security.Principal;
using Microsoft.Win32;

/// <summary>
/// The autostart entry of the program under the Windows "Run" key, for all users when running as
/// administrator and for the current user otherwise.
/// </summary>
public static class StartupRegistry
{
	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

	private const string EntryName = "Allanex";

	public static bool IsRunningAsAdministrator()
	{
		return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
	}

	public static void AddLocalMachineRunEntry()
	{
		SetRunEntry(Registry.LocalMachine);
	}

	public static void AddCurrentUserRunEntry()
	{
		SetRunEntry(Registry.CurrentUser);
	}

	public static void RemoveLocalMachineRunEntry()
	{
		RemoveRunEntry(Registry.LocalMachine);
	}

	public static void RemoveCurrentUserRunEntry()
	{
		RemoveRunEntry(Registry.CurrentUser);
	}

	public static bool IsAutoStartEnabled()
	{
		return HasRunEntry(Registry.CurrentUser) || HasRunEntry(Registry.LocalMachine);
	}

	private static void SetRunEntry(RegistryKey root)
	{
		using (RegistryKey key = root.CreateSubKey(RunKey))
		{
			key.SetValue(EntryName, "\"" + System.Reflection.Assembly.GetEntryAssembly().Location + "\"");
		}
	}

	private static void RemoveRunEntry(RegistryKey root)
	{
		using (RegistryKey key = root.OpenSubKey(RunKey, true))
		{
			if (key != null)
				key.DeleteValue(EntryName, false);
		}
	}

	private static bool HasRunEntry(RegistryKey root)
	{
		using (RegistryKey key = root.OpenSubKey(RunKey))
		{
			return key != null && key.GetValue(EntryName) != null;
		}
	}
}

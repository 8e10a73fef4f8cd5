using System;
using System.Collections.Generic;
using System.IO;

namespace AllanexBackend
{
	/// <summary>
	/// The program's activity log: messages are kept in memory with their time and appended to the
	/// log file in the data folder on WriteToDisk.
	/// </summary>
	public static class AllanexProtocol
	{
		private static readonly List<string> lines = new List<string>();

		public static bool hasErrors;

		public static void Add(string message)
		{
			lock (lines)
				lines.Add(DateTime.Now.ToString("s") + " " + message);
		}

		public static void WriteToDisk()
		{
			lock (lines)
			{
				Directory.CreateDirectory(Shell.MainWindow2.DataFolder);
				File.AppendAllLines(Path.Combine(Shell.MainWindow2.DataFolder, "AllanexProtocol.log"), lines);
				lines.Clear();
			}
		}
	}
}

/*
 * Appends text to dongle.messages.txt in Settings.MessageLogsPath, one local-timestamped line per
 * '\n'-separated part, creating folder and file when needed; an empty path writes nothing.
 */
using System;
using System.IO;

namespace TempReportCore
{
public static class TextLog
{
	private static object Locker = new object();
	public static void Write(string lines)
	{
		try
		{
			if (string.IsNullOrEmpty(Settings.MessageLogsPath)) return;
		

			// The lock serializes writers within this process; any I/O error is swallowed by the
			// outer catch.
			lock (Locker)
			{
				var path = Path.Combine(Settings.MessageLogsPath, "dongle.messages.txt");

				if (!File.Exists(path))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					using (File.Create(path)) ;
				}

				using (var w = File.AppendText(path))
				{
					foreach (var line in lines.Split('\n'))
						w.WriteLine($"{ DateTime.Now:dd.MM.yyyy HH:mm:ss.fff}" + " " + line);

					w.Flush();
					w.Close();
				}
			}
		}
		catch (Exception)
		{
		}

	}
}
}

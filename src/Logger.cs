/*
 * Appends timestamped lines to one log file and ignores any I/O failure. The exception overload
 * prefixes the message, appends the exception's type name and message when one is given, and hands
 * the combined text to the plain overload.
 */
using System;
using System.IO;
using App.Resources;

namespace Launcher;

/// <summary>
/// Appends timestamped lines to a log file under the local application data folder.
/// </summary>
internal static class Logger
{
    public static readonly string LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString32());

    public static readonly string LogFilePath = Path.Combine(LogDirectory, StringTable.GetString44());

    public static void Log(string msg)
    {
        try
        {
            // Called on every write, so the folder is recreated if it was removed; an existing
            // folder is left as is.
            Directory.CreateDirectory(LogDirectory);
            string line = StringTable.GetString118() + DateTime.Now.ToString(StringTable.GetString119()) + StringTable.GetString120() + msg + Environment.NewLine;
            File.AppendAllText(LogFilePath, line);
        }
        catch
        {
            // intentionally swallowed: logging never throws
        }
    }

    public static void Log(string msg, Exception? ex = null) =>
        Log(StringTable.GetString121() + msg + (ex == null ? StringTable.GetString27() : StringTable.GetString122() + ex.GetType().Name + StringTable.GetString123() + ex.Message));
}

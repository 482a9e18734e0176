/*
 * Appends one line per call (local time, level, message) to BaseTemplate.log beside the
 * executable. A single lock keeps lines from several threads whole and in order.
 */
using System.Text;

namespace BaseTemplate.Core;

public static class Log
{
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppInfo.Name + ".log");
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    private static void Write(string level, string message)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        lock (Gate) File.AppendAllText(FilePath, line, Utf8);
    }
}

namespace Obremex.Core;

/// <summary>
/// The till's own diary, in the data folder. Settings > Sync shows its tail, so a support call can read what
/// happened without hunting for files.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    private static string File => Path.Combine(AppPaths.DataDir, "obremex.log");

    /// <summary>Appends one time-stamped line. Never throws: a log that can't be written must not stop a sale.</summary>
    public static void Write(string text)
    {
        try
        {
            lock (Gate)
                System.IO.File.AppendAllText(File, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
        }
        catch (Exception) { }
    }

    /// <summary>The last lines of the log as one text, or an empty text when there is none.</summary>
    public static string Tail(int lines)
    {
        try
        {
            lock (Gate)
                return System.IO.File.Exists(File)
                    ? string.Join(Environment.NewLine, System.IO.File.ReadLines(File).TakeLast(lines))
                    : "";
        }
        catch (Exception e) { return "The log can't be read: " + e.Message; }
    }
}

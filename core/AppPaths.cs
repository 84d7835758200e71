namespace Obremex.Core;

/// <summary>
/// Where the till keeps its data: settings, database and log. One folder for every Windows account on the
/// PC, so a till set up by one person works for the next.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// %ProgramData%\Obremex, or the folder named by OBREMEX_DATA (tests, runs off Windows). Read on every
    /// call so the folder can be pointed elsewhere before the first file is touched.
    /// </summary>
    public static string DataDir
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("OBREMEX_DATA");
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obremex");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>The data files that exist but this Windows account can't open for writing.</summary>
    public static List<string> ReadOnlyFiles()
    {
        var list = new List<string>();
        foreach (var file in Directory.EnumerateFiles(DataDir))
        {
            try
            {
                using var _ = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            }
            catch (UnauthorizedAccessException) { list.Add(file); }
            // A file held open by another program is not a permission problem.
            catch (IOException) { }
        }
        return list;
    }
}

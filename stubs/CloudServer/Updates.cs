// Stand-in for the till's cloud service (the real one can't be had here): offers the newest update package found in
// a folder it is given (--Updates <folder>), with the version read from the file name (Obremex-1.2.3.zip).
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CloudServer;

public sealed partial class Updates(string? folder)
{
    [GeneratedRegex(@"(\d+\.\d+(?:\.\d+){0,2})\.zip$")]
    private static partial Regex VersionInName();

    /// <summary>{version, url, sha256} of the newest package, or 204 when there is none.</summary>
    public IResult Newest(HttpRequest request)
    {
        var newest = (folder != null && Directory.Exists(folder) ? Directory.GetFiles(folder, "*.zip") : [])
            .Select(f => (File: f, Match: VersionInName().Match(Path.GetFileName(f))))
            .Where(x => x.Match.Success)
            .OrderByDescending(x => Version.Parse(x.Match.Groups[1].Value)).FirstOrDefault();
        if (newest.File == null) return Results.NoContent();
        using var stream = File.OpenRead(newest.File);
        return Results.Json(new
        {
            version = newest.Match.Groups[1].Value,
            url = $"{request.Scheme}://{request.Host}/api/pos/update/package/{Uri.EscapeDataString(Path.GetFileName(newest.File))}",
            sha256 = Convert.ToHexString(SHA256.HashData(stream)),
        });
    }

    public IResult Package(string name)
    {
        var file = folder == null ? null : Path.Combine(folder, Path.GetFileName(name));
        return file != null && File.Exists(file) ? Results.File(file, "application/zip") : Store.Fail(404, "There is no such update package.");
    }
}

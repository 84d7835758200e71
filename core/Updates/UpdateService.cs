using System.IO.Compression;
using System.Security.Cryptography;
using Obremex.Core.Sync;

namespace Obremex.Core.Updates;

/// <summary>A newer version of the till that the cloud service offers: its package and the package's SHA-256.</summary>
public sealed record AppUpdate(Version Version, string Url, string Sha256);

/// <summary>
/// Finds, downloads and checks updates; the till's Updater asks the cashier and runs the installer. Downloads
/// live in the data folder's "updates" folder, one zip and one unpacked folder per version.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>The running till's version, set by the till at start-up.</summary>
    public static Version Current { get; set; } = new(0, 0, 0);

    /// <summary>The newer version on offer, or null.</summary>
    public static AppUpdate? Available { get; private set; }

    /// <summary>When the cloud last answered an update check.</summary>
    public static DateTime? LastCheck { get; private set; }

    /// <summary>Raised after each check, so the screens show what is on offer.</summary>
    public static event Action? Changed;

    private static string Folder => Path.Combine(AppPaths.DataDir, "updates");

    /// <summary>1.2 and 1.2.0.0 are the same version; Version alone would call the second newer.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Asks the cloud for the newest version. Never throws: a failed check is logged and tried again later.</summary>
    public static async Task CheckAsync()
    {
        try
        {
            var answer = await SyncService.SendAsync(HttpMethod.Get, "/api/pos/update");
            Available = Version.TryParse(J.Str(answer, "version"), out var version) && Full(version) > Full(Current)
                && J.Str(answer, "url") is { } url && J.Str(answer, "sha256") is { } sha
                    ? new AppUpdate(Full(version), url, sha) : null;
            LastCheck = DateTime.Now;
        }
        catch (Exception e) { Log.Write("update check failed: " + e.Message); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Downloads the package, reporting progress as a fraction, checks its SHA-256 and unpacks it. Returns the
    /// folder that holds Install-Obremex.ps1. Throws, with "checksum" in the message, when the bytes don't match.
    /// </summary>
    public static async Task<string> DownloadAsync(AppUpdate update, IProgress<double>? progress = null)
    {
        Directory.CreateDirectory(Folder);
        var name = "Obremex-" + update.Version;
        var zip = Path.Combine(Folder, name + ".zip");
        var cloud = new Uri(AppSettings.Current.CloudUrl!.TrimEnd('/') + "/");
        using (var request = SyncService.Signed(HttpMethod.Get, new Uri(cloud, update.Url).ToString()))
        using (var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var from = await response.Content.ReadAsStreamAsync();
            await using var to = File.Create(zip);
            var buffer = new byte[81920];
            long done = 0;
            for (int n; (n = await from.ReadAsync(buffer)) > 0;)
            {
                await to.WriteAsync(buffer.AsMemory(0, n));
                done += n;
                if (total > 0) progress?.Report((double)done / total);
            }
        }

        await using (var file = File.OpenRead(zip))
            if (!Convert.ToHexString(await SHA256.HashDataAsync(file)).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                file.Close();
                File.Delete(zip);
                throw new InvalidOperationException("The update failed its checksum check, so it was not installed - try again later.");
            }

        var dir = Path.Combine(Folder, name);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        ZipFile.ExtractToDirectory(zip, dir);
        var script = Directory.GetFiles(dir, "Install-Obremex.ps1", SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new InvalidOperationException("The update package has no installer in it - it was not installed.");
        progress?.Report(1);
        return Path.GetDirectoryName(script)!;
    }

    /// <summary>Removes downloads of versions no newer than the one running.</summary>
    public static void CleanUp()
    {
        if (!Directory.Exists(Folder)) return;
        foreach (var entry in Directory.EnumerateFileSystemEntries(Folder))
        {
            var name = Path.GetFileName(entry);
            if (name.EndsWith(".zip")) name = name[..^4];
            if (!name.StartsWith("Obremex-") || !Version.TryParse(name["Obremex-".Length..], out var v) || Full(v) > Full(Current)) continue;
            try
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                else File.Delete(entry);
            }
            catch (IOException e) { Log.Write("update clean-up: " + e.Message); }
        }
    }
}

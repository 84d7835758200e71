/*
 * Tests the update flow against a Cloud fixture: each test writes zipped builds into a shared
 * temporary folder, then calls the static UpdateService to check for, download and clean up an
 * update. Because UpdateService keeps its state in static members, every test first resets the
 * current version and empties the package folder. The tests cover three cases: the newest newer
 * build is offered, a package with a wrong hash is refused, and builds that are not newer are
 * ignored.
 */
using System.IO.Compression;
using Obremex.Core.Updates;

namespace Obremex.Core.Tests;

public class UpdateTests : IAsyncLifetime
{
    /// <summary>
    /// Static, so every test instance shares one folder; InitializeAsync clears it so packages
    /// written by one test are not seen by the next.
    /// </summary>
    private static readonly string Packages = Directory.CreateTempSubdirectory("obremex-packages").FullName;
    private readonly Cloud _cloud = new("--Updates", Packages);

    public async Task InitializeAsync()
    {
        foreach (var f in Directory.GetFiles(Packages)) File.Delete(f);
        await _cloud.InitializeAsync();
        await _cloud.SetUpTillAsync();
        UpdateService.Current = new Version(1, 0, 0, 0);
    }

    public Task DisposeAsync() => _cloud.DisposeAsync();

    /// <summary>A zipped build: the till's files with the installer in tools/.</summary>
    private static void Package(string version)
    {
        using var zip = ZipFile.Open(Path.Combine(Packages, $"Obremex-{version}.zip"), ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry("tools/Install-Obremex.ps1").Open())) w.Write("param([switch]$Quiet)");
        using (var w = new StreamWriter(zip.CreateEntry("Obremex.Pos.dll").Open())) w.Write(new string('x', 200_000));
    }

    [Fact]
    public async Task A_newer_version_is_offered_downloaded_and_cleaned_up_once_running()
    {
        Package("1.0.5");
        Package("1.2.0");
        var changed = 0;
        Action count = () => changed++;
        // Changed is a static event, so the handler is removed in finally even if the check
        // throws.
        UpdateService.Changed += count;
        try { await UpdateService.CheckAsync(); }
        finally { UpdateService.Changed -= count; }

        Assert.Equal(1, changed);
        Assert.NotNull(UpdateService.LastCheck);
        var update = UpdateService.Available!;
        Assert.Equal("1.2.0", update.Version.ToString(3));

        var fractions = new List<double>();
        var folder = await UpdateService.DownloadAsync(update, new SyncProgress(fractions));
        Assert.True(File.Exists(Path.Combine(folder, "Install-Obremex.ps1")));
        // The returned folder is tools/, where the installer sits; the build's files are one level
        // up.
        Assert.True(File.Exists(Path.Combine(folder, "..", "Obremex.Pos.dll")));
        Assert.Equal(1.0, fractions[^1]);

        UpdateService.Current = update.Version;
        UpdateService.CleanUp();
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task A_package_that_does_not_match_its_checksum_is_refused()
    {
        Package("2.0.0");
        await UpdateService.CheckAsync();
        // The with-expression copies the offered record and changes only Sha256, which no longer
        // matches the zip's real hash.
        var tampered = UpdateService.Available! with { Sha256 = new string('0', 64) };
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.DownloadAsync(tampered));
        Assert.Contains("checksum", e.Message);
    }

    [Fact]
    public async Task No_version_is_offered_unless_it_is_newer()
    {
        await UpdateService.CheckAsync();
        Assert.Null(UpdateService.Available);
        Assert.NotNull(UpdateService.LastCheck);

        Package("1.0");
        await UpdateService.CheckAsync();
        Assert.Null(UpdateService.Available);
    }

    /// <summary>Records progress as it is reported, without Progress&lt;T&gt;'s posting to another thread.</summary>
    private sealed class SyncProgress(List<double> into) : IProgress<double>
    {
        /// <summary>
        /// Adds each value on the calling thread, so the list is complete as soon as DownloadAsync
        /// returns.
        /// </summary>
        public void Report(double value) => into.Add(value);
    }
}

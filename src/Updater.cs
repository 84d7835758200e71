using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using Obremex.Core;
using Obremex.Core.Updates;

namespace Obremex.Pos;

/// <summary>
/// Updates from inside the till - checks quietly while it runs and installs on the cashier's go-ahead.
/// The download comes first, then the cashier is asked before the install closes the till - never a
/// surprise restart mid-sale.
/// </summary>
public static class Updater
{
    /// <summary>Check every hour while the till is open.</summary>
    private static readonly DispatcherTimer Timer = new() { Interval = TimeSpan.FromHours(1) };

    /// <summary>
    /// _readyDir and _readyFor are set together, only after a download succeeds.
    /// </summary>
    private static string? _readyDir;
    private static Version? _readyFor;

    /// <summary>The download state to show, e.g. "Downloading TorriLix 1.2.3… 24%".</summary>
    public static string? Progress { get; private set; }
    public static bool Busy { get; private set; }

    /// <summary>Fires when availability or downloading state changes.</summary>
    public static event Action? Changed;

    public static void Start()
    {
        // A second Start would add duplicate Changed and Tick handlers.
        if (Timer.IsEnabled) return;

        // Without an assembly version 0.0.0 is used, so any offered update counts as newer.
        UpdateService.Current = typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0);
        UpdateService.CleanUp();
        UpdateService.Changed += () => Changed?.Invoke();
        Timer.Tick += async (_, _) => await UpdateService.CheckAsync();
        Timer.Start();

        // First check soon after start-up - the till is useful immediately, the update can wait a beat.
        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // Stopped on its first tick, so it fires only once.
        first.Tick += async (_, _) => { first.Stop(); await UpdateService.CheckAsync(); };
        first.Start();
    }

    /// <summary>Downloads if needed, then asks to install now. Logs and messages instead of throwing - a
    /// failed update must never take the till down.</summary>
    public static async void Run(System.Windows.Window owner)
    {
        var update = UpdateService.Available;
        // Busy stops a second click from starting a parallel download.
        if (update is null || Busy) return;

        // A version already downloaded skips straight to asking, so "Later" costs no second
        // download.
        if (_readyFor != update.Version)
        {
            Busy = true;
            Progress = $"Downloading TorriLix {update.Version.ToString(3)}…";
            Changed?.Invoke();
            try
            {
                var percent = new Progress<double>(f =>
                {
                    Progress = $"Downloading TorriLix {update.Version.ToString(3)}… {f:P0}";
                    Changed?.Invoke();
                });
                _readyDir = await UpdateService.DownloadAsync(update, percent);
                // Set only after DownloadAsync returns; a failed download leaves the old ready
                // state.
                _readyFor = update.Version;
            }
            catch (Exception ex)
            {
                Log.Write("update download failed: " + ex.Message);
                Dialogs.Alert(owner, "Update not downloaded",
                             ex.Message.Contains("checksum")
                                 ? ex.Message
                                 : "The download didn't finish - check the internet and try again.");
                return;
            }
            finally
            {
                // Runs on return too, so the progress text always clears.
                Busy = false;
                Progress = null;
                Changed?.Invoke();
            }
        }

        Install(owner, update);
    }

    private static void Install(System.Windows.Window owner, AppUpdate update)
    {
        if (!Dialogs.Confirm(owner, "Install the update?",
                             $"TorriLix {update.Version.ToString(3)} is ready. The till closes for about a minute and opens again by itself - open tabs and sales are kept.\n\nWindows will ask for administrator permission.",
                             "Install now", "Later"))
            return;

        // Non-null here because Install is reached only after a download set _readyDir.
        var script = Path.Combine(_readyDir!, "Install-Obremex.ps1");
        try
        {
            // Elevate, then close the till right away.
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\" -Quiet")
            { UseShellExecute = true, Verb = "runas" });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Dialogs.Alert(owner, "Not installed",
                          "The update needs administrator permission - choose Yes when Windows asks (a supervisor may need to type the PC's admin password).");
            return;
        }

        Log.Write($"installing update {update.Version.ToString(3)} - closing");
        // Reached only once the elevated installer has started; declining UAC keeps the till open.
        Stations.ExitApp();
    }
}

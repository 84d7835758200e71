/*
 * Starts the point-of-sale app as a single instance per machine, holding a named mutex from
 * startup until exit. It logs UI, domain and task crashes, repairs data-folder write rights, and
 * initializes the database. It then starts stations, sync and updates, or shows setup first when
 * setup is not complete.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Sync;

namespace Obremex.Pos;

public partial class App : Application
{
    static Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The Global\ prefix makes the mutex machine-wide across user sessions; created is false
        // when another process already holds it.
        _single = new Mutex(true, "Global\\TorriLix", out bool created);
        if (!created)
        {
            _single.Dispose();
            _single = null;
            MessageBox.Show("TorriLix is already running on this PC.", "TorriLix",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // UI-thread errors can be handled and the app kept alive; domain-level ones can only be
        // logged.
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
            Log.Write("CRASH " + a.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, a) =>
        { Log.Write("task error " + a.Exception.GetBaseException().Message); a.SetObserved(); };

        // Write rights are repaired before Db.Init touches the data.
        FixDataPermissions();

        Db.Init();
        // Returns before Launch, so stations, sync and updates do not start from here while setup
        // is incomplete.
        if (!AppSettings.Current.SetupComplete)
        { new SetupWindow().Show(); return; }

        Launch();
    }

    /// <summary>Open every station's window, start syncing, and arm updates.</summary>
    public static void Launch()
    {
        Stations.OpenAll();
        SyncService.StartBackground();
        Updater.Start();
    }

    /// <summary>
    /// If data files are read-only for this Windows account, offer to grant the local
    /// Users group modify rights on the data folder through an elevated icacls, then
    /// check again.
    /// </summary>
    static void FixDataPermissions()
    {
        var ro = AppPaths.ReadOnlyFiles();
        if (ro.Count == 0) return;
        Log.Write("read-only data files: " + string.Join(", ", ro.Select(Path.GetFileName)));
        if (MessageBox.Show(
                "TorriLix can't save to its data on this Windows account "
              + "(it was set up by an administrator).\n\nFix it now? Windows will ask "
              + "for administrator permission once. Nothing is lost.", "TorriLix",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Verb runas needs UseShellExecute; declining the elevation prompt throws Win32Exception,
        // which returns without re-checking. (OI)(CI) makes the grant inherit to files and
        // subfolders.
        try
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("icacls.exe",
                $"\"{AppPaths.DataDir}\" /grant *S-1-5-32-545:(OI)(CI)M /T /Q")
            { UseShellExecute = true, Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
            // p can be null; the wait is capped at 30 seconds, after which the files are checked
            // regardless.
            p?.WaitForExit(30000);
        }
        catch (System.ComponentModel.Win32Exception) { return; }

        ro = AppPaths.ReadOnlyFiles();
        Log.Write(ro.Count == 0 ? "data permissions fixed" : "data still read-only after icacls");
        if (ro.Count > 0)
            MessageBox.Show("Still can't save. Ask the person who installed it to run "
                + "Install-Obremex.ps1 again.", "TorriLix", MessageBoxButton.OK,
                MessageBoxImage.Warning);
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Write("UI error " + e.Exception);
        MessageBox.Show(e.Exception.Message, "TorriLix", MessageBoxButton.OK,
            MessageBoxImage.Warning);
        // Marking it handled stops WPF from terminating the app.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SyncService.StopBackground();
        // Null when this process never owned the mutex, so a duplicate launch skips the release.
        _single?.ReleaseMutex();
        base.OnExit(e);
    }
}

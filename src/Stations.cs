using System.Linq;
using System.Windows;
using Obremex.Core;

namespace Obremex.Pos;

/// <summary>
/// Opening the till's screens. With the two-screen layout the till gets a cashier station on the primary
/// monitor and a waiter station on the other, each in its own window.
/// </summary>
public static class Stations
{
    /// <summary>
    /// Windows remove themselves on Closed, so this lists only stations still open.
    /// </summary>
    private static readonly System.Collections.Generic.List<StationWindow> Open = new();

    /// <summary>How many screens the till computer has.</summary>
    public static int ScreenCount => System.Windows.Forms.Screen.AllScreens.Length;

    /// <summary>Opens the stations - called at start-up and again when a restart is asked for.</summary>
    public static void OpenAll()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        // First throws if no screen reports Primary; Windows normally always has one.
        var first = screens.First(s => s.Primary);
        var dual = AppSettings.Current.StationLayout == "dual";

        if (dual && screens.Length >= 2)
        {
            Show(StationRole.Cashier, first);
            // With three or more screens, the waiter station goes to the first non-primary one
            // listed.
            Show(StationRole.Waiter, screens.First(s => !s.Primary));
        }
        else
        {
            if (dual) Log.Write("dual layout chosen but only one screen found - opening one station");
            Show(StationRole.Main, first);
        }
    }

    /// <summary>Closes the open stations and opens them again.</summary>
    public static void Restart()
    {
        // A copy is iterated because each close fires Closed, which removes from Open.
        foreach (var w in Open.ToList()) w.CloseForRestart();
        // Clears anything a close left behind before new stations are added.
        Open.Clear();
        OpenAll();
    }

    /// <summary>Closes everything because the updater is about to put new files in place.</summary>
    public static void ExitApp()
    {
        foreach (var w in Open.ToList()) w.CloseForRestart();
        Application.Current.Shutdown();
    }

    private static void Show(StationRole role, System.Windows.Forms.Screen screen)
    {
        var window = new StationWindow(role);
        Place(window, screen);

        Open.Add(window);
        // Keeps Open in step when a station is closed by other means than Restart.
        window.Closed += (_, _) => Open.Remove(window);
        window.Show();
        // Maximised after Show so it maximises on the screen chosen in Place.
        window.WindowState = WindowState.Maximized;
    }

    private static void Place(Window window, System.Windows.Forms.Screen screen)
    {
        // Screen works in pixels, WPF in DIPs - the primary screen's ratio converts between them.
        var scale = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / SystemParameters.PrimaryScreenWidth;
        // Guards against a zero or negative ratio.
        if (scale <= 0) scale = 1;

        // Set the position BEFORE showing - with WindowState.Maximized the window takes whatever size and
        // place it is handed at that moment, and a second screen with no size of its own lands wherever
        // WPF guesses (on top of the first one). So the window is placed and sized first, then maximised.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // The 20-DIP inset keeps the restored window visibly inside its screen.
        window.Left = screen.WorkingArea.Left / scale + 20;
        window.Top = screen.WorkingArea.Top / scale + 20;
        // Never below 800×600 DIPs, even on a small working area.
        window.Width = Math.Max(800, screen.WorkingArea.Width / scale - 40);
        window.Height = Math.Max(600, screen.WorkingArea.Height / scale - 40);
    }
}

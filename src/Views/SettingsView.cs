/*
 * Shows a settings screen inside a station window, split into five sections that the user picks
 * from chips in a top bar. Each chip stores its section key and redraws both the bar and the body.
 * Build empties the body and dispatches on that key. Each section method appends cards through
 * Section, reads the shared AppSettings.Current and saves right after each change. Most actions
 * call Build again so the screen shows the new state. Screen layout changes and resets are checked
 * against the signed-in user's management role, and they end by restarting the stations or
 * replacing the windows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Licensing;
using Obremex.Core.Sync;
using Obremex.Core.Updates;

namespace Obremex.Pos.Views;

public sealed class SettingsView : UserControl
{
    /// <summary>
    /// Owning station window, used as the parent for every dialog, as the source of the current
    /// user, and for the licence banner, update and exit calls.
    /// </summary>
    private readonly StationWindow _w;
    /// <summary>
    /// Emptied and refilled on every Build, and Section cards are appended in call order, so the
    /// order of Section calls is the order on screen.
    /// </summary>
    private readonly StackPanel _body = new();
    /// <summary>
    /// Current section key; Build sends any value other than the four named keys to This PC, which
    /// is how the "pc" chip reaches it.
    /// </summary>
    private string _section;

    public SettingsView(StationWindow w, string section = "printer")
    {
        _w = w; _section = section;

        var root = new DockPanel { Margin = new Thickness(24) };
        var nav = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(nav, Dock.Top);
        root.Children.Add(nav);
        root.Children.Add(Ui.Scroll(_body));
        Content = root;

        // A local function so that the chip handlers can call it again; the highlighted chip only
        // moves because the bar is rebuilt, since each chip's selected state is fixed when the
        // chip is created.
        void BuildNav()
        {
            nav.Children.Clear();
            nav.Children.Add(Ui.Text("Settings", 26, FontWeights.Bold, "Teal900", new Thickness(0, 0, 24, 0)));
            var sections = new[] { ("printer", "Printer"), ("screens", "Screens"), ("sync", "Sync"), ("licence", "Licence"), ("pc", "This PC") };
            foreach (var (key, label) in sections)
                nav.Children.Add(Ui.Chip(label, _section == key, (_, _) => { _section = key; BuildNav(); Build(); }));
        }
        BuildNav();
        Build();
    }

    /// <summary>
    /// A null current user counts as not management, because the `== true` comparison turns null
    /// into false.
    /// </summary>
    private bool IsManagement => _w.CurrentUser?.IsManagement == true;

    /// <summary>
    /// Every child control is discarded and recreated here, so handlers hold settings and values
    /// rather than controls, and anything not saved to settings is lost on a rebuild.
    /// </summary>
    private void Build()
    {
        _body.Children.Clear();
        switch (_section)
        {
            case "printer": Printer(); break;
            case "screens": Screens(); break;
            case "sync": SyncSection(); break;
            case "licence": Licence(); break;
            default: ThisPc(); break;
        }
    }

    /// <summary>
    /// The card is attached to the body before it returns; callers fill the returned inner panel.
    /// With a null hint only the title line is added.
    /// </summary>
    private StackPanel Section(string title, string? hint = null)
    {
        var s = new StackPanel();
        s.Children.Add(Ui.Text(title, 20, FontWeights.Bold, "Teal900", new Thickness(0, 0, 0, 4)));
        if (hint != null) s.Children.Add(Ui.Text(hint, 15, color: "Muted", margin: new Thickness(0, 0, 0, 12)));
        _body.Children.Add(Ui.Card(s, new Thickness(0, 0, 0, 14)));
        return s;
    }

    /// <summary>
    /// The handlers are attached after IsChecked is set, so setting the starting value does not
    /// call set.
    /// </summary>
    private static CheckBox Check(string text, bool value, Action<bool> set)
    {
        var cb = new CheckBox { Content = text, IsChecked = value, FontSize = 17, Margin = new Thickness(0, 6, 0, 6),
                                VerticalContentAlignment = VerticalAlignment.Center };
        cb.Checked += (_, _) => set(true);
        cb.Unchecked += (_, _) => set(false);
        return cb;
    }

    private void Printer()
    {
        var s = AppSettings.Current;
        var printerSection = Section("Receipt printer",
            "Bills and receipts print straight to this printer - no print dialog. For the Xprinter 80mm, choose it below (or install it first).");

        // The printer list is read again on each Build, which is why "Refresh list" only calls
        // Build.
        var printers = RawPrinter.Installed();
        var listRow = new WrapPanel();
        if (printers.Count == 0)
            listRow.Children.Add(Ui.Text("No printers installed on this PC yet.", 16, color: "Coral"));
        foreach (var name in printers)
            listRow.Children.Add(Ui.Chip(name, s.PrinterName == name, (_, _) => { s.PrinterName = name; s.Save(); Build(); }));
        printerSection.Children.Add(listRow);

        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(Dialogs.Btn("Test print", "BtnDark", (_, _) =>
        {
            // Nothing is sent until a printer is chosen.
            if (s.PrinterName == null) { Dialogs.Alert(_w, "Choose a printer", "Pick the receipt printer above first."); return; }
            // A null result means success; otherwise the returned text becomes the alert message.
            var err = PrintService.Test(s.PrinterName, s.PaperChars);
            Dialogs.Alert(_w, err == null ? "Sent to the printer" : "Not printed",
                err ?? "A test page should come out now. If nothing prints, check the printer is on and has paper, or use Install receipt printer.");
        }));
        actions.Children.Add(Dialogs.Btn("Install receipt printer…", "BtnPrimary", (_, _) =>
        {
            var err = PrintService.RunInstaller();
            Dialogs.Alert(_w, err == null ? "Printer installer" : "Not started",
                err ?? "Windows will ask for permission - choose Yes. Plug the Xprinter in by USB (or have its IP address ready), follow the steps in the blue window, then come back here, tap the new \"Obremex Receipt\" printer and Test print.");
            // Rebuilds so that the printer list is read again; a printer added after this shows up
            // through Refresh list.
            Build();
        }));
        actions.Children.Add(Dialogs.Btn("Open cash drawer", "Btn", (_, _) =>
        {
            var err = PrintService.OpenDrawer();
            // A success is silent; only an error message is shown.
            if (err != null) Dialogs.Alert(_w, "Drawer", err);
        }));
        actions.Children.Add(Dialogs.Btn("Refresh list", "Btn", (_, _) => Build()));
        printerSection.Children.Add(actions);

        var paperSection = Section("Paper");
        var paper = new WrapPanel();
        // PaperChars holds a width in characters. Any value other than 48 or 32 leaves both chips
        // unselected.
        paper.Children.Add(Ui.Chip("80 mm (48 characters)", s.PaperChars == 48, (_, _) => { s.PaperChars = 48; s.Save(); Build(); }));
        paper.Children.Add(Ui.Chip("58 mm (32 characters)", s.PaperChars == 32, (_, _) => { s.PaperChars = 32; s.Save(); Build(); }));
        paperSection.Children.Add(paper);
        paperSection.Children.Add(Check("Show the bill / receipt on screen before printing", s.PreviewBeforePrint, v => { s.PreviewBeforePrint = v; s.Save(); }));
        paperSection.Children.Add(Check("Print the receipt when a tab is closed", s.AutoPrintOnClose, v => { s.AutoPrintOnClose = v; s.Save(); }));
        paperSection.Children.Add(Check("Open the cash drawer on cash sales (drawer plugged into the printer)", s.OpenDrawerOnCash, v => { s.OpenDrawerOnCash = v; s.Save(); }));
        // Shown as ticked for any BillCopies above 1. Toggling writes only 2 or 1, so a stored 3
        // becomes 1 when the box is unticked.
        paperSection.Children.Add(Check("Print two copies of each bill", s.BillCopies > 1, v => { s.BillCopies = v ? 2 : 1; s.Save(); }));
    }

    private void Screens()
    {
        var s = AppSettings.Current;
        // Used both for the pluralised hint and for the one-screen warning below.
        var count = Stations.ScreenCount;
        var sec = Section("Screens",
            $"This PC has {count} screen{(count == 1 ? "" : "s")}. On a two-sided POS, the cashier works on the main screen and waiters on the other - each side signs in separately and both see the same tabs instantly.");

        var layout = new WrapPanel();
        // Any layout other than "dual", including null, counts as the single-screen layout.
        layout.Children.Add(Ui.Chip("One screen - one station does everything", s.StationLayout != "dual", (_, _) => SetLayout("single")));
        layout.Children.Add(Ui.Chip("Two-sided POS - cashier + waiter stations", s.StationLayout == "dual", (_, _) => SetLayout("dual")));
        sec.Children.Add(layout);

        if (s.StationLayout == "dual" && count < 2)
            sec.Children.Add(Ui.Text("Only one screen is connected right now - the waiter station opens once the second screen is detected (restart the app).", 15, color: "Coral"));

        // Only a notice; the chips stay clickable, and SetLayout enforces the rule.
        if (!IsManagement)
            sec.Children.Add(Ui.Text("Only a supervisor or manager can change this.", 14, color: "Muted", margin: new Thickness(0, 8, 0, 0)));
    }

    private void SetLayout(string layout)
    {
        // Rebuilds after refusing so that the chips show the saved layout again.
        if (!IsManagement) { Dialogs.Alert(_w, "Not allowed", "Ask a supervisor or manager to change the screen layout."); Build(); return; }
        // Choosing the layout already in use does nothing, so no restart happens.
        if (AppSettings.Current.StationLayout == layout) return;
        AppSettings.Current.StationLayout = layout;
        AppSettings.Current.Save();
        // The layout is saved before Stations.Restart, so the new value is already stored when the
        // restart runs.
        Stations.Restart();
    }

    private void SyncSection()
    {
        var s = AppSettings.Current;
        // The backlog counts are read once per Build and only change on screen when the section is
        // redrawn.
        var (pending, failed) = Repo.SyncBacklog();
        var sec = Section("Sync", "Sales are saved on this PC first and sent to the cloud every few seconds when the internet is up - nothing is lost while offline.");

        sec.Children.Add(Ui.Text("Server: " + s.CloudUrl + "   ·   Business: " + s.TenantSlug, 15, color: "Muted"));
        // Only the time of day is shown, not the date.
        sec.Children.Add(Ui.Text(SyncService.LastSuccess != null
            ? "Last sync: " + SyncService.LastSuccess.Value.ToString("HH:mm:ss")
            : "Not synced yet since the app started", 16, FontWeights.SemiBold, margin: new Thickness(0, 8, 0, 0)));
        if (SyncService.LastError != null)
            sec.Children.Add(Ui.Text(SyncService.LastError, 15, color: "Coral"));
        sec.Children.Add(Ui.Text($"{pending} change(s) waiting to send · {failed} refused by the server", 16, margin: new Thickness(0, 4, 0, 10)));

        var row = new WrapPanel();
        row.Children.Add(Dialogs.Btn("Sync now", "BtnDark", async (_, _) =>
        {
            // Pushes without pulling reference data; the returned message is shown as it is.
            var msg = await SyncService.RunAsync(pullReference: false);
            Dialogs.Alert(_w, "Sync", msg);
            Build();
        }));
        row.Children.Add(Dialogs.Btn("Download staff & products again", "Btn", async (_, _) =>
        {
            var ok = await SyncService.PullReferenceAsync();
            Dialogs.Alert(_w, "Download", ok ? "Staff, products and licence are up to date." : "Couldn't download - check the internet connection.");
            Build();
        }));
        // Flips the stored flag rather than reading the chip, then saves and redraws.
        row.Children.Add(Ui.Chip("Sync automatically", s.AutoSync, (_, _) => { s.AutoSync = !s.AutoSync; s.Save(); Build(); }));
        sec.Children.Add(row);

        // The refused rows are listed in their own card only while the failed count is above zero.
        if (failed > 0)
        {
            var refusedSection = Section("Refused by the server", "Usually a product or staff member removed on the web. These are kept here and retried on every sync.");
            foreach (var (table, id, err) in Repo.FailedRows())
                refusedSection.Children.Add(Ui.Text($"{table} #{id}: {err}", 14, color: "Coral"));
        }

        var logSection = Section("Recent activity on this PC", null);
        // NoWrap together with horizontal scrolling keeps each log line on a single row.
        var box = new TextBox { Text = Log.Tail(60), IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12,
                                Height = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.NoWrap,
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        logSection.Children.Add(box);
    }

    private void Licence()
    {
        var st = LicenseService.Status();
        var sec = Section("Licence");
        // Unset and Paid get fixed text. Every other state uses Describe, and a null from it
        // becomes an empty line.
        var line = st.State switch
        {
            LicenseCore.State.Unset => "No licence date is set for this business - nothing is limited.",
            LicenseCore.State.Paid => $"Licensed until {LicenseService.Pretty(st.PaidUntil)} ({st.DaysLeft} days left).",
            _ => LicenseService.Describe(st) ?? ""
        };
        // The Danger colour follows BlocksSales, whatever the state text says.
        sec.Children.Add(Ui.Text(line, 18, FontWeights.SemiBold, st.BlocksSales ? "Danger" : "Teal900", new Thickness(0, 0, 0, 8)));
        sec.Children.Add(Ui.Text("When the paid period ends (plus a few days' grace) new sales stop on this PC - no new tabs and nothing added to open ones - until the licence is renewed. Open tabs can still be closed and paid. Renew: 0700 000 001 · 0700 000 002.", 15, color: "Muted", margin: new Thickness(0, 0, 0, 12)));

        var row = new WrapPanel();
        row.Children.Add(Dialogs.Btn("Check licence now", "BtnDark", async (_, _) =>
        {
            // A null result means success. The banner is updated before the alert so the window
            // already shows the new licence state.
            var err = await SyncService.RefreshLicenseAsync();
            _w.UpdateLicenseBanner();
            Dialogs.Alert(_w, "Licence", err ?? "Licence updated from the server.");
            Build();
        }));
        row.Children.Add(Dialogs.Btn("Enter unlock code…", "Btn", (_, _) =>
        {
            var code = Dialogs.Text(_w, "Unlock code", "", "The 12-character code from Obremex (e.g. K7QM-2XHA-9PLD) - for when this PC has no internet.");
            // A cancelled or blank entry returns without touching the licence.
            if (string.IsNullOrWhiteSpace(code)) return;
            // The code is passed on as typed; a null result means it was accepted.
            var err = LicenseService.UnlockWithCode(code);
            _w.UpdateLicenseBanner();
            Dialogs.Alert(_w, "Unlock code", err ?? "Unlocked.");
            Build();
        }));
        sec.Children.Add(row);
    }

    private void ThisPc()
    {
        var t = Repo.Tenant();
        var sec = Section("This PC");
        // With no tenant, both parts concatenate as empty strings, so the line reads " ()".
        sec.Children.Add(Ui.Text(t?.Name + " (" + t?.Slug + ")", 18, FontWeights.SemiBold));
        // The version shows three components, for example 1.4.2; if the version is missing, that
        // part is blank.
        sec.Children.Add(Ui.Text("TorriLix " + (typeof(App).Assembly.GetName().Version?.ToString(3) ?? "") + " · data in " + AppPaths.DataDir, 14, color: "Muted",
                                 margin: new Thickness(0, 4, 0, 12)));
        var upd = UpdateService.Available;
        var last = UpdateService.LastCheck;
        // An available update takes precedence over the last-check time; "Not checked" appears
        // only when neither is known.
        sec.Children.Add(Ui.Text(upd != null ? $"Version {upd.Version.ToString(3)} is available." :
                                 last != null ? $"Up to date (checked {last:HH:mm})." : "Not checked for updates yet.",
                                 15, FontWeights.SemiBold, upd != null ? "Teal700" : "Muted", new Thickness(0, -6, 0, 12)));
        var row = new WrapPanel();
        // The label and style follow the same update state, and Build is passed as a callback so
        // the section can be redrawn afterwards.
        row.Children.Add(Dialogs.Btn(upd != null ? "Update now" : "Check for updates", upd != null ? "BtnPrimary" : "Btn",
            (_, _) => _w.CheckForUpdate(() => Build())));
        row.Children.Add(Dialogs.Btn("Close TorriLix", "Btn", (_, _) => _w.AskToExit()));
        row.Children.Add(Dialogs.Btn("Reset this PC…", "BtnDanger", (_, _) => Reset()));
        sec.Children.Add(row);
    }

    private void Reset()
    {
        // Non-managers are stopped before any backlog read or confirmation.
        if (!IsManagement) { Dialogs.Alert(_w, "Not allowed", "Only a supervisor or manager can reset this PC."); return; }
        var (pending, failed) = Repo.SyncBacklog();
        // Pending and refused changes are warned about together; for example, 3 pending and 2
        // refused give "5 change(s)".
        var warn = pending + failed > 0
            ? $"\n\n{pending + failed} change(s) have NOT reached the cloud and will be lost." : "";
        if (!Dialogs.Confirm(_w, "Reset this PC?",
            "This removes the business, its tabs and the login from this PC, ready to pair again (e.g. with another business)." + warn,
            "Reset", "Cancel"))
            return;
        // A second approval after the confirmation; a null result means it was not granted, and
        // nothing is removed.
        if (Dialogs.Approve(_w, "Reset this PC") == null) return;

        // Background sync is stopped first so that it is not running while the database and
        // settings are deleted.
        SyncService.StopBackground();
        Db.DeleteAll();
        AppSettings.Reset();
        Log.Write("PC reset");

        // ToList takes a snapshot, because closing windows changes Application.Windows while it
        // would be enumerated.
        foreach (var old in Application.Current.Windows.OfType<StationWindow>().ToList())
            old.CloseForRestart();
        // Opens the setup window so the PC can be paired again.
        new SetupWindow().Show();
    }
}

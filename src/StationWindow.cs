using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Licensing;
using Obremex.Core.Updates;
using Obremex.Pos.Views;

namespace Obremex.Pos;

/// <summary>
/// One station's window: the sign-in screen first, then a bar to the till's screens. The banner on top carries
/// the licence warning and the update on offer. Any write to the data redraws the page shown, so both stations of
/// a two-screen till see the same tabs at once.
/// </summary>
public sealed class StationWindow : Window
{
    private readonly ContentControl _page = new();
    private readonly Border _bar;
    private readonly DockPanel _barContent = new();
    private readonly Border _licence, _update;
    private readonly TextBlock _licenceText = Ui.Text("", 16, FontWeights.SemiBold);
    private readonly TextBlock _updateText = Ui.Text("", 16, FontWeights.SemiBold, "Teal900");
    private readonly Button _install;
    /// <summary>Pages kept while someone is signed in, so they come back as they were left (and refreshed).</summary>
    private readonly Dictionary<string, UIElement> _kept = new();
    /// <summary>Counts page changes, so a page that moves on while it is built is not put back over its successor.</summary>
    private int _shown;
    private int _refreshQueued;
    private bool _closingQuietly;

    public StationRole Role { get; }

    public User? CurrentUser { get; private set; }

    /// <summary>The waiter station takes orders and prints bills; payment is taken on the others.</summary>
    public bool CanTakePayment => Role != StationRole.Waiter;

    public StationWindow(StationRole role)
    {
        Role = role;
        Title = role switch { StationRole.Cashier => "Cashier station", StationRole.Waiter => "Waiter station", _ => "Till" };
        Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF6, 0xF5));

        _licence = new Border { Background = Dialogs.Res("AmberSoft"), Padding = new Thickness(24, 10, 24, 10), Child = _licenceText };
        _install = Dialogs.Btn("Install", "BtnPrimary", (_, _) => Updater.Run(this));
        _install.Margin = new Thickness(16, 0, 0, 0);
        var update = new DockPanel();
        DockPanel.SetDock(_install, Dock.Right);
        update.Children.Add(_install);
        _updateText.VerticalAlignment = VerticalAlignment.Center;
        update.Children.Add(_updateText);
        _update = new Border { Background = Brushes.White, BorderBrush = Dialogs.Res("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(24, 6, 24, 6), Child = update };
        _bar = new Border { Background = Brushes.White, BorderBrush = Dialogs.Res("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 8, 16, 0), Child = _barContent, Visibility = Visibility.Collapsed };

        var root = new DockPanel();
        foreach (var top in new UIElement[] { _licence, _update, _bar })
        {
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
        }
        root.Children.Add(_page);
        Content = root;

        Repo.Changed += OnDataChanged;
        Updater.Changed += OnUpdateChanged;
        Closed += (_, _) => { Repo.Changed -= OnDataChanged; Updater.Changed -= OnUpdateChanged; };

        UpdateLicenseBanner();
        UpdateBanner();
        SignOut();
    }

    /// <summary>Someone signed in on this station: the bar for their role, then the open tabs.</summary>
    public void SignedIn(User user)
    {
        CurrentUser = user;
        _kept.Clear();
        Log.Write($"{user.Name} signed in ({Role})");

        _barContent.Children.Clear();
        var nav = new WrapPanel();
        void Add(string label, Action go, string style = "Btn") => nav.Children.Add(Dialogs.Btn(label, style, (_, _) => go()));
        Add("Tabs", ShowTabs);
        Add("Products", () => Show("products", () => new ProductsView(this)));
        Add("Stock", () => Show(null, () => new StockView(this)));
        Add("My sales", () => Show(null, () => new MySalesView(this)));
        if (user.CanSeeDashboard) Add("Dashboard", () => Show(null, () => new DashboardView(this)));
        Add("Settings", () => Show(null, () => new SettingsView(this)));
        Add("Sign out", SignOut, "BtnDark");
        DockPanel.SetDock(nav, Dock.Right);
        _barContent.Children.Add(nav);
        var who = Ui.Text($"{user.Name} · {user.RoleLabel}", 18, FontWeights.Bold, "Teal900");
        who.VerticalAlignment = VerticalAlignment.Center;
        who.Margin = new Thickness(8, 0, 16, 8);
        _barContent.Children.Add(who);
        _bar.Visibility = Visibility.Visible;

        UpdateLicenseBanner();
        ShowTabs();
    }

    private void SignOut()
    {
        if (CurrentUser != null) Log.Write($"{CurrentUser.Name} signed out ({Role})");
        CurrentUser = null;
        _kept.Clear();
        _bar.Visibility = Visibility.Collapsed;
        SetPage(new LoginView(this));
    }

    public void ShowTabs() => Show("tabs", () => new TabsView(this));

    public void OpenTab(long id)
    {
        var before = _shown;
        var page = new TabView(this, id);
        // A tab closed meanwhile (on the other station) sends its page back to the tabs while it is built.
        if (_shown == before) SetPage(page);
    }

    public void Pay(long id)
    {
        if (CanTakePayment) SetPage(new PayView(this, id));
    }

    /// <summary>Shows a page: a kept one again (refreshed), or a new one.</summary>
    private void Show(string? keep, Func<UIElement> make)
    {
        if (keep != null && _kept.TryGetValue(keep, out var kept))
        {
            SetPage(kept);
            (kept as IRefreshable)?.Refresh();
            return;
        }
        var before = _shown;
        var page = make();
        if (keep != null) _kept[keep] = page;
        if (_shown == before) SetPage(page);
    }

    private void SetPage(UIElement page)
    {
        _shown++;
        _page.Content = page;
    }

    /// <summary>
    /// True when the licence has ended and sales are stopped. Tells the cashier why when asked, and always when a new
    /// tab was wanted.
    /// </summary>
    public bool SalesBlocked(bool showReason = false, bool createTab = false)
    {
        var status = LicenseService.Status();
        if (!status.BlocksSales) return false;
        if (showReason || createTab)
            Dialogs.Alert(this, createTab ? "No new tabs" : "Can't add to the tab",
                LicenseService.Describe(status) + "\n\nCheck or renew it in Settings > Licence.");
        return true;
    }

    public void UpdateLicenseBanner()
    {
        var status = LicenseService.Status();
        var text = LicenseService.Describe(status);
        _licenceText.Text = text ?? "";
        _licenceText.Foreground = Dialogs.Res(status.BlocksSales ? "Danger" : "Ink");
        _licence.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateBanner()
    {
        var offered = UpdateService.Available;
        _updateText.Text = Updater.Progress
            ?? (offered != null ? $"Version {offered.Version.ToString(3)} is available - it installs in about a minute." : "");
        _install.Visibility = offered != null && !Updater.Busy ? Visibility.Visible : Visibility.Collapsed;
        _update.Visibility = _updateText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Installs the update on offer, or checks for one; then calls back so the caller can redraw.</summary>
    public async void CheckForUpdate(Action after)
    {
        if (UpdateService.Available != null) Updater.Run(this);
        else await UpdateService.CheckAsync();
        after();
    }

    public void AskToExit()
    {
        if (Dialogs.Confirm(this, "Close the till?", "Open tabs and sales are kept - they are all here when the till starts again.", "Close", "Cancel"))
            Stations.ExitApp();
    }

    /// <summary>Closes without asking: a restart of the stations, a reset, or the updater taking over.</summary>
    public void CloseForRestart()
    {
        _closingQuietly = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // A till must not close by a stray tap on the window's X, so it asks first.
        if (_closingQuietly) return;
        e.Cancel = true;
        Dispatcher.BeginInvoke(AskToExit);
    }

    /// <summary>Data changed (maybe on the sync thread): redraw once on this window's thread.</summary>
    private void OnDataChanged()
    {
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1) return;
        Dispatcher.BeginInvoke(() =>
        {
            _refreshQueued = 0;
            UpdateLicenseBanner();
            (_page.Content as IRefreshable)?.Refresh();
        });
    }

    private void OnUpdateChanged() => Dispatcher.BeginInvoke(UpdateBanner);
}

using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Sync;

namespace Obremex.Pos;

/// <summary>
/// First-run pairing. The cashier picks the online service or an own server, then types the business code
/// and the 5-digit pairing code shown on Business Settings. Pairing hands back the till's secret, so there
/// is none to find or carry around.
/// </summary>
public partial class SetupWindow : Window
{
    public const string LiveUrl = "https://service.example";

    public SetupWindow()
    {
        InitializeComponent();

        // Earlier values make a settings screen, not a first run.
        var settings = AppSettings.Current;
        // Prefilled values are kept as they were unless the cashier edits them.
        if (!string.IsNullOrEmpty(settings.TenantSlug)) SlugBox.Text = settings.TenantSlug;
        // Only a stored URL other than the live one switches to the own-server option.
        if (!string.IsNullOrEmpty(settings.CloudUrl) && settings.CloudUrl != LiveUrl)
        {
            ServerOther.IsChecked = true;
            ServerLive.IsChecked = false;
            UrlBox.Text = settings.CloudUrl;
            UrlBox.Visibility = Visibility.Visible;
        }

        Loaded += (_, _) => SlugBox.Focus();

        // Closing the window before a successful pairing would leave a half-configured till - there is
        // nothing else to do here, so the app closes instead.
        Closed += (_, _) => { if (!AppSettings.Current.SetupComplete) Application.Current.Shutdown(); };
    }

    private void Server_Click(object sender, RoutedEventArgs e)
    {
        var other = sender == ServerOther;
        ServerOther.IsChecked = other;
        ServerLive.IsChecked = !other;
        UrlBox.Visibility = other ? Visibility.Visible : Visibility.Collapsed;
        if (other) UrlBox.Focus();
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // A trailing slash is dropped so later paths join without doubling it.
        var url = (ServerOther.IsChecked == true ? UrlBox.Text.Trim() : LiveUrl).TrimEnd('/');
        var slug = SlugBox.Text.Trim();
        var code = CodeBox.Text.Trim();

        if (url.Length == 0 || slug.Length == 0 || code.Length == 0)
        {
            Status("Fill in the business code and the pairing code.");
            return;
        }
        // Only the scheme is added; "http" also matches "https", and anything without it gets
        // https.
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;
        // Exactly five ASCII-or-Unicode digits; the box's MaxLength of 5 does not stop letters.
        if (!Regex.IsMatch(code, @"^\d{5}$"))
        {
            Status("The pairing code is the 5 digits shown on Business Settings.");
            return;
        }

        ConnectBtn.IsEnabled = false;
        Status("Pairing...");

        var (ok, secret, message) = await SyncService.PairAsync(url, slug, code);
        // A reported success without a secret counts as failure.
        if (!ok || string.IsNullOrEmpty(secret))
        {
            Status(message ?? "Pairing failed.");
            ConnectBtn.IsEnabled = true;
            return;
        }

        var settings = AppSettings.Current;

        // A different business than last time - clear the data first so the two can't mix up the next pull.
        if (settings.TenantSlug != null && !settings.TenantSlug.Equals(slug, StringComparison.OrdinalIgnoreCase))
            Db.DeleteAll();

        settings.CloudUrl = url;
        settings.TenantSlug = slug;
        settings.Secret = secret;
        // Saved before the pull so the pull can use the new secret.
        settings.Save();

        Status("Paired. Downloading staff, products and licence...");
        if (!await SyncService.PullReferenceAsync())
        {
            // The pairing code is treated as spent, hence the request for a new one.
            Status("Paired, but the download failed - check the internet and press Connect again with a new code.");
            ConnectBtn.IsEnabled = true;
            return;
        }

        // Set only after the reference pull, so a failed pull leaves setup open.
        settings.SetupComplete = true;

        // A sensible receipt printer choice for the cashier, so the till works before Settings is opened.
        settings.PrinterName ??= RawPrinter.Guess();
        settings.Save();

        Log.Write($"set up for {slug} on {url}");
        // Launched before Close, so SetupComplete is true when Closed checks it.
        App.Launch();
        Close();
    }

    private void Status(string text) => StatusText.Text = text;
}

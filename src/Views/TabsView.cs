/*
 * Shows the open tabs as clickable cards and lets staff start new ones. The constructor builds a
 * header with a New tab button and All/My filter chips, adds an alert for waiting online orders
 * when the station can take payment, then fills a scrolling wrap panel through Refresh. Refresh
 * reloads the tabs from the repository and rebuilds every card, and clicking a card passes that
 * tab's id to the station window's OpenTab. NewTab asks what kind of tab to start, then for a
 * table or a customer, and then for an optional serving waiter. It creates the tab, nudges sync
 * and opens the new tab.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Sync;
using static Obremex.Pos.Dialogs;

namespace Obremex.Pos.Views;

/// <summary>Open tabs as cards; tap one to open it, or start a new tab.</summary>
public sealed class TabsView : UserControl, IRefreshable
{
    private readonly StationWindow _w;
    /// <summary>
    /// When true, Refresh asks for only the current user's tabs. It starts true only on a waiter
    /// station whose signed-in user has the role "waiter".
    /// </summary>
    private bool _mineOnly;
    private readonly WrapPanel _cards = new();
    private readonly TextBlock _title = Ui.Text("", 26, FontWeights.Bold, "Teal900");

    public TabsView(StationWindow w)
    {
        _w = w;
        _mineOnly = w.Role == StationRole.Waiter && w.CurrentUser?.Role == "waiter";

        var root = new DockPanel { Margin = new Thickness(24) };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        var add = Btn("+  New tab", "BtnPrimary", (_, _) => NewTab());
        add.FontSize = 20; add.MinHeight = 58; add.Padding = new Thickness(26, 10, 26, 10);
        DockPanel.SetDock(add, Dock.Right);
        header.Children.Add(add);

        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(_title);
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 6, 0, 0) };
        ToggleChips(chips);
        left.Children.Add(chips);
        header.Children.Add(left);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // The alert is built once, from the setting's value at construction. Refresh does not add,
        // update or remove it.
        if (AppSettings.Current.PendingOnlineOrders > 0 && w.CanTakePayment)
        {
            var alert = Ui.Card(Ui.Text($"🔔 {AppSettings.Current.PendingOnlineOrders} online order(s) waiting - claim them on the web (Order Requests).", 16, FontWeights.SemiBold), new Thickness(0, 0, 0, 12));
            alert.Background = Res("AmberSoft");
            DockPanel.SetDock(alert, Dock.Top);
            root.Children.Add(alert);
        }

        root.Children.Add(Ui.Scroll(_cards));
        Content = root;
        Refresh();
    }

    private void ToggleChips(StackPanel chips)
    {
        chips.Children.Clear();
        // Each chip click sets the filter, rebuilds both chips so the highlighted one matches
        // _mineOnly, then reloads the cards.
        chips.Children.Add(Ui.Chip("All tabs", !_mineOnly, (_, _) => { _mineOnly = false; ToggleChips(chips); Refresh(); }));
        chips.Children.Add(Ui.Chip("My tabs", _mineOnly, (_, _) => { _mineOnly = true; ToggleChips(chips); Refresh(); }));
    }

    public void Refresh()
    {
        var tabs = Repo.OpenTabs(_mineOnly ? _w.CurrentUser?.Id : null);
        _title.Text = $"Open tabs ({tabs.Count})";
        // Cards are cleared and rebuilt from scratch on every refresh, so no card keeps stale
        // totals.
        _cards.Children.Clear();
        if (tabs.Count == 0)
            _cards.Children.Add(Ui.Text(_mineOnly ? "You have no open tabs. Tap New tab to start one." : "No open tabs. Tap New tab to start one.", 18, null, "Muted", new Thickness(4, 20, 0, 0)));
        foreach (var t in tabs)
            _cards.Children.Add(Card(t));
    }

    private Button Card(TabSummary t)
    {
        var content = new StackPanel { Width = 220 };
        var topLine = new DockPanel();
        // The bill-printed badge wins over the online badge, so an online tab whose bill is
        // printed shows only BILL OUT.
        var tag = t.BillPrinted ? Badge("BILL OUT", "Amber", "Teal900") : t.Source == "online" ? Badge("ONLINE", "Teal500") : null;
        if (tag is not null) { DockPanel.SetDock(tag, Dock.Right); topLine.Children.Add(tag); }
        topLine.Children.Add(new TextBlock { Text = t.Title, FontSize = 20, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
        content.Children.Add(topLine);
        content.Children.Add(Ui.Text((t.WaiterName ?? "-") + " · " + t.Age, 14, null, "Muted", new Thickness(0, 2, 0, 10)));
        content.Children.Add(Ui.Text(Money.Format(t.Total), 26, FontWeights.Bold, "Teal900"));
        // Pluralises the item count, so 1 gives "1 item" and 3 gives "3 items". A paid amount is
        // shown only above 0.01, so a payment of 0.005 is hidden.
        content.Children.Add(Ui.Text(t.ItemCount + " item" + (t.ItemCount == 1 ? "" : "s") + (t.Paid > 0.01 ? " · paid " + Money.Format(t.Paid) : ""), 14, null, "Muted"));

        var b = new Button
        {
            Content = content, Style = Style("Btn"), Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(18),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            BorderBrush = t.BillPrinted ? Res("Amber") : Res("Line"), BorderThickness = new Thickness(t.BillPrinted ? 2.5 : 1)
        };
        b.Click += (_, _) => _w.OpenTab(t.Id);
        return b;
    }

    private static Border Badge(string text, string bg, string? fg = null) => new Border
    {
        Background = Res(bg), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Top,
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = fg is null ? System.Windows.Media.Brushes.White : Res(fg) }
    };

    /// <summary>
    /// Every early return below drops out without creating anything.
    /// </summary>
    private void NewTab()
    {
        if (_w.SalesBlocked(createTab: true)) return;
        var tenant = Repo.Tenant();
        var user = _w.CurrentUser;
        if (tenant is null || user is null) return;

        // Choose returns the picked index, or a negative value on cancel. Index 0 means table, 1
        // means takeaway and 2 means customer.
        var choice = Choose(_w, "New tab", new[] { "🍽  Table", "🛍  Takeaway / walk-in", "👤  Customer by name" });
        if (choice < 0) return;
        string? table = null;
        long? customerId = null;
        if (choice == 0)
        {
            table = Keypad(_w, "Table number");
            if (string.IsNullOrWhiteSpace(table)) return;
            // Searches all open tabs, not only the user's, and matches the table
            // case-insensitively. If the operator picks Start a new one, a second tab is opened on
            // the same table.
            var existing = Repo.OpenTabs().FirstOrDefault(x => string.Equals(x.TableNumber, table, StringComparison.OrdinalIgnoreCase));
            if (existing is not null && Confirm(_w, $"Table {table} has a tab", $"Table {table} already has an open tab ({Money.Format(existing.Total)}, {existing.WaiterName}). Add to that one instead?", "Open that tab", "Start a new one"))
            { _w.OpenTab(existing.Id); return; }
        }
        else if (choice == 2)
        {
            customerId = PickCustomer(tenant.Id);
            if (customerId is null) return;
        }

        long? taggedWaiter = null;
        var waiters = Repo.TabWaiters();
        if (waiters.Count > 0)
        {
            // Prepending "Not tagged" shifts each waiter up by one, so pick 2 maps to waiters[1].
            // A pick of 0 or a cancel leaves the tab untagged.
            var options = waiters.Select(x => "🧑‍🍳  " + x.Name).Prepend("Not tagged").ToList();
            var pick = Choose(_w, "Who is serving?", options);
            if (pick > 0) taggedWaiter = waiters[pick - 1].Id;
        }
        // Only choice 1 marks the tab as takeaway. Table stays null except for choice 0, and
        // customerId stays null except for choice 2.
        var newTab = Repo.OpenTab(tenant.Id, table, user.Id, takeaway: choice == 1, customerId: customerId);
        if (taggedWaiter is not null) Repo.SetTaggedWaiter(newTab, taggedWaiter);
        // Sync is nudged after the tab and its waiter tag have both been written.
        SyncService.Nudge();
        _w.OpenTab(newTab);
    }

    private long? PickCustomer(long tenantId)
    {
        var query = Text(_w, "Customer", "", "Type part of the name or phone number - or a new name.");
        if (string.IsNullOrWhiteSpace(query)) return null;
        var found = Repo.SearchCustomers(query, 8);
        // The new-customer row is appended after the matches, so its index equals found.Count.
        // With 3 matches, index 3 creates a customer named after the typed query.
        var rows = found.Select(c => c.Label).Append("➕  New customer: " + query).ToList();
        var pick = Choose(_w, "Which customer?", rows);
        if (pick < 0) return null;
        if (pick < found.Count) return found[pick].Id;
        var phone = Keypad(_w, "Phone (optional)", allowDot: false, hint: "Leave empty if you don't have it.");
        return Repo.AddCustomer(tenantId, query, phone);
    }
}

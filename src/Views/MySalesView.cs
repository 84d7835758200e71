/*
 * Builds a one-day sales screen whose header holds a refresh button, a day picker and, for
 * dashboard users, a staff picker. Changing the day, changing the person or refreshing calls Load.
 * Load clears the body, asks SyncService for the cashier report for that single day and staff id,
 * and drops the answer if a newer Load started meanwhile. When the report has data, Build lays it
 * out as summary tiles and two columns of panels. When it is null, Offline draws a smaller summary
 * from this till's local database instead.
 */
using System.Windows;
using System.Windows.Controls;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Logic;
using Obremex.Core.Sync;

namespace Obremex.Pos.Views;

/// <summary>
/// What this person's shift brought in - money taken, items sold,
/// and the cash on her as she closes. Online it's the till's own report
/// (cashier); offline it's read off this till's local database.
/// Staff who can see the dashboard can choose any staff member.
/// </summary>
public sealed class MySalesView : UserControl
{
    private readonly StationWindow _w;
    /// <summary>
    /// Fixed at construction from CanSeeDashboard. Without it the staff button is never added, so
    /// _staffId stays the user's own id.
    /// </summary>
    private readonly bool _canPickStaff;
    private readonly StackPanel _body = new();
    /// <summary>
    /// Rewritten on every Load so it matches the current staff choice.
    /// </summary>
    private readonly TextBlock _title = Ui.Text("", 26, FontWeights.Bold, "Teal900", new Thickness(0, 0, 24, 0));
    /// <summary>
    /// Captured once at construction. _today also seeds _date and is passed to the day picker.
    /// </summary>
    private readonly string _today = Repo.BusinessToday();
    /// <summary>
    /// With no tenant the currency is empty, so M's text then starts with a space.
    /// </summary>
    private readonly string _currency = Repo.Tenant()?.Currency ?? "";

    private string _date;
    /// <summary>
    /// Null means all staff. Online it is sent as 0; offline it is passed to LocalSalesFor as null.
    /// </summary>
    private long? _staffId;
    private string _staffName = "All staff";
    /// <summary>
    /// Incremented at the start of each Load. A response is drawn only while its number is still
    /// the latest.
    /// </summary>
    private int _loadNo;

    public MySalesView(StationWindow w)
    {
        _w = w;
        var me = w.CurrentUser;
        _canPickStaff = me.CanSeeDashboard;
        // Dashboard users start on all staff, and everyone else is locked to their own id.
        _staffId = _canPickStaff ? null : me.Id;
        _date = _today;

        var panel = new DockPanel { Margin = new Thickness(24) };

        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        var titleRow = new DockPanel();
        var refresh = Dialogs.Btn("⟳  Refresh", "Btn", (_, _) => Load());
        refresh.Margin = new Thickness(0);
        DockPanel.SetDock(refresh, Dock.Right);
        titleRow.Children.Add(refresh);
        titleRow.Children.Add(_title);
        head.Children.Add(titleRow);

        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The picker reads the current day through the getter. On a new choice it stores the day
        // and reloads.
        row.Children.Add(Ui.DayPicker(() => _date, d =>
        {
            _date = d;
            Load();
        }, _today));
        if (_canPickStaff)
        {
            var who = Dialogs.Btn("👥  Change person", "Btn", (_, _) => PickStaff());
            who.Margin = new Thickness(16, 0, 0, 0);
            who.MinHeight = 44;
            row.Children.Add(who);
        }
        head.Children.Add(row);
        DockPanel.SetDock(head, Dock.Top);

        panel.Children.Add(head);
        panel.Children.Add(Ui.Scroll(_body));
        Content = panel;
        Load();
    }

    private void PickStaff()
    {
        // Directors are left out of the list, while All staff is offered first.
        var people = Repo.Users(true).Where(u => u.Role != "director").ToList();
        var labels = new[] { "All staff" }.Concat(people.Select(u => $"{u.Name} ({u.RoleLabel})")).ToList();
        var pick = Dialogs.Choose(_w, "Show sales for", labels);
        if (pick < 0)
            return;
        // Label 0 is All staff, so label n maps to people[n - 1]; for example, pick 2 selects
        // people[1]. A negative pick returns early and leaves both fields unchanged.
        _staffId = pick == 0 ? null : people[pick - 1].Id;
        _staffName = pick == 0 ? "All staff" : people[pick - 1].Name;
        Load();
    }

    /// <summary>
    /// Prepends the tenant currency and a space to Money.Format's text.
    /// </summary>
    private string M(double v) => _currency + " " + Money.Format(v);

    private async void Load()
    {
        // Example: two quick refreshes take numbers 1 and 2. When the first response arrives,
        // _loadNo is already 2, so that call returns without touching the body and only the second
        // one draws.
        var no = ++_loadNo;

        var me = _w.CurrentUser;
        // For all staff _staffId is null, the comparison is false, and the title shows the chosen
        // name.
        _title.Text = _staffId == me.Id
            ? "My sales · " + me.Name        // "My sales" must mean *mine* even for the director
            : "Sales · " + _staffName;
        _body.Children.Clear();
        _body.Children.Add(Ui.Notice("Loading…", "Muted"));

        // The same date is both start and end, so the report covers one day. All staff is sent as
        // id 0.
        var (data, error) =
            await SyncService.ReportAsync("cashier", _date, _date, staffUserId: _staffId ?? 0);
        if (no != _loadNo)
            return;

        _body.Children.Clear();
        // A null report switches to the local fallback, using the service's error text or a
        // default prompt as the notice.
        if (data is null)
        {
            Offline(error ?? "This needs the internet - check the connection and try again.");
            return;
        }
        // Layout errors are logged and shown as a Coral notice inside the body instead of leaving
        // this async void method.
        try
        {
            Build(data.Value);
        }
        catch (Exception ex)
        {
            Log.Write("my sales: " + ex);
            _body.Children.Add(Ui.Notice("Couldn't show the sales: " + ex.Message, "Coral"));
        }
    }

    // -------------------------------------------------------------- layout

    private void Build(System.Text.Json.JsonElement d)
    {
        // A missing section becomes a default JsonElement. Arr yields nothing for it, because its
        // kind is not Object.
        var submitted = J.Get(d, "handed_over") ?? default;
        // Handed-over cash is banking plus safekeeping; for example, 200 + 50 = 250 appears in the
        // cash tile's subtitle as "− handed over 250". That part is shown only when the sum is
        // above zero.
        double handed = (J.Dbl(submitted, "banking") ?? 0) + (J.Dbl(submitted, "safekeeping") ?? 0);
        // A discount count above zero adds a discount subtitle to the credit tile. A credit_given
        // above zero turns that tile Coral.
        var discounts = J.Get(d, "discounts") ?? default;
        var comp = J.Get(d, "complimentary") ?? default;

        // The numbers this page is for, at the top.
        _body.Children.Add(Ui.Tiles(250,
            Ui.Stat("Money collected", M(J.Dbl(d, "collected") ?? 0),
                $"{J.Lng(d, "tabs_closed") ?? 0} tab(s) closed · worth {Money.Format(J.Dbl(d, "tabs_total") ?? 0)}", "Teal900"),
            Ui.Stat("Cash to hold", M(J.Dbl(d, "cash_expected") ?? 0),
                $"cash taken {Money.Format(J.Dbl(d, "cash_collected") ?? 0)}"
                    + (handed > 0 ? $" − handed over {Money.Format(handed)}" : ""), "Teal900"),
            Ui.Stat("Left on credit", M(J.Dbl(d, "credit_given") ?? 0),
                (J.Lng(discounts, "count") ?? 0) > 0
                    ? $"discounts {Money.Format(J.Dbl(discounts, "amount") ?? 0)} on {J.Lng(discounts, "count")} tab(s)" : null,
                (J.Dbl(d, "credit_given") ?? 0) > 0 ? "Coral" : "Teal900"),
            Ui.Stat("Open tabs", (J.Lng(d, "open_tabs") ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "worth " + M(J.Dbl(d, "open_tabs_total") ?? 0), "Teal900")));

        // Three columns: two equal star-sized ones for the panels, with a fixed 14-unit gap
        // between them.
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new() { Width = new GridLength(14) });
        columns.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        var colA = new StackPanel();
        var colB = new StackPanel();
        // colA stays in column 0 by default, and colB goes to column 2, past the gap.
        Grid.SetColumn(colB, 2);
        columns.Children.Add(colA);
        columns.Children.Add(colB);
        _body.Children.Add(columns);

        // What came in, by method.
        var ways = new StackPanel();
        // Each row's name falls back from label to mode, then to an empty string.
        foreach (var b in Arr(d, "by_mode"))
        {
            ways.Children.Add(Ui.Row(J.Str(b, "label") ?? J.Str(b, "mode") ?? "",
                Money.Format(J.Dbl(b, "total") ?? 0),
                $"{J.Lng(b, "count") ?? 0} payment(s)"));
        }
        // The Total row takes the report's collected figure rather than summing the rows, and it
        // is added only when at least one method row exists.
        if (ways.Children.Count == 0)
            ways.Children.Add(Ui.Text("No money taken on this day.", 15, color: "Muted"));
        else
            ways.Children.Add(Ui.Row("Total", Money.Format(J.Dbl(d, "collected") ?? 0), null, bold: true));
        colA.Children.Add(Ui.Panel("Money in by method", ways));

        // What changed hands, and when.
        var handovers = Arr(d, "handovers").ToList();
        if (handovers.Count > 0)
        {
            var rows = new StackPanel();
            foreach (var hv in handovers)
            {
                // Any purpose other than banking, including a missing one, is shown as
                // Safekeeping.
                var purpose = J.Str(hv, "purpose") == "banking" ? "Banked" : "Safekeeping";
                var to = J.Str(hv, "handed_to");
                // The arrow and recipient appear only for a non-empty handed_to. Time gives empty
                // text for a missing or unparseable stamp, so the detail can start with " · ".
                rows.Children.Add(Ui.Row(
                    purpose + (to is { Length: > 0 } ? " → " + to : ""),
                    Money.Format(J.Dbl(hv, "total") ?? 0),
                    Time(J.Str(hv, "at")) + (J.Str(hv, "by") is { } by ? " · " + by : "")));
            }
            colA.Children.Add(Ui.Panel("Cash handed over", rows));
        }

        // With more than one person serving (a cashier's report), who took what.
        var byStaff = Arr(d, "by_staff").ToList();
        // This panel is added only when the report carries by_staff rows.
        if (byStaff.Count > 0)
        {
            var rows = new StackPanel();
            foreach (var rw in byStaff)
            {
                rows.Children.Add(Ui.Row(J.Str(rw, "name") ?? "", Money.Format(J.Dbl(rw, "collected") ?? 0),
                    "cash " + Money.Format(J.Dbl(rw, "cash") ?? 0)));
            }
            colA.Children.Add(Ui.Panel("By staff", rows));
        }

        // What went out.
        var items = new StackPanel();
        foreach (var it in Arr(d, "items"))
        {
            items.Children.Add(Ui.Row(J.Str(it, "name") ?? "", Money.Format(J.Dbl(it, "amount") ?? 0),
                Money.Qty(J.Dbl(it, "qty") ?? 0) + " sold"));
        }
        // Unlike the method panel, items get no total row.
        if (items.Children.Count == 0)
            items.Children.Add(Ui.Text("Nothing sold on this day.", 15, color: "Muted"));
        colB.Children.Add(Ui.Panel("Items sold", items));

        // Complimentary tabs are listed only when their count is above zero. comp may be a default
        // element, which Arr treats as empty.
        if ((J.Lng(comp, "count") ?? 0) > 0)
        {
            var rows = new StackPanel();
            foreach (var c in Arr(comp, "tabs"))
            {
                var table = J.Str(c, "table_number");
                // A non-empty table number names the row; otherwise the tab id is used, for
                // example "Tab #42".
                var what = (table is { Length: > 0 } ? "Table " + table : "Tab #" + J.Lng(c, "id"))
                    + (J.Str(c, "reason") is { } why ? " · " + why : "");
                rows.Children.Add(Ui.Row(what, Money.Format(J.Dbl(c, "value") ?? 0),
                    (J.Str(c, "approved_by") is { } approver ? "approved by " + approver : "")
                        + (J.Str(c, "waiter") is { } waiter ? " · " + waiter : "")));
            }
            // The note gives the count and value, which are kept out of every total above.
            colB.Children.Add(Ui.Panel("On the house", rows,
                $"{J.Lng(comp, "count")} tab(s) worth {Money.Format(J.Dbl(comp, "value") ?? 0)}"
                    + " - not in any total, but the stock went out."));
        }
    }

    // ------------------------------------------------ offline: this till

    private void Offline(string error)
    {
        // Offline figures come only from this till, so the notice says that other devices' sales
        // are missing.
        _body.Children.Add(Ui.Notice(error + "\nBelow: this till's own records only - other devices' sales show when the internet is back.", "Coral"));

        // _staffId is passed as is, so all staff is null here, while the online call sends 0.
        var ls = Repo.LocalSalesFor(_date, _staffId);
        // Offline there is no cash-to-hold or credit tile. The cash tile is labelled as counted
        // before any handover.
        _body.Children.Add(Ui.Tiles(250,
            Ui.Stat("Money collected", M(ls.Collected), $"{ls.TabsClosed} tab(s) closed", "Teal900"),
            Ui.Stat("Cash taken", M(ls.Cash), "before any cash handed over", "Teal900"),
            Ui.Stat("Open tabs", ls.OpenTabs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "worth " + M(ls.OpenTabsTotal), "Teal900")));

        var ways = new StackPanel();
        // Each mode is shown as stored, with no label lookup, and no Total row follows.
        foreach (var (mode, count, amount) in ls.ByMode)
            ways.Children.Add(Ui.Row(mode, Money.Format(amount), count + " payment(s)"));
        if (ways.Children.Count == 0)
            ways.Children.Add(Ui.Text("No money taken on this till.", 15, color: "Muted"));
        _body.Children.Add(Ui.Panel("Money in by method", ways));

        var items = new StackPanel();
        foreach (var (name, qty, amount) in ls.Items)
            items.Children.Add(Ui.Row(name, Money.Format(amount), Money.Qty(qty) + " sold"));
        if (items.Children.Count == 0)
            items.Children.Add(Ui.Text("Nothing sold on this till.", 15, color: "Muted"));
        _body.Children.Add(Ui.Panel("Items sold", items));
    }

    // ---------------------------------------------------------------- utils

    private static IEnumerable<System.Text.Json.JsonElement> Arr(System.Text.Json.JsonElement o, string name)
        => o.ValueKind == System.Text.Json.JsonValueKind.Object
           && J.Get(o, name) is { ValueKind: System.Text.Json.JsonValueKind.Array } a
                ? a.EnumerateArray()
                : [];

    /// <summary>
    /// Parses the stamp with the invariant culture and shows hour and minute in 24-hour form. Null
    /// or unparseable text gives an empty string.
    /// </summary>
    private static string Time(string? at)
        => DateTime.TryParse(at, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("HH:mm")
            : "";
}

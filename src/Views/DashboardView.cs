/*
 * Builds a dashboard control that requests the "dashboard" report from the sync service for a
 * chosen date window and turns the returned JSON into stat tiles, a sales chart and side panels.
 * The period chips set the window that Range works out, and each chip press or Refresh press calls
 * Load. Load clears the body, shows a loading notice and awaits the report. It then hands the JSON
 * to Build, or calls Offline when no data comes back, which shows this till's local figures for
 * the business day. A shared load counter makes sure only the most recent press fills the body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Sync;

namespace Obremex.Pos.Views;

/// <summary>The live dashboard: sales, profit, stock left, who owes — by period — from the web dashboard report. Press-to-load; when offline it shows today's figures from this till with a plain note.</summary>
public sealed class DashboardView : UserControl
{
    private readonly StationWindow _w;
    private readonly StackPanel _body = new();
    private readonly WrapPanel _periods = new() { Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// Captured once when the view is built, so a view left open past the business day keeps the
    /// old day for both Range and Offline.
    /// </summary>
    private readonly string _today = Repo.BusinessToday();
    private readonly string _currency = Repo.Tenant()?.Currency ?? "";
    private string _period = "today";
    /// <summary>
    /// Raised by every Load and checked again after its await, so replies from earlier presses can
    /// be recognised as stale.
    /// </summary>
    private int _loadNo;

    public DashboardView(StationWindow w)
    {
        _w = w;
        var page = new DockPanel { Margin = new Thickness(24) };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var refresh = Dialogs.Btn("⟳  Refresh", "Btn", (_, _) => Load());
        refresh.Margin = new Thickness(0);
        DockPanel.SetDock(refresh, Dock.Right);
        head.Children.Add(refresh);
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        titleRow.Children.Add(Ui.Text("Dashboard", 26, FontWeights.Bold, "Teal900", new Thickness(0, 0, 24, 0)));
        titleRow.Children.Add(_periods);
        head.Children.Add(titleRow);
        DockPanel.SetDock(head, Dock.Top);
        page.Children.Add(head);
        page.Children.Add(Ui.Scroll(_body));
        Content = page;
        // Chips are drawn before the first load so the initial "today" choice shows as selected.
        Periods();
        Load();
    }

    private void Periods()
    {
        _periods.Children.Clear();
        (string key, string label)[] options =
        [
            ("today", "Today"), ("yesterday", "Yesterday"), ("7", "7 days"), ("30", "30 days"), ("month", "This month"),
        ];
        foreach (var (key, label) in options)
        {
            // Pressing a chip rebuilds every chip so only the new choice is marked, then reloads
            // the report for it.
            _periods.Children.Add(Ui.Chip(label, _period == key, (_, _) => { _period = key; Periods(); Load(); }));
        }
    }

    /// <summary>The from/to window for the chosen period — matching the web's wording: "7 days" is the last seven including today.</summary>
    private (string from, string to) Range()
    {
        static string D(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // For example, with today on the 15th, "7" gives the 9th to the 15th, "30" starts 29 days
        // back and "month" starts on the 1st; any unrecognised key falls back to today only.
        var t = DateTime.Parse(_today, CultureInfo.InvariantCulture);
        return _period switch
        {
            "yesterday" => (D(t.AddDays(-1)), D(t.AddDays(-1))),
            "7" => (D(t.AddDays(-6)), _today),
            "30" => (D(t.AddDays(-29)), _today),
            "month" => (D(new DateTime(t.Year, t.Month, 1)), _today),
            _ => (_today, _today),
        };
    }

    private async void Load()
    {
        // Load is async void and can overlap with itself, so each call takes its own sequence
        // number before awaiting.
        var no = ++_loadNo;
        _body.Children.Clear();
        _body.Children.Add(Ui.Notice("Loading the dashboard…", "Muted"));
        var (from, to) = Range();
        var (data, error) = await SyncService.ReportAsync("dashboard", from, to);
        // A newer Load began while this one waited, so this reply is dropped rather than
        // overwriting the newer loading notice or results.
        if (no != _loadNo)
        {
            return;
        }
        _body.Children.Clear();
        if (data == null)
        {
            // A null error still gets a readable reason above the local figures.
            Offline(error ?? "This needs the internet - check the connection and try again.");
            return;
        }
        try
        {
            // Exceptions from Build are logged and shown as a coral notice instead of escaping the
            // async void method.
            Build(data.Value);
        }
        catch (Exception e)
        {
            Log.Write("dashboard: " + e);
            _body.Children.Add(Ui.Notice($"The dashboard couldn't be shown: {e.Message}", "Coral"));
        }
    }

    /// <summary>The tenant's currency, a space, then the formatted amount.</summary>
    private string M(double v) => _currency + " " + Money.Format(v);

    private void Build(JsonElement dash)
    {
        // Figures for the chosen window sit under "range", while unpaid debts, open tabs and stock
        // groups are read from the report root as current values.
        var range = J.Get(dash, "range") ?? default;
        var sales = J.Get(range, "sales") ?? default;
        // The trend compares with "previous": for example, sold 1200 against 1000 gives "▲ 20% vs
        // the period before", and 800 gives "▼ 20%"; when previous is 0 there is no trend, which
        // avoids dividing by zero.
        double sold = J.Dbl(sales, "total") ?? 0, previous = J.Dbl(sales, "previous") ?? 0;
        var tabs = (int)(J.Lng(sales, "tabs") ?? 0);
        // The direction vs the same length of time just before.
        string? trend = previous > 0 ? ((sold >= previous ? "▲ " : "▼ ") + Math.Abs((sold - previous) / previous * 100).ToString("0") + "% vs the period before") : null;

        var profit = J.Get(range, "profit") ?? default;
        // Kept nullable so a missing margin shows the hint about cost prices instead of "0%
        // margin".
        double? margin = J.Dbl(profit, "margin");
        var moneyOut = J.Get(range, "money_out") ?? default;
        var unpaid = J.Get(dash, "unpaid") ?? default;
        var openTabs = J.Get(dash, "open_tabs") ?? default;
        var given = J.Get(range, "given") ?? default;
        var stockIn = J.Get(range, "stock_in") ?? default;

        var stats = _body.Children;
        // The sales tile is coloured Ok or Coral only when there is a previous figure; the debts
        // amount turns coral whenever anything is owed, and the note turns coral only when
        // something is overdue.
        stats.Add(Ui.Tiles(250,
            Ui.Stat("Sales", M(sold), $"{tabs} sale{(tabs == 1 ? "" : "s")} · average {Money.Format(J.Dbl(sales, "average") ?? 0)}" + (trend != null ? "\n" + trend : ""), "Teal900", previous > 0 ? (sold >= previous ? "Ok" : "Coral") : null),
            Ui.Stat("Gross profit", M(J.Dbl(profit, "amount") ?? 0), margin == null ? "Add cost prices to see profit" : $"{margin:0}% margin", "Teal900"),
            Ui.Stat("Money out", M(J.Dbl(moneyOut, "total") ?? 0), $"Stock {Money.Format(J.Dbl(moneyOut, "stock_bought") ?? 0)} · expenses {Money.Format(J.Dbl(moneyOut, "expenses") ?? 0)} · handed {Money.Format(J.Dbl(moneyOut, "handed") ?? 0)}", "Teal900"),
            Ui.Stat("Unpaid debts", M(J.Dbl(unpaid, "total") ?? 0), (J.Lng(unpaid, "overdue") ?? 0) > 0 ? $"{J.Lng(unpaid, "overdue")} overdue" : "None overdue", (J.Dbl(unpaid, "total") ?? 0) > 0 ? "Coral" : "Teal900", (J.Lng(unpaid, "overdue") ?? 0) > 0 ? "Coral" : null),
            Ui.Stat("Open tabs now", (J.Lng(openTabs, "count") ?? 0).ToString(CultureInfo.InvariantCulture), "worth " + M(J.Dbl(openTabs, "total") ?? 0), "Teal900"),
            Ui.Stat("Stock received", M(J.Dbl(stockIn, "value") ?? 0), $"{Money.Qty(J.Dbl(stockIn, "units") ?? 0)} units · {J.Lng(stockIn, "products") ?? 0} products", "Teal900"),
            Ui.Stat("Given away", M(J.Dbl(given, "value") ?? 0), $"{J.Lng(given, "count") ?? 0} on-the-house tab(s)", "Teal900")));

        var chart = List(range, "chart", e => (label: J.Str(e, "label") ?? "", value: J.Dbl(e, "value") ?? 0));
        if (chart.Count > 0)
        {
            // The chart title follows the report's day count, which defaults to 1: one day reads
            // as hourly, up to 62 days as daily, and longer windows as monthly.
            long days = J.Lng(range, "days") ?? 1;
            stats.Add(Ui.Panel(days == 1 ? "Sales by hour" : days <= 62 ? "Sales by day" : "Sales by month", Ui.Bars(chart, 150)));
        }

        // Two equal star columns with a 14-pixel gutter between them; the left stack stays in
        // column 0 and the right one is moved to column 2.
        var side = new Grid();
        side.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        side.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        side.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel();
        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        side.Children.Add(left);
        side.Children.Add(right);
        _body.Children.Add(side);

        left.Children.Add(Ui.Panel("Money in by method",
            Rows(List(range, "payment_mix", e => (label: J.Str(e, "label") ?? "", value: J.Dbl(e, "value") ?? 0)).Select(m => Ui.Row(m.label, Money.Format(m.value))),
            "No payments in this period.")));
        left.Children.Add(Ui.Panel("Best sellers",
            Rows(List(range, "top_products", e => (name: J.Str(e, "name") ?? "", qty: J.Dbl(e, "qty") ?? 0, revenue: J.Dbl(e, "revenue") ?? 0)).Select(p => Ui.Row(p.name, Money.Format(p.revenue), Money.Qty(p.qty) + " sold")),
            "Nothing sold in this period.")));

        right.Children.Add(Ui.Panel("Top staff",
            Rows(List(range, "top_staff", e => (label: J.Str(e, "label") ?? "", value: J.Dbl(e, "value") ?? 0)).Select(s => Ui.Row(s.label, Money.Format(s.value))),
            "No sales in this period.")));
        // Stock groups come from the report root, not the period range, so they do not change with
        // the chosen period.
        var groups = List(dash, "stock_groups", e => (label: J.Str(e, "label") ?? "", opening: J.Dbl(e, "opening") ?? 0, sold: J.Dbl(e, "sold") ?? 0, left: J.Dbl(e, "remaining") ?? 0));
        if (groups.Count > 0)
        {
            // This panel is added only when groups exist, and rows with nothing left are coloured
            // coral.
            right.Children.Add(Ui.Panel("Stock left today",
                Rows(groups.Select(g => Ui.Row(g.label, Money.Qty(g.left) + " left", "opened " + Money.Qty(g.opening) + " · sold " + Money.Qty(g.sold), false, g.left <= 0 ? "Coral" : null)), "")));
        }
        var bills = List(unpaid, "bills", e => (customer: J.Str(e, "customer") ?? "", balance: J.Dbl(e, "balance") ?? 0, days: J.Lng(e, "days") ?? 0, overdue: J.Bool(e, "overdue"), waiter: J.Str(e, "waiter")));
        if (bills.Count > 0)
        {
            // Only the first 12 bills, in the order the report gives them, are listed; when there
            // are more, a footnote gives the full count.
            right.Children.Add(Ui.Panel("Who owes",
                Rows(bills.Take(12).Select(b => Ui.Row(b.customer, Money.Format(b.balance), $"{b.days} day{(b.days == 1 ? "" : "s")}" + (b.waiter != null ? " · " + b.waiter : ""), false, b.overdue ? "Coral" : null)), ""),
                bills.Count > 12 ? $"Oldest 12 of {bills.Count} - the full list is on the web dashboard." : null));
        }
    }

    /// <summary>No internet: the plain reason, then today's figures from the receipts this till has done.</summary>
    private void Offline(string error)
    {
        _body.Children.Add(Ui.Notice(error + "\nBelow: today on this till only - the full dashboard covers every device and needs the internet.", "Coral"));
        // Only this till's local receipts for the business day are read here, so these figures
        // leave out other devices.
        var t = Repo.LocalSalesFor(_today);
        _body.Children.Add(Ui.Tiles(250,
            Ui.Stat("Money in (this till)", M(t.Collected), $"{t.TabsClosed} sale(s) closed", "Teal900"),
            Ui.Stat("Cash", M(t.Cash), null, "Teal900"),
            Ui.Stat("Open tabs now", t.OpenTabs.ToString(CultureInfo.InvariantCulture), "worth " + M(t.OpenTabsTotal), "Teal900")));
        _body.Children.Add(Ui.Panel("Money in by method", Rows(t.ByMode.Select(m => Ui.Row(m.mode, Money.Format(m.total), m.n + " payment(s)")), "No payments yet today.")));
    }

    /// <summary>
    /// Returns an empty list when the parent is not an object or the named field is not an array,
    /// which covers sections that defaulted to an empty JsonElement in Build.
    /// </summary>
    private static List<T> List<T>(JsonElement parent, string name, Func<JsonElement, T> map) =>
        parent.ValueKind == JsonValueKind.Object && J.Get(parent, name) is { ValueKind: JsonValueKind.Array } arr
            ? arr.EnumerateArray().Select(map).ToList()
            : [];

    /// <summary>Plain rows, or the muted empty note.</summary>
    private static UIElement Rows(IEnumerable<UIElement> rows, string empty)
    {
        var p = new StackPanel();
        foreach (var r in rows)
        {
            p.Children.Add(r);
        }
        // An empty note string suppresses the muted line, so panels such as stock and debts can
        // stay blank.
        if (p.Children.Count == 0 && empty.Length > 0)
        {
            p.Children.Add(Ui.Text(empty, 15, null, "Muted"));
        }
        return p;
    }
}

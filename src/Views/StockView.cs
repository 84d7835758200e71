/*
 * Fetches today's stock report from the sync service, turns its JSON rows into StockRow records,
 * and shows summary tiles above a searchable grid with one card per product. Load owns the network
 * call and replaces _rows, while Fill only redraws the grid from _rows using the search text, so
 * typing never goes back to the network. Each card's Received and Count buttons collect figures
 * through dialogs and send them for the business day captured at construction. After a successful
 * send, they call Load again so every figure is refetched.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Sync;

namespace Obremex.Pos.Views;

/// <summary>
/// Stock: today's opening balances, what's been taken so far today, and what's
/// actually on the shelf. The figures come from the main system, so they need the internet.
/// </summary>
public sealed class StockView : UserControl
{
    private readonly StationWindow _w;
    private readonly StackPanel _body = new();
    private readonly StackPanel _list = new();
    private readonly TextBox _search = new() { Style = Dialogs.Style("Input"), MinWidth = 260 };
    /// <summary>
    /// Captured once when the view is built, so a view left open past the business-day change keeps
    /// showing and saving against the earlier day.
    /// </summary>
    private readonly string _today = Repo.BusinessToday();
    private List<StockRow> _rows = new();
    /// <summary>
    /// Each Load takes the next number, and a reply whose number is no longer current is dropped.
    /// For example, pressing Refresh twice gives loads 1 and 2; when load 1 returns, _loadNo is 2,
    /// so its result never touches the screen.
    /// </summary>
    private int _loadNo;

    public StockView(StationWindow w)
    {
        _w = w;
        var root = new DockPanel { Margin = new Thickness(24) };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var refresh = Dialogs.Btn("⟳  Refresh", "Btn", (_, _) => Load());
        refresh.Margin = new Thickness(0);
        DockPanel.SetDock(refresh, Dock.Right);
        header.Children.Add(refresh);
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(Ui.Text("Stock · " + Ui.DayLabel(_today, _today), 26, FontWeights.Bold,
            "Teal900", new Thickness(0, 0, 24, 0)));
        // Filters the rows already fetched and needs no reload.
        _search.TextChanged += (_, _) => Fill();
        _search.ToolTip = "Search products";
        left.Children.Add(_search);
        var keyboard = Dialogs.Btn("⌨", "Btn", (_, _) => { _search.Focus(); Ui.TouchKeyboard(); });
        keyboard.Margin = new Thickness(8, 0, 0, 0);
        left.Children.Add(keyboard);
        header.Children.Add(left);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var content = new StackPanel();
        content.Children.Add(_body);
        content.Children.Add(_list);
        root.Children.Add(Ui.Scroll(content));

        Content = root;
        // Runs after _body and _list are in the tree, because Load writes into both straight away.
        Load();
    }

    /// <summary>
    /// Clears both panels first so stale figures never sit under the loading notice. The request is
    /// then awaited, and the tiles and grid are rebuilt only if this is still the latest load.
    /// </summary>
    private async void Load()
    {
        int no = ++_loadNo;
        _body.Children.Clear();
        _list.Children.Clear();
        _body.Children.Add(Ui.Notice("Loading stock…", "Muted"));

        var (res, err) = await SyncService.ReportAsync("stock");
        if (no != _loadNo) return;   // a newer load superseded this
        _body.Children.Clear();
        if (res == null)
        {
            // Shows the service's own error text when there is one, otherwise a generic connection
            // hint.
            _body.Children.Add(Ui.Notice((err ?? "This needs the internet - check the connection and try again.")
                + "\nStock figures come from every till and the web, so they need the internet.", "Coral"));
            return;
        }
        // A missing or non-array "rows" gives an empty list. Missing numbers default to 0, but
        // counted and variance stay null, which later means "not counted yet".
        _rows = J.Get(res.Value, "rows") is { } rs && rs.ValueKind == JsonValueKind.Array
            ? rs.EnumerateArray().Select(r => new StockRow(
                J.Lng(r, "product_id") ?? 0, J.Str(r, "product_name") ?? "",
                J.Str(r, "base_unit"), J.Dbl(r, "opening") ?? 0, J.Dbl(r, "added") ?? 0,
                J.Dbl(r, "sold") ?? 0, J.Dbl(r, "remaining") ?? 0, J.Dbl(r, "counted"), J.Dbl(r, "variance"),
                J.Dbl(r, "portions_per_unit") ?? 0, J.Str(r, "portion_name"))).ToList()
            : new List<StockRow>();

        // Zero or negative remaining counts as out of stock. Low means above 0 and at most 5, so 5
        // is low but 5.5 is not; the Left column uses the same bands for its colour.
        int outOfStock = _rows.Count(r => r.Remaining <= 0);
        int low = _rows.Count(r => r.Remaining > 0 && r.Remaining <= 5);
        int counted = _rows.Count(r => r.Counted != null);
        _body.Children.Add(Ui.Tiles(220,
            Ui.Stat("Products tracked", _rows.Count.ToString(CultureInfo.InvariantCulture)),
            Ui.Stat("Out of stock", outOfStock.ToString(CultureInfo.InvariantCulture),
                valueBrush: outOfStock > 0 ? "Coral" : "Teal900"),
            Ui.Stat("Running low", low.ToString(CultureInfo.InvariantCulture),
                sub: "5 or fewer left", valueBrush: low > 0 ? "Coral" : "Teal900"),
            Ui.Stat("Counted today", $"{counted} / {_rows.Count}")));

        // The tiles are still shown, all at zero, above this notice.
        if (_rows.Count == 0)
            _body.Children.Add(Ui.Notice(
                "No products track stock yet. Switch on \"Track stock\" for a product in Products (or on the web).", "Muted"));
        Fill();
    }

    // Name column flexes; amounts get a fixed width so they line up under the headings.
    private static Grid Columns()
    {
        var g = new Grid { Margin = new Thickness(0) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });
        // Columns 1 to 6 hold the amounts and column 7 the buttons, so the header row, with seven
        // headings, leaves the last column empty.
        foreach (var _ in Enumerable.Range(0, 6)) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });  // the action buttons
        return g;
    }

    private static void Cell(Grid g, int col, UIElement e)
    {
        Grid.SetColumn(e, col);
        if (e is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(e);
    }

    private static TextBlock Num(string text, string brush = "Ink", bool bold = false)
    {
        var t = Ui.Text(text, 16, bold ? FontWeights.Bold : FontWeights.SemiBold, brush);
        t.TextAlignment = TextAlignment.Right;
        t.Margin = new Thickness(0, 0, 12, 0);
        return t;
    }

    /// <summary>How many portions (ice cream scoops, cakes, slices) the quantity on
    /// the shelf adds up to, when the product has portions.</summary>
    private static string PortionsLeft(StockRow r)
    {
        if (r.PortionsPerUnit <= 0) return "";
        // Negative stock is treated as zero. The small nudge keeps floating-point error from
        // dropping a whole portion, so 0.3 units at 10 per unit gives 3, not 2; likewise 2.5 units
        // at 8 per unit gives 20.
        var left = (long)Math.Floor(Math.Max(0, r.Remaining) * r.PortionsPerUnit + 0.0001);
        var name = string.IsNullOrEmpty(r.PortionName) ? "portion" : r.PortionName;
        // The plural "s" is added to every count except exactly 1, including 0.
        return $" · ≈ {left} {name}{(left == 1 ? "" : "s")}";
    }

    private void Fill()
    {
        _list.Children.Clear();
        if (_rows.Count == 0) return;
        // Matches any part of the name, ignoring case; an empty query keeps every row.
        var q = _search.Text.Trim();
        List<StockRow> rows = _rows.Where(r => q.Length == 0
            || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        var header = Columns();
        header.Margin = new Thickness(13, 0, 13, 6);
        string[] heads = { "Product", "Opening", "Received", "Sold", "Left", "Counted", "Difference" };
        for (int i = 0; i < heads.Length; i++)
        {
            var t = Ui.Text(heads[i], 13, FontWeights.Bold, "Muted");
            // Amount headings get the same right alignment and 12-unit right margin as Num, so
            // each sits directly over its figures.
            if (i > 0) { t.TextAlignment = TextAlignment.Right; t.Margin = new Thickness(0, 0, 12, 0); }
            Cell(header, i, t);
        }
        _list.Children.Add(header);

        foreach (var r in rows)
        {
            var g = Columns();
            var name = new StackPanel();
            name.Children.Add(Ui.Text(r.Name, 16, FontWeights.SemiBold));
            if (!string.IsNullOrEmpty(r.Unit))
                name.Children.Add(Ui.Text(r.Unit + PortionsLeft(r), 12, null, "Muted"));
            Cell(g, 0, name);
            Cell(g, 1, Num(Money.Qty(r.Opening)));
            // Only a positive amount gets the plus sign and the Ok colour; anything else prints as
            // a muted "0".
            Cell(g, 2, Num(r.Added > 0 ? "+" + Money.Qty(r.Added) : "0",
                r.Added > 0 ? "Ok" : "Muted"));
            Cell(g, 3, Num(Money.Qty(r.Sold)));
            Cell(g, 4, Num(Money.Qty(r.Remaining), r.Remaining <= 0 ? "Coral" : r.Remaining <= 5 ? "Amber" : "Teal900", true));
            Cell(g, 5, Num(r.Counted == null ? "-" : Money.Qty(r.Counted.Value), r.Counted == null ? "Muted" : "Ink"));
            double? v = r.Variance;
            double dv = v ?? 0;
            // The difference comes from the report, not from Left minus Counted. It shows only
            // when both count and variance exist: within 0.001 it is muted, below that coral, and
            // above it green with a leading plus.
            Cell(g, 6, Num(v == null || r.Counted == null ? "-" : (dv > 0 ? "+" : "") + Money.Qty(dv),
                v == null || r.Counted == null || Math.Abs(dv) <= 0.001 ? "Muted" : dv < 0 ? "Coral" : "Ok"));

            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // Each lambda captures its own row, since a foreach variable is fresh on every pass.
            var receive = Dialogs.Btn("+ Received", "Btn", (_, _) => Receive(r));
            var count = Dialogs.Btn("Count", "Btn", (_, _) => Count(r));
            foreach (var b in new[] { receive, count })
            {
                b.Margin = new Thickness(6, 0, 0, 0);
                b.MinHeight = 42;
                b.Padding = new Thickness(12, 4, 12, 4);
            }
            actions.Children.Add(receive);
            actions.Children.Add(count);
            Cell(g, 7, actions);

            _list.Children.Add(Ui.Card(g, new Thickness(0, 0, 0, 8), 12));
        }
        // The column headings stay on screen above this message.
        if (rows.Count == 0)
            _list.Children.Add(Ui.Text("No product matches \"" + q + "\".", 16, null, "Muted"));
    }

    private async void Receive(StockRow r)
    {
        var raw = Dialogs.Number(_w, "Received · " + r.Name, null,
            "How many " + (r.Unit ?? "units") + " came in? Added on top of what's there.");
        // Cancelling or entering zero or less ends here without asking for a cost.
        if (raw is not { } qty || qty <= 0) return;
        var p = Repo.Product(r.ProductId);
        // Prefilled with the cost price from the local product record, or left blank when that
        // record isn't found.
        var cost = Dialogs.Number(_w, "Cost of one · " + r.Name, p?.CostPrice,
            "What one unit cost (optional - the product's cost price follows). Cancel to skip.");
        // A negative cost is sent as no cost, the same as cancelling this dialog.
        if (cost is < 0) cost = null;
        // A null reply means success; any text is the reason it was not saved.
        var problem = await SyncService.ReceiveStockAsync(r.ProductId, _today, qty, cost, null, _w.CurrentUser.Id);
        if (problem != null) { Dialogs.Alert(_w, "Not saved", problem); return; }
        Log.Write("stock received: " + Money.Qty(qty) + " x " + r.Name);
        // Refetches the report rather than patching this row, so opening, received and left all
        // come back from the server.
        Load();
    }

    private async void Count(StockRow r)
    {
        // Prefilled with today's earlier count, if any, so a recount starts from it.
        var raw = Dialogs.Number(_w, "Count · " + r.Name, r.Counted, "How many " + (r.Unit ?? "units") + $" are there now? Should be {Money.Qty(r.Remaining)}.");
        // Unlike Receive, zero is accepted here, since an empty shelf is a valid count.
        if (raw is not { } qty || qty < 0) return;
        string? reason = null;
        // The reason is asked for only when the count is more than 0.001 away from the expected
        // figure. For example, counting 12 when 12 are left goes straight to saving.
        if (Math.Abs(qty - r.Remaining) > 0.001)
            reason = Dialogs.Text(_w, "Why the difference?", "",
                $"Counted {Money.Qty(qty)}, should be {Money.Qty(r.Remaining)}. A short reason (optional).");
        var problem = await SyncService.SaveStockCountAsync(r.ProductId, _today, qty, reason, _w.CurrentUser.Id);
        if (problem != null) { Dialogs.Alert(_w, "Not saved", problem); return; }
        Log.Write("stock counted: " + Money.Qty(qty) + " x " + r.Name);
        Load();
    }

    /// <summary>
    /// Counted and Variance are nullable because a product may not have been counted today; other
    /// numbers default to 0 when the report omits them.
    /// </summary>
    private sealed record StockRow(long ProductId, string Name, string? Unit,
        double Opening, double Added, double Sold, double Remaining,
        double? Counted, double? Variance, double PortionsPerUnit, string? PortionName);
}

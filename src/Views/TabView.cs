/*
 * Builds the ordering screen for one open tab: a searchable, filterable grid of product tiles on
 * the left and the tab's lines, totals and action buttons on the right. The constructor loads the
 * tenant settings and product list once, lays out both panels, then calls BuildDepartments (which
 * ends in BuildTiles) and Refresh. Chip clicks set _dept and _cat and rebuild the chips and tiles,
 * and typing rebuilds the tiles. A tile tap or barcode scan goes through Add into Repo. Refresh
 * redraws the bill from Repo, and Add, Remove and DropTab don't call it themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Sync;
using TabItem = Obremex.Core.Data.TabItem;

namespace Obremex.Pos.Views;

/// <summary>
/// A tab and its product ordering screen.
/// </summary>
public sealed class TabView : UserControl, IRefreshable
{
    /// <summary>
    /// How long after an unsynced line's CreatedAt it can still be removed without manager
    /// approval; checked in Remove.
    /// </summary>
    private static readonly TimeSpan FreeUndo = TimeSpan.FromMinutes(2);

    private readonly StationWindow _w;
    private readonly long _tabId;
    private readonly Tenant _tenant;
    private readonly List<Product> _products;
    private readonly WrapPanel _deptChips = new(), _catChips = new(), _tiles = new();
    private readonly StackPanel _lines = new(), _totals = new();
    private readonly TextBlock _header = Ui.Text("", 24, FontWeights.Bold, "Teal900"), _sub = Ui.Text("", 14, null, "Muted");
    private readonly TextBox _search = new() { Style = Dialogs.Style("Input"), FontSize = 18 };
    private readonly Button _payBtn, _billBtn, _dropBtn;
    /// <summary>
    /// Selected department and category filters, where null means All. _cat is reset whenever the
    /// department changes, and both are ignored while the search box has text.
    /// </summary>
    private string? _dept, _cat;

    public TabView(StationWindow w, long tabId)
    {
        _w = w;
        _tabId = tabId;
        // Tenant and products are read once here and not reloaded while this view lives.
        _tenant = Repo.Tenant();
        _products = Repo.Products();

        var root = new Grid { Margin = new Thickness(18) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 380 });

        // --- Item picker ---
        var left = new DockPanel();
        var search = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Emptying the text fires TextChanged, so the tiles are rebuilt unfiltered.
        var clear = Dialogs.Btn("✕", "Btn", (_, _) => _search.Text = "");
        clear.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(clear, Dock.Right);
        search.Children.Add(clear);
        search.Children.Add(_search);
        _search.ToolTip = "Search products, or scan a barcode";
        _search.TextChanged += (_, _) => BuildTiles();
        _search.KeyDown += Search_KeyDown;
        DockPanel.SetDock(search, Dock.Top);
        left.Children.Add(search);
        DockPanel.SetDock(_deptChips, Dock.Top);
        left.Children.Add(_deptChips);
        DockPanel.SetDock(_catChips, Dock.Top);
        left.Children.Add(_catChips);
        // Added last so the tile scroller fills whatever height the docked search and chip rows
        // leave.
        left.Children.Add(Ui.Scroll(_tiles));
        root.Children.Add(left);

        // --- Bill ---
        var right = new DockPanel();
        var headNote = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        headNote.Children.Add(_header);
        headNote.Children.Add(_sub);
        DockPanel.SetDock(headNote, Dock.Top);
        right.Children.Add(headNote);

        var buttons = new StackPanel();
        _billBtn = Dialogs.Btn("🧾  Print bill", "BtnDark", (_, _) => PrintBill());
        _billBtn.MinHeight = 56;
        _billBtn.Margin = new Thickness(0, 0, 0, 8);
        _payBtn = Dialogs.Btn("Close & Pay", "BtnOk", (_, _) => _w.Pay(_tabId));
        _payBtn.MinHeight = 64;
        _payBtn.FontSize = 22;
        _payBtn.Margin = new Thickness(0, 0, 0, 8);
        // Hidden rather than disabled for stations that can't take payment; Refresh only toggles
        // IsEnabled, so it stays hidden.
        _payBtn.Visibility = w.CanTakePayment ? Visibility.Visible : Visibility.Collapsed;
        // Going back does NOT abandon the tab - it stays open in the waiting list,
        // so push its latest line to the cloud straight away instead of letting it
        // tick over with the next scheduled round.
        var back = Dialogs.Btn("←  Back to tabs", "Btn", (_, _) => { SyncService.Nudge(); w.ShowTabs(); });
        back.Margin = new Thickness(0);
        _dropBtn = Dialogs.Btn("Delete this empty tab", "BtnDanger", (_, _) => DropTab());
        _dropBtn.Margin = new Thickness(0, 8, 0, 0);
        buttons.Children.Add(_totals);
        buttons.Children.Add(_billBtn);
        buttons.Children.Add(_payBtn);
        buttons.Children.Add(back);
        buttons.Children.Add(_dropBtn);
        // The buttons are docked before the lines scroller is added, so the scroller takes the
        // remaining height above them.
        DockPanel.SetDock(buttons, Dock.Bottom);
        right.Children.Add(buttons);
        right.Children.Add(Ui.Scroll(_lines));

        var billBorder = Ui.Card(right, padding: 18);
        Grid.SetColumn(billBorder, 2);
        root.Children.Add(billBorder);

        Content = root;

        BuildDepartments();
        Refresh();
        // Focus is deferred to Loaded because the box isn't in a live window yet while the
        // constructor runs.
        Loaded += (_, _) => _search.Focus();
    }

    // ------------------------------------------------------------------

    private void BuildDepartments()
    {
        // A department row appears only when there are at least two departments; if every product
        // is in one department, no chips are shown.
        var depts = _products.Select(p => p.Department).Distinct().OrderBy(d => d).ToList();
        _deptChips.Children.Clear();
        if (depts.Count > 1)
        {
            // Each chip handler re-runs this whole method, so both rows are rebuilt with the new
            // selection highlighted and the tiles refresh at the end.
            _deptChips.Children.Add(Ui.Chip("All", _dept == null, (_, _) => { _dept = null; _cat = null; BuildDepartments(); }));
            foreach (var d in depts)
                _deptChips.Children.Add(Ui.Chip(d, _dept == d, (_, _) => { _dept = d; _cat = null; BuildDepartments(); }));
        }

        _catChips.Children.Clear();
        // Categories are trimmed and empty ones dropped, and only those in the selected department
        // are kept, so " Beer" and "Beer" become one chip.
        var cats = _products.Where(p => _dept == null || p.Department == _dept)
            .Select(p => p.Category?.Trim()).Where(c => !string.IsNullOrEmpty(c)).Select(c => c!)
            .Distinct().OrderBy(c => c).ToList();
        if (cats.Count > 1)
        {
            _catChips.Children.Add(Ui.Chip("All", _cat == null, (_, _) => { _cat = null; BuildDepartments(); }));
            foreach (var c in cats)
                _catChips.Children.Add(Ui.Chip(c, _cat == c, (_, _) => { _cat = c; BuildDepartments(); }));
        }

        BuildTiles();
    }

    private void BuildTiles()
    {
        // A non-empty search ignores the department and category chips and searches every product.
        var text = _search.Text.Trim();
        IEnumerable<Product> list = _products;
        if (text.Length > 0)
        {
            // Every word must appear somewhere in name, category and barcode, case-insensitively
            // and in any order; "cola 500" matches a product named "Cola 500ml".
            var words = text.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            list = list.Where(p => words.All(wd => (p.Name + " " + p.Category + " " + p.Barcode).ToLowerInvariant().Contains(wd)));
        }
        else
        {
            if (_dept != null) list = list.Where(p => p.Department == _dept);
            if (_cat != null) list = list.Where(p => p.Category?.Trim() == _cat);
        }

        _tiles.Children.Clear();
        // At most 300 tiles are built, even when more products match.
        foreach (var p in list.Take(300))
        {
            _tiles.Children.Add(Tile(p));
        }
        // The placeholder is a TextBlock, not a Button, so Search_KeyDown never counts it as a
        // match.
        if (_tiles.Children.Count == 0)
        {
            _tiles.Children.Add(Ui.Text("Nothing matches.", 16, null, "Muted", new Thickness(6)));
        }
    }

    private Button Tile(Product p)
    {
        var body = new StackPanel { Width = 150 };
        body.Children.Add(new TextBlock
        {
            Text = p.Name, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White,
            TextWrapping = TextWrapping.Wrap, Height = 64,
        });
        body.Children.Add(new TextBlock
        {
            Text = Money.Format(p.Price) + (string.IsNullOrEmpty(p.BaseUnit) ? "" : " / " + p.BaseUnit),
            FontSize = 14, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
        });
        var b = new Button
        {
            Content = body,
            Style = Dialogs.Style("Btn"),
            Background = Ui.TileBrush(p.Category ?? p.Name),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(14, 12, 14, 12),
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        b.Click += (_, _) => Add(p);
        return b;
    }

    /// <summary>
    /// On Enter, the text is first tried as an exact barcode. Failing that, it acts only if the
    /// filter left exactly one tile, which it clicks as though tapped.
    /// </summary>
    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        var code = _search.Text.Trim();
        if (code.Length == 0) return;
        var p = Repo.ProductByBarcode(code);
        if (p == null)
        {
            var matches = _tiles.Children.OfType<Button>().ToList();
            // The simulated click goes through Add with scanned false, so quantity prompting
            // follows tap rules and Add clears the search.
            if (matches.Count == 1) matches[0].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            return;
        }
        // The text is cleared before Add, so its later clearing check has nothing to do for scans.
        _search.Text = "";
        Add(p, scanned: true);
    }

    private void Add(Product p, bool scanned = false)
    {
        if (_w.SalesBlocked(showReason: true)) return;
        if (_w.CurrentUser == null) return;

        bool bucket = false, exchange = false;
        // The option dialog appears only when a bucket or exchange price exists. The picked
        // label's prefix decides the mode, so "Single" leaves both flags false, and a cancelled
        // pick (negative index) adds nothing.
        if ((p.IsBucketEligible && p.BucketPrice != null) || (p.IsRefillable && p.RefillPrice != null))
        {
            var options = new List<string> { "Single · " + Money.Format(p.Price) };
            if (p.IsBucketEligible && p.BucketPrice != null) options.Add($"Bucket of {p.BucketSize} · {Money.Format(p.BucketPrice.Value)}");
            if (p.IsRefillable && p.RefillPrice != null) options.Add("Exchange empty · " + Money.Format(p.RefillPrice.Value));
            int pick = Dialogs.Choose(_w, p.Name, options);
            if (pick < 0) return;
            bucket = options[pick].StartsWith("Bucket");
            exchange = options[pick].StartsWith("Exchange");
        }

        var qty = 1.0;
        // AskQtyPrice 1 always asks for a quantity and -1 asks only for tapped Shop items; any
        // other value always adds one. The dialog's default is 1, and null or zero or below
        // cancels the add.
        if (_tenant.AskQtyPrice == 1 || (_tenant.AskQtyPrice == -1 && p.Department == "Shop" && !scanned))
        {
            var n = Dialogs.Number(_w, "How many " + p.Name + "?", 1);
            if (n == null || n <= 0) return;
            qty = n.Value;
        }

        // A refused add shows the exception's message, and the code below still clears the search
        // and refocuses it.
        try { Repo.AddItem(_tabId, p, qty, bucket, exchange, _w.CurrentUser.Id); }
        catch (InvalidOperationException e) { Dialogs.Alert(_w, "Can't add", e.Message); }

        // Clearing after a tap lets the next search start fresh.
        if (_search.Text.Length > 0 && !scanned) _search.Text = "";
        _search.Focus();
    }

    // ------------------------------------------------------------------

    public void Refresh()
    {
        var t = Repo.Tab(_tabId);
        // A tab that is gone or no longer "open" sends the station back to the tab list instead of
        // drawing a stale bill.
        if (t == null || t.Status != "open") { _w.ShowTabs(); return; }

        _header.Text = t.Title;
        _sub.Text = $"Tab #{t.Id} · {t.WaiterName ?? "-"} · opened {t.Age} ago" + (t.IsTakeaway ? " · takeaway" : "");

        var items = Repo.Items(_tabId);
        _lines.Children.Clear();
        if (items.Count == 0)
        {
            _lines.Children.Add(Ui.Text("Nothing on this tab yet - tap a product.", 16, null, "Muted", new Thickness(0, 10, 0, 0)));
        }
        foreach (var it in items) _lines.Children.Add(Line(it));

        var row = Repo.TabRow(_tabId);
        _totals.Children.Clear();
        _totals.Children.Add(new Border { Height = 1, Background = Dialogs.Res("Line"), Margin = new Thickness(0, 6, 0, 10) });
        // The discount is read from the raw tab row, not from the tab object.
        if (Db.D(row, "discount_amount") > 0)
            _totals.Children.Add(Sum("Discount", "-" + Money.Format(Db.D(row, "discount_amount")), 16));
        // The 0.01 threshold ignores floating-point remainders. "Paid so far" and "To pay" appear
        // only after some payment.
        if (t.Paid > 0.01) _totals.Children.Add(Sum("Paid so far", Money.Format(t.Paid), 16));
        _totals.Children.Add(Sum("TOTAL " + (_tenant.Currency ?? ""), Money.Format(t.Total), 30, bold: true));
        if (t.Paid > 0.01) _totals.Children.Add(Sum("To pay", Money.Format(t.Balance), 20, bold: true));
        _totals.Children.Add(new Border { Height = 12 });

        _billBtn.IsEnabled = items.Count > 0;
        // Can always take money against a balance, even with nothing ADDED (a deposit
        // on a bucket order, a part-payment over the phone)
        _payBtn.IsEnabled = items.Count > 0 || t.Balance > 0.01;
        // Deleting is offered only for a tab with no lines and exactly zero paid.
        _dropBtn.Visibility = items.Count == 0 && t.Paid == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private UIElement Line(TabItem it)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The handler captures this line's item, so each ✕ removes its own row.
        var rm = Dialogs.Btn("✕", "BtnDanger", (_, _) => Remove(it));
        rm.MinHeight = 40; rm.Padding = new Thickness(12, 4, 12, 4);
        rm.Margin = new Thickness(10, 0, 0, 0);
        DockPanel.SetDock(rm, Dock.Right);
        row.Children.Add(rm);
        var total = Ui.Text(Money.Format(it.LineTotal), 18, FontWeights.SemiBold);
        total.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(total, Dock.Right);
        row.Children.Add(total);

        var stack = new StackPanel();
        stack.Children.Add(Ui.Text(Money.Qty(it.Qty) + " × " + it.Name + (it.IsBucket ? $" (bucket of {it.BucketSize})" : "") + (it.IsExchange ? " (exchange)" : ""), 17, FontWeights.SemiBold));
        // Lines not yet synced are flagged so staff can see they haven't gone out.
        stack.Children.Add(Ui.Text("@ " + Money.Format(it.UnitPrice) + (it.Synced ? "" : " · not sent yet"), 13, null, "Muted"));
        row.Children.Add(stack);
        return row;
    }

    private static UIElement Sum(string label, string value, double size, bool bold = false)
    {
        var p = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var v = Ui.Text(value, size, bold ? FontWeights.Bold : FontWeights.Normal, bold ? "Teal900" : "Ink");
        DockPanel.SetDock(v, Dock.Right);
        p.Children.Add(v);
        // The label size is capped at 18, so the TOTAL row pairs a 30-point value with an 18-point
        // label.
        p.Children.Add(Ui.Text(label, Math.Min(size, 18), bold ? FontWeights.Bold : FontWeights.Normal, "Muted"));
        return p;
    }

    private void Remove(TabItem it)
    {
        // Inside the free-undo window a brand-new line comes off with no ceremony, so
        // adding then noticing a mistake is not a manager errand.
        var freeUndo = !it.Synced && DateTime.TryParse(it.CreatedAt, System.Globalization.CultureInfo.InvariantCulture,
                           System.Globalization.DateTimeStyles.None, out var added) && DateTime.Now - added < FreeUndo;

        // Approval is needed only when the tenant requires it, the user isn't management and free
        // undo doesn't apply; a null approval result cancels. Every other path still asks a plain
        // confirmation.
        if (_tenant.RemoveNeedsApproval && _w.CurrentUser?.IsManagement != true && !freeUndo)
        {
            if (Dialogs.Approve(_w, $"Remove {Money.Qty(it.Qty)} × {it.Name} ({Money.Format(it.LineTotal)}) from this tab.") == null)
                return;
        }
        else if (!Dialogs.Confirm(_w, "Remove item?", $"Take {Money.Qty(it.Qty)} × {it.Name} off this tab?", "Remove", "Cancel"))
        {
            return;
        }
        Repo.RemoveItem(_tabId, it.Id);
    }

    private void PrintBill()
    {
        // Pushing pending changes before the preview opens; closing the preview returns false and
        // prints nothing.
        SyncService.Nudge();
        if (!PrintService.Preview(_w, _tabId, "Bill · " + _header.Text, "🖨  Print bill", "Close"))
            return;
        // Bill returns null on success or an error message to show.
        var err = PrintService.Bill(_tabId);
        if (err != null) Dialogs.Alert(_w, "Bill not printed", err);
    }

    private void DropTab()
    {
        if (!Dialogs.Confirm(_w, "Delete tab?", "This tab has nothing on it. Delete it?", "Delete", "Cancel")) return;
        // A false result means the tab couldn't be deleted here. The station returns to the tab
        // list either way.
        if (!Repo.DeleteEmptyTab(_tabId)) Dialogs.Alert(_w, "Not deleted",
            "This tab has already reached the cloud - remove it on the web (Tabs) if it was opened by mistake.");
        _w.ShowTabs();
    }
}

/*
 * Lists the managed products as tappable cards and opens a modal form to add or edit one. The list
 * can be narrowed by department chips, a "show switched off" toggle and a search box. The
 * constructor builds the fixed header once and calls Refresh. Refresh rebuilds both the chips and
 * the cards from Repo.ManagedProducts, and chip clicks change _dept or _showOff and then call
 * Refresh again. Edit builds a dialog whose save handler checks the input, awaits
 * SyncService.SaveProductAsync, and on success closes the dialog and refreshes the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Sync;

namespace Obremex.Pos.Views;

public sealed class ProductsView : UserControl, IRefreshable
{
    /// <summary>
    /// The owning window: it is the dialog's owner, supplies CurrentUser.Id for saves, and its
    /// height sizes the dialog.
    /// </summary>
    private readonly StationWindow _w;
    /// <summary>
    /// Card container, emptied and refilled on every Refresh.
    /// </summary>
    private readonly StackPanel _list = new();
    /// <summary>
    /// Holds the department chips and the switched-off toggle, all recreated on every Refresh so
    /// their selected look follows _dept and _showOff.
    /// </summary>
    private readonly WrapPanel _depts = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBox _search = new() { Style = Dialogs.Style("Input"), MinWidth = 260 };
    private readonly TextBlock _count = Ui.Text("", 15, color: "Muted", margin: new(0, 6, 0, 0));
    private string? _dept;                       // clicked a department = show just that one
    private bool _showOff;                       // the switched-off ones are hidden until asked for

    public ProductsView(StationWindow w)
    {
        _w = w;
        var content = new DockPanel { Margin = new Thickness(24) };
        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };

        var bar = new DockPanel();
        var add = Dialogs.Btn("➕  Add product", "BtnPrimary", (_, _) => Edit(null));
        add.Margin = new Thickness(0);
        DockPanel.SetDock(add, Dock.Right);
        bar.Children.Add(add);
        var titleAndSearch = new StackPanel { Orientation = Orientation.Horizontal };
        titleAndSearch.Children.Add(Ui.Text("Products", 26, FontWeights.Bold, "Teal900", new Thickness(0, 0, 24, 0)));
        // Every keystroke reruns Refresh, which reloads products and rebuilds all chips and cards.
        _search.TextChanged += (_, _) => Refresh();
        _search.ToolTip = "Search by name or barcode";
        titleAndSearch.Children.Add(_search);
        var kb = Dialogs.Btn("⌨", "Btn", (_, _) => { _search.Focus(); Ui.TouchKeyboard(); });
        kb.Margin = new Thickness(8, 0, 0, 0);
        titleAndSearch.Children.Add(kb);
        bar.Children.Add(titleAndSearch);
        head.Children.Add(bar);
        head.Children.Add(_depts);
        head.Children.Add(_count);
        DockPanel.SetDock(head, Dock.Top);
        content.Children.Add(head);
        content.Children.Add(Ui.Scroll(_list));
        Content = content;
        // Fills the chips and list for the first time. The search box is already in place, so its
        // empty text means no text filter.
        Refresh();
    }

    public void Refresh()
    {
        var all = Repo.ManagedProducts();
        // department chips - one per department in use
        _depts.Children.Clear();
        // Each chip handler only sets state and calls Refresh, which repaints this chip row with
        // the new selection highlighted.
        _depts.Children.Add(Ui.Chip("All", _dept == null, (_, _) => { _dept = null; Refresh(); }));
        // Chips come only from departments that appear among the loaded products, switched-off
        // ones included, ordered by their display label.
        foreach (var type in all.Select(p => p.Type).Distinct().OrderBy(ProductTypes.Label))
            _depts.Children.Add(Ui.Chip(ProductTypes.Label(type), _dept == type, (_, _) => { _dept = type; Refresh(); }));
        _depts.Children.Add(Ui.Chip("Show switched off", _showOff, (_, _) => { _showOff = !_showOff; Refresh(); }));

        // An empty query skips the text test. Otherwise a product matches if its name contains the
        // query, ignoring case, or its barcode equals it exactly. So "cola" finds "Coca-Cola", but
        // a partial barcode finds nothing.
        var q = _search.Text.Trim();
        // by default only the products still on sale are listed
        var rows = all.Where(p => (_showOff || p.IsActive)
            && (_dept == null || p.Type == _dept)
            && (q.Length == 0 || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || (p.Barcode ?? "") == q)).ToList();
        // Counts every matching row, including those past the 300 shown, and pluralises it: 1
        // gives "1 product", 0 or 2 give "0 products" or "2 products".
        _count.Text = $"{rows.Count} product{(rows.Count == 1 ? "" : "s")} · tap one to edit · changes need the internet";
        _list.Children.Clear();
        foreach (var p in rows.Take(300))            // cap the list - search finds the rest
        {
            var card = new DockPanel();
            // Each iteration has its own p, so every button and card opens the product it was
            // built for.
            var edit = Dialogs.Btn("✏ Edit", "Btn", (_, _) => Edit(p));
            edit.Margin = new Thickness(12, 0, 0, 0);
            // Right-docked children are added before the name column. That way the last child, the
            // left stack, fills whatever width remains.
            edit.MinHeight = 44; DockPanel.SetDock(edit, Dock.Right); card.Children.Add(edit);

            // Switched-off products are greyed out.
            var right = new StackPanel { MinWidth = 120 };
            var price = Ui.Text(Money.Format(p.Price), 20, FontWeights.Bold, p.IsActive ? "Teal900" : "Muted");
            price.TextAlignment = TextAlignment.Right; right.Children.Add(price);
            // A null CostPrice prints "no cost" instead of a formatted amount.
            var cost = Ui.Text(p.CostPrice == null ? "no cost" : "cost " + Money.Format(p.CostPrice.Value), 12, color: "Muted");
            cost.TextAlignment = TextAlignment.Right; right.Children.Add(cost);
            right.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(right, Dock.Right);
            card.Children.Add(right);

            var left = new StackPanel();
            left.Children.Add(Ui.Text(p.Name + (p.IsActive ? "" : "  (switched off)"), 17, FontWeights.SemiBold, p.IsActive ? "Ink" : "Muted"));
            // Builds the grey detail line, for example "Drink · Beer · per bottle · tracks stock".
            // Blank category, unit or barcode are left out.
            var kind = new List<string> { ProductTypes.Label(p.Type) };
            if (!string.IsNullOrWhiteSpace(p.Category)) kind.Add(p.Category!);
            if (!string.IsNullOrWhiteSpace(p.BaseUnit)) kind.Add($"per {p.BaseUnit}");
            if (p.TrackStock) kind.Add("tracks stock");
            if (!string.IsNullOrWhiteSpace(p.Barcode)) kind.Add("▮▯ " + p.Barcode);
            left.Children.Add(Ui.Text(string.Join(" · ", kind), 13, color: "Muted"));
            card.Children.Add(left);

            var clickable = Ui.Card(card, new Thickness(0, 0, 0, 8), 12);
            clickable.Cursor = System.Windows.Input.Cursors.Hand;
            // The handler skips events whose original source is a Button.
            clickable.MouseLeftButtonUp += (_, e) => { if (e.OriginalSource is not Button) Edit(p); };
            _list.Children.Add(clickable);
        }
        // Tells an empty catalogue apart from filters that match nothing.
        if (rows.Count == 0)
            _list.Children.Add(Ui.Text(all.Count == 0 ? "No products yet - add the first one." : "No product matches.", 16, color: "Muted"));
        if (rows.Count > 300)
            _list.Children.Add(Ui.Text($"Showing the first 300 of {rows.Count} - search to find the rest.", 14, color: "Muted"));
    }

    // ---- add / edit -------------------------------------------------------------------
    private void Edit(ManagedProduct? p)
    {
        // p null means adding a new product and every field starts blank or at a default.
        // Otherwise the fields are filled from p.
        var body = new StackPanel();
        // Adds a label and a large text box to the given panel and returns the box so its text can
        // be read at save time.
        TextBox Into(Panel panel, string label, string value)
        {
            panel.Children.Add(Ui.Text(label, 14, FontWeights.SemiBold, "Muted", new Thickness(0, 6, 0, 2)));
            var t = new TextBox { Text = value, Style = Dialogs.Style("Input"), FontSize = 18, MinHeight = 44 };
            panel.Children.Add(t);
            return t;
        }

        var name = Into(body, "Name", p?.Name ?? "");

        body.Children.Add(Ui.Text("Department", 14, FontWeights.SemiBold, "Muted", new Thickness(0, 6, 0, 2)));
        // New products start in the "drink" department. This local is shared by the chip handlers
        // and the save handler.
        var type = p?.Type ?? "drink";
        var types = new WrapPanel();
        // Repaints every department chip after a tap so that only the chosen one shows as
        // selected.
        void PaintTypes()
        {
            types.Children.Clear();
            foreach (var (v, l) in ProductTypes.All)
            {
                var b = Ui.Chip(l, type == v, (_, _) => { type = v; PaintTypes(); });
                // Chips cannot take keyboard focus, so tapping one leaves focus where it was.
                b.Focusable = false;
                types.Children.Add(b);
            }
        }
        PaintTypes();
        body.Children.Add(types);

        var category = Into(body, "Category (e.g. Beer, Soda, Spirits - optional)", p?.Category ?? "");

        var two = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        var leftCol = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        var rightCol = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
        two.Children.Add(leftCol);
        two.Children.Add(rightCol);
        body.Children.Add(two);

        // Formats with the invariant culture and "0.##", so 12.5 shows as "12.5" and 3 as "3".
        // TryNum parses that text back the same way.
        var price = Into(leftCol, "Selling price", p == null ? "" : p.Price.ToString("0.##", CultureInfo.InvariantCulture));
        var cost = Into(rightCol, "Cost price (optional)", p?.CostPrice?.ToString("0.##", CultureInfo.InvariantCulture) ?? "");
        // Save also falls back to "piece" if this box is left blank.
        var unit = Into(body, "Unit (piece, bottle, plate, litre…)", p?.BaseUnit ?? "piece");
        var barcode = Into(body, "Barcode (optional - scan it into this box)", p?.Barcode ?? "");
        var track = new CheckBox { Content = "Track stock (counts, received, what's left)", IsChecked = p?.TrackStock ?? false, FontSize = 16, Margin = new Thickness(0, 12, 0, 4) };
        var active = new CheckBox { Content = "On sale (untick to switch it off on every till)", IsChecked = p?.IsActive ?? true, FontSize = 16, Margin = new Thickness(0, 4, 0, 12) };
        body.Children.Add(track);
        body.Children.Add(active);
        var status = Ui.Text("", 15, FontWeights.SemiBold, "Coral", new Thickness(0, 0, 0, 8));
        body.Children.Add(status);

        // Declared before the buttons so their handlers can close it. It is assigned before
        // ShowDialog, so it is set before any click can happen.
        Window? win = null;
        var actions = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        actions.Children.Add(Dialogs.Btn("⌨  Keyboard", "Btn", (_, _) => Ui.TouchKeyboard()));
        actions.Children.Add(Dialogs.Btn("Cancel", "Btn", (_, _) => win!.Close()));
        // Declared first so the save handler can disable and re-enable its own button.
        Button? save = null;
        save = Dialogs.Btn(p == null ? "Add product" : "Save", "BtnPrimary", async (_, _) =>
        {
            var nameText = name.Text.Trim();
            if (nameText.Length == 0) { status.Text = "Enter the name."; return; }
            // Checks run in order and stop at the first failure, showing its message without
            // saving. A price of 0 or below is refused.
            if (!TryNum(price.Text, out var priceVal) || priceVal <= 0) { status.Text = "Enter a selling price above 0."; return; }
            double? costVal = null;
            // An empty cost box stores null. A cost of 0 is accepted, but a negative one is not.
            if (cost.Text.Trim().Length > 0)
            {
                if (!TryNum(cost.Text, out var c) || c < 0) { status.Text = "The cost price must be a number (or leave it empty)."; return; }
                costVal = c;
            }
            // Disabling save while the await runs stops a second submit of the same form.
            save!.IsEnabled = false; status.Foreground = Dialogs.Res("Muted"); status.Text = "Saving…";
            // Id 0 is sent for a new product, and the current user's id goes with every save.
            var err = await SyncService.SaveProductAsync(p?.Id ?? 0, _w.CurrentUser.Id, nameText, type, category.Text.Trim(),
                unit.Text.Trim().Length == 0 ? "piece" : unit.Text.Trim(), priceVal, costVal,
                track.IsChecked == true, active.IsChecked == true, barcode.Text.Trim());
            // A non-null result is an error message. The form stays open with save enabled again
            // and the message shown in Coral.
            if (err != null) { save.IsEnabled = true; status.Foreground = Dialogs.Res("Coral"); status.Text = err; return; }
            win!.Close();
            Refresh();
        });
        actions.Children.Add(save);
        body.Children.Add(actions);

        var scroll = new ScrollViewer
        {
            Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(400, (_w.ActualHeight > 0 ? _w.ActualHeight : SystemParameters.WorkArea.Height) - 140),
            PanningMode = PanningMode.VerticalOnly
        };
        win = Dialogs.Shell(_w, p == null ? "Add a product" : "Edit · " + p.Name, scroll, 620);
        // Puts the cursor in the name box once the dialog is shown.
        win.Loaded += (_, _) => name.Focus();
        // Blocks until the dialog closes, whether through Cancel, the window itself or a
        // successful save.
        win.ShowDialog();
    }

    /// <summary>
    /// Removes all commas, then parses with the invariant culture, so "1,250.5" gives 1250.5.
    /// Surrounding spaces are trimmed first.
    /// </summary>
    private static bool TryNum(string s, out double v) => double.TryParse(s.Trim().Replace(",", ""),
        NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}

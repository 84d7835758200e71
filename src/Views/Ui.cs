/*
 * Builds the WPF pieces the views share: styled text, cards, chips, stat tiles, panels,
 * label/value rows, a bar chart, a day picker and a touch keyboard launcher. Colours and styles
 * are looked up by key through Dialogs, so callers pass brush names such as "Muted" or "Teal900"
 * rather than brushes. Larger pieces are composed from smaller ones: Stat, Panel and Notice wrap
 * Text in Card, and Tiles lays Stat cards out in a wrap panel. The day helpers handle dates as
 * invariant yyyy-MM-dd strings and never step past the business day they are given.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Obremex.Pos.Views;

public static class Ui
{
    /// <summary>
    /// Wrapping is on by default; callers needing a single line switch it off afterwards, as Bars
    /// and Row do.
    /// </summary>
    public static TextBlock Text(string text, double size = 16, FontWeight? weight = null, string? color = null, Thickness? margin = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        Foreground = Dialogs.Res(color ?? "Ink"),
        TextWrapping = TextWrapping.Wrap,
        Margin = margin ?? new Thickness(0),
    };

    public static Border Card(UIElement child, Thickness? margin = null, double padding = 18) => new()
    {
        Style = Dialogs.Style("Card"),
        Padding = new Thickness(padding),
        Margin = margin ?? new Thickness(0),
        Child = child,
    };

    public static ToggleButton Chip(string text, bool on, RoutedEventHandler click)
    {
        var chip = new ToggleButton
        {
            Content = text,
            IsChecked = on,
            Style = Dialogs.Style("Chip"),
        };
        // The toggle flips its own IsChecked before the handler runs, so the handler sees the new
        // state.
        chip.Click += click;
        return chip;
    }

    // Deterministic tile colour from any stable seed.
    static readonly string[] Palette =
    [
        "#0D5C53", "#B5651D", "#4A90C2", "#7B3F61", "#3E9B4F",
        "#C8963E", "#B23A48", "#3B7A8C", "#8E6CC2", "#D9534F",
    ];

    public static Brush TileBrush(string seed)
    {
        // String hash (seed 17, multiplier 31) that stays the same across runs, so a given seed
        // always gets the same palette colour; the empty seed keeps 17 and picks index 7.
        int h = 17;
        foreach (char c in seed)
            h = unchecked(h * 31 + c);
        // Masking the sign bit keeps the index non-negative after overflow; for "A", h = 17*31 +
        // 65 = 592, and 592 % 10 gives index 2.
        return (Brush)new BrushConverter().ConvertFromString(Palette[(h & 0x7fffffff) % Palette.Length])!;
    }

    public static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        PanningMode = PanningMode.VerticalOnly,
    };

    // Open the touch keyboard: TabTip where present, otherwise the on-screen keyboard.
    public static void TouchKeyboard()
    {
        // CommonProgramW6432 gives the 64-bit Common Files folder even to a 32-bit process; the
        // special folder is the fallback when it is not set.
        string common = Environment.GetEnvironmentVariable("CommonProgramW6432")
            ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
        string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Candidates are tried in order; Sysnative lets a 32-bit process on 64-bit Windows reach
        // the real System32 copy of osk.exe.
        foreach (var path in new[]
                     {
                         Path.Combine(common, "microsoft shared", "ink", "TabTip.exe"),
                         Path.Combine(winDir, "Sysnative", "osk.exe"),
                         Path.Combine(winDir, "System32", "osk.exe"),
                     })
        {
            if (!File.Exists(path)) continue;
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { Obremex.Core.Log.Write("touch keyboard: " + ex.Message); continue; }
            break;
        }
    }

    // KPI tile: label, value and an optional sub-line.
    public static Border Stat(string label, string value, string? sub = null,
        string valueBrush = "Teal900", string? subBrush = null)
    {
        var stack = new StackPanel();
        stack.Children.Add(Text(label, 14, FontWeights.SemiBold, "Muted"));
        stack.Children.Add(Text(value, 28, FontWeights.Bold, valueBrush, new Thickness(0, 2, 0, 0)));
        if (sub != null)
            stack.Children.Add(Text(sub, 13, null, subBrush ?? "Muted", new Thickness(0, 2, 0, 0)));
        // The right and bottom margins space the tiles apart once Tiles wraps them.
        return Card(stack, new Thickness(0, 0, 12, 12), 16);
    }

    // Wrapping grid of stat tiles all at one width, so every row lines up.
    public static WrapPanel Tiles(double tileWidth, params Border[] tiles)
    {
        var wrap = new WrapPanel();
        foreach (var tile in tiles)
        {
            // Fixed widths make every tile the same size regardless of its text, so the wrapped
            // rows form columns.
            tile.Width = tileWidth;
            wrap.Children.Add(tile);
        }
        return wrap;
    }

    public static Border Panel(string title, UIElement body, string? hint = null)
    {
        var stack = new StackPanel();
        // The gap under the title shrinks to 2 when a hint follows, and the hint then carries the
        // 10-unit gap.
        stack.Children.Add(Text(title, 18, FontWeights.Bold, "Teal900", new Thickness(0, 0, 0, hint == null ? 10 : 2)));
        if (hint != null) stack.Children.Add(Text(hint, 13, null, "Muted", new Thickness(0, 0, 0, 10)));
        stack.Children.Add(body);
        return Card(stack, new Thickness(0, 0, 0, 14), 16);
    }

    // Vertical bar chart: one column per period, height = value / max.
    public static UIElement Bars(IReadOnlyList<(string Label, double Value)> points, double height = 150)
    {
        // An empty list gives max 0 and a grid with no columns.
        double max = points.Count == 0 ? 0 : points.Max(p => p.Value);
        // The extra 40 units leave room for the period labels under the bars.
        var grid = new Grid { Height = height + 40 };
        for (int i = 0; i < points.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var col = new DockPanel { Margin = new Thickness(2, 0, 2, 0), ToolTip = points[i].Label + ": " + Core.Money.Format(points[i].Value) };
            // Up to 14 points every label is shown; beyond that only every n-th, e.g. 30 points
            // gives n = 3 and ten labels.
            int every = points.Count <= 14 ? 1 : (int)Math.Ceiling(points.Count / 10.0);
            var lbl = Text(i % every == 0 ? points[i].Label : "", 11, null, "Muted");
            lbl.HorizontalAlignment = HorizontalAlignment.Center;
            lbl.TextWrapping = TextWrapping.NoWrap;
            // The label is docked before the bar is added, so the bar fills the space above it and
            // sits on its bottom edge.
            DockPanel.SetDock(lbl, Dock.Bottom);
            col.Children.Add(lbl);
            var bar = new Border
            {
                Background = Dialogs.Res("Teal500"),
                CornerRadius = new CornerRadius(4, 4, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = max > 0 ? Math.Max(points[i].Value > 0 ? 3 : 0, points[i].Value / max * height) : 0,
            };
            col.Children.Add(bar);
            Grid.SetColumn(col, i);
            grid.Children.Add(col);
        }
        return grid;
    }

    public static DockPanel Row(string label, string value, string? sub = null, bool bold = false, string? valueBrush = null)
    {
        var dock = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        // The amount is docked right and added first so the label stack fills the remaining width
        // and long labels wrap instead of pushing the amount off.
        var amount = Text(value, 16, bold ? FontWeights.Bold : FontWeights.SemiBold, valueBrush ?? "Ink");
        amount.TextWrapping = TextWrapping.NoWrap;
        DockPanel.SetDock(amount, Dock.Right);
        dock.Children.Add(amount);
        var stack = new StackPanel();
        stack.Children.Add(Text(label, 16, bold ? FontWeights.Bold : null));
        if (sub != null) stack.Children.Add(Text(sub, 12, null, "Muted"));
        dock.Children.Add(stack);
        return dock;
    }

    // Day picker: step a day back/forward, or come home to today.
    public static StackPanel DayPicker(Func<string> get, Action<string> set, string businessToday)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var label = Text("", 18, FontWeights.SemiBold, "Teal900", new Thickness(10, 0, 10, 0));
        label.VerticalAlignment = VerticalAlignment.Center;
        label.MinWidth = 150;
        label.TextAlignment = System.Windows.TextAlignment.Center;

        // The label is recomputed from get() after every change, so it always shows the caller's
        // current value.
        void shown() => label.Text = DayLabel(get(), businessToday);
        void step(int days)
        {
            var d = System.DateTime.Parse(get(), System.Globalization.CultureInfo.InvariantCulture).AddDays(days);
            var s = d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // Ordinal comparison works because yyyy-MM-dd strings sort in date order; stepping
            // back has no limit.
            if (string.CompareOrdinal(s, businessToday) > 0) return;   // never a future day
            set(s);
            shown();
        }

        var back = Dialogs.Btn("◀", "Btn", (_, _) => step(-1));
        var fwd = Dialogs.Btn("▶", "Btn", (_, _) => step(1));
        var today = Dialogs.Btn("Today", "Btn", (_, _) => { set(businessToday); shown(); });
        // Margins are reset and heights raised to 44 so the three buttons sit flush and are easy
        // to touch.
        foreach (var b in new[] { back, fwd, today }) { b.Margin = new Thickness(0); b.MinHeight = 44; }
        today.Margin = new Thickness(8, 0, 0, 0);

        row.Children.Add(back); row.Children.Add(label); row.Children.Add(fwd); row.Children.Add(today);
        shown();
        return row;
    }

    public static string DayLabel(string date, string businessToday)
    {
        // Both inputs are parsed with the invariant culture, but the fallback label is formatted
        // in the current culture.
        var d = System.DateTime.Parse(date, System.Globalization.CultureInfo.InvariantCulture);
        var t = System.DateTime.Parse(businessToday, System.Globalization.CultureInfo.InvariantCulture);
        return d == t ? "Today" : d == t.AddDays(-1) ? "Yesterday" : d.ToString("ddd d MMM yyyy");
    }

    public static Border Notice(string text, string brush = "Muted") => Card(
        Text(text, 17, null, brush), new Thickness(0, 0, 0, 14), 16);

    /// <summary>Initials for a name.</summary>
    public static string Initials(string name)
    {
        // Runs of spaces are dropped, so "  Ana  María López " yields "AL" from the first and last
        // words, a single word yields its first letter, and blank input yields "?".
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        return parts.Length >= 2
            ? (parts[0][..1] + parts[^1][..1]).ToUpperInvariant()
            : parts[0][..1].ToUpperInvariant();
    }
}

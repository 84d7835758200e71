/*
 * Builds modal, touch-sized WPF dialogs and returns what the user chose. Shell wraps any body in a
 * borderless card window, and every other dialog uses it. Each dialog first builds its body with
 * buttons whose click handlers write to a local result variable and close the window, then calls
 * Shell and ShowDialog, which blocks until the window closes, and returns that variable. Approve
 * chains the others: it lists management users, picks one with Choose, reads a PIN with PinEntry
 * and checks it through Auth.SignIn. Slip turns printer bytes into an on-screen paper preview
 * through SlipPreview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Obremex.Core.Data;
using Obremex.Core.Logic;
using Obremex.Core.Printing;

namespace Obremex.Pos;

/// <summary>Touch-friendly dialogs - OK, confirm, keypad entry, picklist.</summary>
public static class Dialogs
{
    /// <summary>
    /// The window itself is transparent, since WPF allows transparency only with WindowStyle.None.
    /// The 20-pixel card margin leaves room inside it for the drop shadow. Height follows the
    /// content, while width is fixed by the caller.
    /// </summary>
    public static Window Shell(Window owner, string title, UIElement body, double width = 460)
    {
        var win = new Window
        {
            Owner = owner,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            SizeToContent = SizeToContent.Height,
            Width = width,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title, FontSize = 22, FontWeight = FontWeights.Bold,
            Foreground = Res("Teal900"), Margin = new Thickness(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(body);
        var card = new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(20), Padding = new Thickness(24),
            BorderBrush = Res("Line"), BorderThickness = new Thickness(1), Margin = new Thickness(20),
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = .35 },
            Child = panel,
        };
        win.Content = card;
        // Escape closes without touching any caller's result, so the caller returns its starting
        // value: false, null or -1.
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
        return win;
    }

    /// <summary>
    /// A key missing from the application resources gives null, and a resource of another type
    /// throws InvalidCastException.
    /// </summary>
    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];
    public static Style Style(string key) => (Style)Application.Current.Resources[key];

    /// <summary>
    /// The right and bottom margin of 8 spaces buttons in wrap panels and grids. Width and click
    /// are applied only when given, and callers may attach more handlers later.
    /// </summary>
    public static Button Btn(string text, string style = "Btn", RoutedEventHandler? click = null, double? width = null)
    {
        var b = new Button { Content = text, Style = Style(style), Margin = new Thickness(0, 0, 8, 8) };
        if (width.HasValue) b.Width = width.Value;
        if (click != null) b.Click += click;
        return b;
    }

    public static void Alert(Window owner, string title, string message)
    {
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = message, FontSize = 17, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });
        // The window is declared before the button so the click lambda can capture it; it is
        // assigned after Shell returns, and by the time a click runs it is set.
        Window? win = null;
        body.Children.Add(Btn("OK", "BtnDark", (_, _) => win!.Close()));
        win = Shell(owner, title, body);
        win.ShowDialog();
    }

    public static bool Confirm(Window owner, string title, string message, string yes = "Yes", string no = "Cancel")
    {
        var result = false;
        Window? win = null;
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = message, FontSize = 17, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });
        var row = new WrapPanel();
        // Only the yes button sets true, so the no button, Escape and closing the window all
        // return false.
        row.Children.Add(Btn(yes, "BtnPrimary", (_, _) => { result = true; win!.Close(); }, 160));
        row.Children.Add(Btn(no, "Btn", (_, _) => win!.Close(), 140));
        body.Children.Add(row);
        win = Shell(owner, title, body);
        win.ShowDialog();
        return result;
    }

    /// <summary>The slip in printer-true text form (the ESC/POS bytes' own layout). Returns true when the
    /// print button was pressed.</summary>
    public static bool Slip(Window owner, string title, byte[] slip, int width, string printLabel, string closeLabel = "Close", string? message = null)
    {
        var result = false;
        Window? win = null;
        // opensDrawer reports whether the slip carries the cash drawer pulse; cut positions come back
        // as lines with IsCut set.
        var lines = SlipPreview.Read(slip, width, out var opensDrawer);
        // Column width from the renderer font's measured glyph advance. Scaled lines draw wider but never truncate.
        var mono = new FontFamily("Consolas");
        // Measures one glyph of the same font and size the lines use, at the owner's DPI, so that
        // the columns multiplied by this advance give the on-screen width of a full printer line.
        var glyph = new FormattedText("M", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(mono, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 15,
            Brushes.Black, VisualTreeHelper.GetDpi(owner).PixelsPerDip).WidthIncludingTrailingWhitespace;
        var ink = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));
        // Fixing the width to whole columns keeps each line's wrapping as the printer sets it;
        // rounding up stops a fractional width from cutting the last column. For example, an
        // advance of 8.25 with 48 columns gives 396.
        var document = new StackPanel { Width = Math.Ceiling(glyph * width) };
        foreach (var line in lines)
        {
            if (line.IsCut)
                document.Children.Add(new TextBlock { Text = "✂  - - - - - - - - - - - - - -", FontSize = 12,
                    Foreground = Res("Muted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
            else
            {
                var tb = new TextBlock
                {
                    Text = line.Text.Length == 0 ? " " : line.Text, FontFamily = mono, FontSize = 15,
                    FontWeight = line.Bold ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = ink, HorizontalAlignment = line.Center ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                };
                // LayoutTransform, unlike a render transform, makes the stack reserve the scaled
                // size, so enlarged lines push the following lines down instead of overlapping
                // them.
                if (line.ScaleX > 1 || line.ScaleY > 1)  // double-wide/high tickets grow in place, centre to centre
                    tb.LayoutTransform = new ScaleTransform(line.ScaleX, line.ScaleY);
                document.Children.Add(tb);
            }
        }
        var body = new StackPanel();
        if (message != null)
            body.Children.Add(new TextBlock
            {
                Text = message, FontSize = 18, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, -4, 0, 14),
            });
        var paper = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xFE, 0xF8)),  // the printer's own white
            BorderBrush = Res("Line"), BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 18, 16, 10), HorizontalAlignment = HorizontalAlignment.Center, Child = document,
        };
        body.Children.Add(new ScrollViewer
        {
            Content = paper, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = Math.Max(320, (owner.ActualHeight > 0 ? owner.ActualHeight : SystemParameters.WorkArea.Height) - (message == null ? 260 : 320)),
            PanningMode = PanningMode.Both,
        });
        // The drawer note is shown only when the slip carries the drawer pulse; the slip and the
        // pulse go out together when printed.
        if (opensDrawer)
            body.Children.Add(new TextBlock { Text = "Also opens the cash drawer.", FontSize = 14, Foreground = Res("Muted"), Margin = new Thickness(0, 8, 0, 0) });
        var actions = new UniformGrid { Columns = 2, Margin = new Thickness(0, 14, 0, 0) };
        actions.Children.Add(Btn(closeLabel, "Btn", (_, _) => win!.Close()));
        var printButton = Btn(printLabel, "BtnPrimary", (_, _) => { result = true; win!.Close(); });
        printButton.MinHeight = 58;
        actions.Children.Add(printButton);
        body.Children.Add(actions);
        // The added 32, 48 and 40 match the paper padding, card padding and card margin on both
        // sides. The window never gets narrower than 460, so the 396-pixel example opens at 540.
        win = Shell(owner, title, body, Math.Max(460, glyph * width + 32 + 48 + 40 + 24));
        win.ShowDialog();
        return result;
    }

    /// <summary>
    /// Returns the trimmed text on OK or Enter, which may be empty, and null on Cancel or Escape.
    /// With allowDot false, the dot key becomes "00" for whole-number codes. The display is an
    /// ordinary TextBox, so a physical keyboard can type any character there.
    /// </summary>
    public static string? Keypad(Window owner, string title, string initial = "", bool allowDot = true, string? hint = null)
    {
        string? result = null;
        Window? win = null;
        var display = new TextBox { Text = initial, Style = Style("Input"), FontSize = 32, FontWeight = FontWeights.Bold,
            HorizontalContentAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 12) };
        var panel = new StackPanel();
        if (hint != null)
        {
            panel.Children.Add(new TextBlock { Text = hint, Foreground = Res("Muted"), FontSize = 15, Margin = new Thickness(0, -6, 0, 10), TextWrapping = TextWrapping.Wrap });
        }
        panel.Children.Add(display);
        var grid = new UniformGrid { Columns = 3 };
        bool fresh = true;   // first keypress after OPEN replaces the seeded text (type a fresh code); once you edit (bksp/digit), subsequent keys append
        foreach (var key in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", allowDot ? "." : "00", "0", "⌫" })
        {
            var k = Btn(key);
            k.FontSize = 26; k.MinHeight = 64; k.Margin = new Thickness(0, 0, 8, 8);
            k.Click += (_, _) =>
            {
                // Backspace also ends the fresh state, so after one deletion the next digits
                // append to what remains instead of clearing it.
                if (key == "⌫") { display.Text = display.Text.Length > 0 ? display.Text[..^1] : ""; fresh = false; }
                else
                {
                    // Any first key other than backspace, including "." or "00", wipes the seeded
                    // text before it is added.
                    if (fresh) { display.Text = ""; fresh = false; }
                    // Only the on-screen dot key is checked; a second dot typed on a keyboard is
                    // not blocked here.
                    if (key == "." && display.Text.Contains('.')) return;
                    display.Text += key;
                }
            };
            grid.Children.Add(k);
        }
        panel.Children.Add(grid);
        var actions = new UniformGrid { Columns = 2, Margin = new Thickness(0, 6, 0, 0) };
        actions.Children.Add(Btn("Cancel", "Btn", (_, _) => win!.Close()));
        actions.Children.Add(Btn("OK", "BtnPrimary", (_, _) => { result = display.Text.Trim(); win!.Close(); }));
        panel.Children.Add(actions);
        // Enter in the display accepts just as OK does.
        display.KeyDown += (_, e) => { if (e.Key == Key.Enter) { result = display.Text.Trim(); win!.Close(); } };
        win = Shell(owner, title, panel, 420);
        // Focusing and selecting everything once loaded means keyboard typing also replaces the
        // seeded value.
        win.Loaded += (_, _) => { display.Focus(); display.SelectAll(); };
        win.ShowDialog();
        return result;
    }

    public static double? Number(Window owner, string title, double? initial = null, string? hint = null)
    {
        // The seed is formatted with at most two decimals and a dot, matching the keypad's dot
        // key, so 3.456 shows as "3.46".
        var text = Keypad(owner, title, initial?.ToString("0.##", CultureInfo.InvariantCulture) ?? "", hint: hint);
        // Empty or unparseable text returns null, just as Cancel does; "12.5" gives 12.5, while ""
        // or "1.2x" gives null.
        return text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// A free-text dialog for the physical or on-screen keyboard. It returns the trimmed text,
    /// possibly empty, on OK or Enter, and null on Cancel or Escape.
    /// </summary>
    public static string? Text(Window owner, string title, string initial = "", string? hint = null)
    {
        string? result = null;
        Window? win = null;
        var box = new TextBox { Text = initial, Style = Style("Input"), Margin = new Thickness(0, 0, 0, 14) };
        var panel = new StackPanel();
        if (hint != null)
        {
            panel.Children.Add(new TextBlock { Text = hint, Foreground = Res("Muted"), FontSize = 15, Margin = new Thickness(0, -6, 0, 10), TextWrapping = TextWrapping.Wrap });
        }
        panel.Children.Add(box);
        var actions = new UniformGrid { Columns = 2 };
        actions.Children.Add(Btn("Cancel", "Btn", (_, _) => win!.Close()));
        actions.Children.Add(Btn("OK", "BtnPrimary", (_, _) => { result = box.Text.Trim(); win!.Close(); }));
        panel.Children.Add(actions);
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { result = box.Text.Trim(); win!.Close(); } };
        win = Shell(owner, title, panel, 460);
        win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        win.ShowDialog();
        return result;
    }

    /// <summary>Pick one of a list of labels; returns the index, or -1 if cancelled.</summary>
    public static int Choose(Window owner, string title, IReadOnlyList<string> options, string? hint = null)
    {
        int result = -1;
        Window? win = null;
        var panel = new StackPanel();
        if (hint != null)
        {
            panel.Children.Add(new TextBlock { Text = hint, Foreground = Res("Muted"), FontSize = 15, Margin = new Thickness(0, -6, 0, 10), TextWrapping = TextWrapping.Wrap });
        }
        for (int i = 0; i < options.Count; i++)
        {
            // The C# for-loop variable is shared by all iterations, so each lambda needs its own
            // copy; without it every button would return options.Count.
            int idx = i;
            // The first option gets the primary style as the suggested choice. An empty list
            // leaves only Cancel, which returns -1.
            var b = Btn(options[i], i == 0 ? "BtnPrimary" : "Btn", (_, _) => { result = idx; win!.Close(); });
            b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            b.MinHeight = 58;
            b.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(b);
        }
        panel.Children.Add(Btn("Cancel", "Btn", (_, _) => win!.Close()));
        win = Shell(owner, title, panel, 460);
        win.ShowDialog();
        return result;
    }

    /// <summary>The "manager approval" gate: a supervisor or manager has to step in. Returns the approving
    /// person (null = no one / cancelled / wrong PIN). Two steps: choose who, then type their PIN once.</summary>
    public static User? Approve(Window owner, string why)
    {
        // Only users flagged IsManagement from Repo.Users(true) can approve.
        var people = Repo.Users(true).Where(u => u.IsManagement).ToList();
        if (people.Count == 0)
        {
            Alert(owner, "Approval needed",
                "No supervisor or manager is set up for this business yet - add one on the web, then sync.");
            return null;
        }
        // With one candidate the chooser is skipped and index 0 is used; the reason is passed as
        // the chooser's hint.
        var pick = people.Count == 1 ? 0 : Choose(owner, "Who is approving?", people.Select(m => $"{m.Name} ({m.RoleLabel})").ToList(), why);
        if (pick < 0) return null;
        var who = people[pick];
        var pin = PinEntry(owner, $"{who.Name} - PIN or password", why);
        if (pin == null) return null;  // cancelled
        // A wrong PIN shows an alert and returns null with no second try, so the caller gets the
        // same null for cancel, no approver and a wrong PIN.
        if (Auth.SignIn(who, pin)) return who;
        Alert(owner, "Not approved", "That PIN or password is wrong.");
        return null;
    }

    /// <summary>PIN keypad with masked dots.</summary>
    public static string? PinEntry(Window owner, string title, string? hint = null)
    {
        // Returns the raw, untrimmed password on OK or Enter, which may be empty, and null on
        // Cancel or Escape. Unlike Keypad, the digits run 1 to 9 from the top, phone style, and
        // "C" clears the whole entry.
        string? result = null;
        Window? win = null;
        var box = new PasswordBox { FontSize = 30, Padding = new Thickness(12, 8, 12, 8), MinHeight = 56,
            Margin = new Thickness(0, 0, 0, 12), HorizontalContentAlignment = HorizontalAlignment.Center };
        var panel = new StackPanel();
        if (hint != null) panel.Children.Add(new TextBlock { Text = hint, Foreground = Res("Muted"), FontSize = 15, Margin = new Thickness(0, -6, 0, 10), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(box);
        var grid = new UniformGrid { Columns = 3 };
        foreach (var key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "C", "0", "⌫" })
        {
            var k = Btn(key);
            k.FontSize = 26; k.MinHeight = 64;
            k.Click += (_, _) =>
            {
                if (key == "C") box.Password = "";
                else if (key == "⌫") box.Password = box.Password.Length > 0 ? box.Password[..^1] : "";
                else box.Password += key;
            };
            grid.Children.Add(k);
        }
        panel.Children.Add(grid);
        var actions = new UniformGrid { Columns = 2, Margin = new Thickness(0, 6, 0, 0) };
        actions.Children.Add(Btn("Cancel", "Btn", (_, _) => win!.Close()));
        actions.Children.Add(Btn("OK", "BtnPrimary", (_, _) => { result = box.Password; win!.Close(); }));
        panel.Children.Add(actions);
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { result = box.Password; win!.Close(); } };
        win = Shell(owner, title, panel, 420);
        // Focusing the box once loaded lets a physical keyboard type the PIN and press Enter
        // without touching the screen.
        win.Loaded += (_, _) => box.Focus();
        win.ShowDialog();
        return result;
    }
}

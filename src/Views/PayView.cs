using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Printing;
using Obremex.Core.Sync;

namespace Obremex.Pos.Views;

/// <summary>
/// Payment with full support for split payments and full/balance checkout.
///
/// Typing is a single amount with a target: the amount OR the reference. Touching the reference field routes the
/// keypad into it (so you just type the number — no pop-up keyboard, letters included on the keypad), touching the
/// amount sends it back to the amount. The two fields can never fight over the keys.
/// The on-screen keyboard is still there (⌨) if you really want it.
/// When the amount is more than the bill cash becomes "Change" and is given back, not recorded.
/// </summary>
public sealed class PayView : UserControl
{
    private readonly StationWindow _w;
    private readonly long _tabId;
    private readonly TabSummary _tab;
    private readonly Tenant _tenant;
    private readonly double _due;
    private readonly List<PaymentLine> _lines = new();

    private string _mode = "cash";
    private string _entry = "";
    private bool _fresh = true;

    private readonly TextBlock _amount = Ui.Text("", 44, FontWeights.Bold, "Teal900");
    private readonly TextBlock _amountLabel = Ui.Text("", 15, FontWeights.SemiBold, "Muted");
    private readonly TextBlock _remaining = Ui.Text("", 18, FontWeights.SemiBold, null);
    private readonly StackPanel _splitList = new();
    private readonly WrapPanel _modes = new(), _quick = new();
    private readonly TextBox _reference = new() { Style = Dialogs.Style("Input") };
    private readonly StackPanel _refRow = new() { Margin = new(0, 4, 0, 12) };
    private readonly Border _entryCard;
    private bool _refActive;

    public PayView(StationWindow w, long tabId)
    {
        _w = w;
        _tabId = tabId;
        _tab = Repo.Tab(tabId);
        _tenant = Repo.Tenant();
        // Rounded to two decimals so later comparisons against the 0.01 tolerance aren't thrown
        // off by floating-point noise.
        _due = Math.Round(_tab.Total - _tab.Paid, 2);

        var grid = new Grid { Margin = new Thickness(24) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel();
        var due = new StackPanel();
        due.Children.Add(Ui.Text(_tab.Title + "  ·  Tab #" + _tab.Id, 16, FontWeights.SemiBold, "Muted"));
        due.Children.Add(Ui.Text("Amount due", 15, FontWeights.SemiBold, "Muted", new Thickness(0, 10, 0, 0)));
        due.Children.Add(Ui.Text(_tenant.Currency + " " + Money.Format(_due), 48, FontWeights.Black, "Teal900"));
        var dueCard = Ui.Card(due, new Thickness(0, 0, 0, 14), 18);
        dueCard.Background = Dialogs.Res("AmberSoft");
        left.Children.Add(dueCard);

        var amountCard = new StackPanel();
        amountCard.Children.Add(_amountLabel);
        amountCard.Children.Add(_amount);
        _entryCard = Ui.Card(amountCard, new Thickness(0, 0, 0, 12), 14);
        _entryCard.Cursor = Cursors.Hand;
        _entryCard.PreviewMouseDown += (_, _) => Target(false);
        _entryCard.PreviewTouchDown += (_, _) => Target(false);
        left.Children.Add(_entryCard);

        var pad = new UniformGrid { Columns = 3 };
        foreach (var key in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", "000", "0", "⌫" })
        {
            var b = Dialogs.Btn(key, "Btn", (_, _) => Key(key));
            b.FontSize = 26;
            b.MinHeight = 66;
            // Keypad buttons never take focus, so pressing them leaves focus in the reference box
            // while it is the target.
            b.Focusable = false;
            pad.Children.Add(b);
        }
        left.Children.Add(pad);
        left.Children.Add(_quick);
        grid.Children.Add(Ui.Scroll(left));

        var right = new StackPanel();
        right.Children.Add(Ui.Text("How are they paying?", 15, FontWeights.Bold, "Muted", new Thickness(0, 0, 0, 8)));
        right.Children.Add(_modes);

        _refRow.Children.Add(Ui.Text("Transaction reference", 15, FontWeights.Bold, "Muted", new Thickness(0, 0, 0, 6)));
        _reference.PreviewTouchDown += (_, _) => Target(true);
        _reference.PreviewMouseDown += (_, _) => Target(true);
        // The guard stops a loop: Target(true) itself calls Focus, which would fire this event
        // again.
        _reference.GotKeyboardFocus += (_, _) => { if (!_refActive) Target(true); };
        var keyboard = Dialogs.Btn("⌨", "Btn", (_, _) => { Target(true); Ui.TouchKeyboard(); });
        keyboard.ToolTip = "Letters - opens the Windows touch keyboard";
        keyboard.FontSize = 22;
        keyboard.Margin = new Thickness(8, 0, 0, 0);
        var refBox = new DockPanel();
        DockPanel.SetDock(keyboard, Dock.Right);
        refBox.Children.Add(keyboard);
        refBox.Children.Add(_reference);
        _refRow.Children.Add(refBox);
        _refRow.Children.Add(Ui.Text("Type it on the keypad, or ⌨ for letters. Tap the amount to change it.", 13, null, "Muted", new Thickness(0, 4, 0, 0)));
        right.Children.Add(_refRow);

        var add = Dialogs.Btn("➕  Split - add this and pay the rest another way", "Btn", (_, _) => AddSplit());
        add.Margin = new Thickness(0, 0, 0, 10);
        right.Children.Add(add);
        right.Children.Add(_splitList);
        right.Children.Add(_remaining);

        var complete = Dialogs.Btn("Complete sale", "BtnOk", (_, _) => Complete(false));
        complete.MinHeight = 70;
        complete.FontSize = 24;
        complete.Margin = new Thickness(0, 14, 0, 10);
        right.Children.Add(complete);

        var actions = new UniformGrid { Columns = 2 };
        actions.Children.Add(Dialogs.Btn("Customer will pay later", "Btn", (_, _) => Complete(true)));
        actions.Children.Add(Dialogs.Btn("←  Back to the order", "Btn", (_, _) => _w.OpenTab(_tabId)));
        right.Children.Add(actions);

        var bill = Dialogs.Btn("🧾  See the bill", "Btn", (_, _) =>
        {
            if (!Dialogs.Slip(_w, "Bill · " + _tab.Title, Receipts.Tab(_tabId, AppSettings.Current.PaperChars, false), AppSettings.Current.PaperChars, "🖨  Print bill", "Back to payment"))
                return;
            var error = PrintService.Bill(_tabId);
            if (error != null) Dialogs.Alert(_w, "Bill not printed", error);
        });
        right.Children.Add(bill);

        // Who served this tab — and who washed the car. Tagging at payment time doubles as a safety net: if nobody
        // tagged the tab while it was being worked, the quickest moment to catch it is now. Each button only appears
        // when there is someone on the list.
        var waiters = Repo.TabWaiters();
        if (waiters.Count > 0)
        {
            // A tagged id no longer on the list shows as "#id" rather than as a blank name.
            string WaiterName(long? id) => "🧑‍🍳  Waiter: " + (id is null ? "tap to choose" : waiters.FirstOrDefault(x => x.Id == id).Name ?? ("#" + id));
            Button waiterBtn = null!;
            waiterBtn = Dialogs.Btn(WaiterName(Repo.TaggedWaiter(tabId)), "Btn", (_, _) =>
            {
                var picked = Dialogs.Choose(_w, "Who served this tab?",
                    new[] { "Not tagged" }.Concat(waiters.Select(x => "🧑‍🍳  " + x.Name)).ToList());
                if (picked < 0) return;
                // Index 0 is "Not tagged", so list positions are shifted by one; a negative pick
                // means the dialog was dismissed.
                var id = picked == 0 ? (long?)null : waiters[picked - 1].Id;
                Repo.SetTaggedWaiter(tabId, id);
                waiterBtn.Content = WaiterName(id);
            });
            right.Children.Add(waiterBtn);
        }

        var washers = Repo.TabWashers();
        if (washers.Count > 0)
        {
            string WasherName(long? id) => "🚗  Washed by: " + (id is null ? "tap to choose" : washers.FirstOrDefault(x => x.Id == id).Name ?? ("#" + id));
            Button washerBtn = null!;
            washerBtn = Dialogs.Btn(WasherName(Repo.TaggedWasher(tabId)), "Btn", (_, _) =>
            {
                var picked = Dialogs.Choose(_w, "Who washed the car?",
                    new[] { "Not tagged" }.Concat(washers.Select(x => "🚗  " + x.Name)).ToList());
                if (picked < 0) return;
                var id = picked == 0 ? (long?)null : washers[picked - 1].Id;
                Repo.SetTaggedWasher(tabId, id);
                washerBtn.Content = WasherName(id);
            });
            right.Children.Add(washerBtn);
        }
        var rightCard = Ui.Card(Ui.Scroll(right), null, 18);
        Grid.SetColumn(rightCard, 2);
        grid.Children.Add(rightCard);

        Content = grid;
        // Pre-fill the exact amount so the common case is one tap.
        _entry = Money.Format(_due).Replace(",", "");
        BuildModes();
        Update();
    }

    private double Paid => _lines.Sum(l => l.Amount);
    private double Left => Math.Round(_due - Paid, 2);
    private double Entered => double.TryParse(_entry, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    private void BuildModes()
    {
        _modes.Children.Clear();
        foreach (var mode in PaymentModes.For(_tenant.Country))
        {
            var b = new ToggleButton
            {
                Content = PaymentModes.Label(mode),
                IsChecked = _mode == mode,
                Style = Dialogs.Style("Chip"),
                Focusable = false,
                MinHeight = 56,
                FontSize = 18,
                Padding = new Thickness(22, 8, 22, 8)
            };
            // Switching mode re-targets the keypad: a reference mode goes straight to the
            // reference, and cash goes back to the amount.
            b.Click += (_, _) => { _mode = mode; BuildModes(); Target(NeedsRef); };
            _modes.Children.Add(b);
        }
    }

    private bool NeedsRef => _mode is "momo" or "airtel" or "mpesa" or "card";

    /// <summary>Where the keypad is typing: the amount, or the transaction reference.</summary>
    private void Target(bool reference)
    {
        // The reference can take the keypad only in a mode that needs one; otherwise the request
        // quietly falls back to the amount.
        _refActive = reference && NeedsRef;
        if (_refActive)
        {
            _reference.Focus();
            _reference.CaretIndex = _reference.Text.Length;
        }
        else if (_reference.IsKeyboardFocused)
        {
            // Focus is dropped from the reference box so hardware keys and the caret stop going
            // there once the keypad is back on the amount.
            Keyboard.ClearFocus();
        }
        Update();
    }

    private void Key(string k)
    {
        if (_refActive)
        {
            var t = _reference.Text;
            _reference.Text = k == "⌫" ? (t.Length > 0 ? t[..^1] : "") : t + k;
            _reference.CaretIndex = _reference.Text.Length;
            _reference.Focus();
            return;
        }
        // Backspace edits the pre-filled figure in place rather than clearing it, so clearing
        // _fresh keeps the next digit appending.
        if (k == "⌫") { _entry = _entry.Length > 0 ? _entry[..^1] : ""; _fresh = false; }
        else
        {
            // The first key after a pre-fill, a quick chip or a split replaces the amount instead
            // of appending to it.
            if (_fresh) { _entry = ""; _fresh = false; }
            // Input is capped at 12 characters, so the parsed double stays well within exact
            // whole-number range.
            if (_entry.Length < 12) _entry += k;
        }
        Update();
    }

    private void Update()
    {
        _amountLabel.Text = _mode == "cash" ? "Cash received" : PaymentModes.Label(_mode) + " amount";
        _amount.Text = Money.Format(Entered);
        _refRow.Visibility = NeedsRef ? Visibility.Visible : Visibility.Collapsed;

        _entryCard.BorderBrush = Dialogs.Res(_refActive ? "Line" : "Teal500");
        _entryCard.BorderThickness = new Thickness(_refActive ? 1 : 2.5);
        _reference.BorderBrush = Dialogs.Res(_refActive ? "Teal500" : "Line");
        _reference.BorderThickness = new Thickness(_refActive ? 2.5 : 1.5);

        _quick.Children.Clear();
        _quick.Margin = new Thickness(0, 6, 0, 0);
        var left = Left;
        List<double> suggestions = new() { left };
        if (_mode == "cash")
            foreach (var step in new[] { 5000, 10000, 20000, 50000, 100000 })
            {
                // Rounds the remainder up to the next round note total for quick cash chips.
                // Example: 7,300 left gives 10,000, 20,000, 50,000 and 100,000; a step equal to
                // the remainder is skipped because next > left fails.
                var next = Math.Ceiling(left / step) * step;
                if (next > left && !suggestions.Contains(next)) suggestions.Add(next);
            }
        // Only positive values are shown, so nothing is suggested once the bill is covered, and at
        // most five chips appear.
        foreach (var value in suggestions.Where(v => v > 0).Take(5))
        {
            var chip = Dialogs.Btn(Money.Format(value), "Btn", (_, _) =>
            {
                _entry = value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                _fresh = true;
                Target(false);
            });
            chip.Focusable = false;
            _quick.Children.Add(chip);
        }

        _splitList.Children.Clear();
        foreach (var line in _lines)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var remove = Dialogs.Btn("✕", "BtnDanger", (_, _) => { _lines.Remove(line); Update(); });
            remove.MinHeight = 36;
            remove.Padding = new Thickness(10, 2, 10, 2);
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(Ui.Text(PaymentModes.Label(line.Mode) + (string.IsNullOrEmpty(line.Reference) ? "" : " (" + line.Reference + ")") + "  ·  " + Money.Format(line.Amount), 17, FontWeights.SemiBold, null));
            _splitList.Children.Add(row);
        }

        var remaining = Math.Round(Left - Entered, 2);
        // Change is only shown for cash; a non-cash overshoot falls through to "Paid in full"
        // here, and Current rejects it at checkout anyway.
        _remaining.Text = remaining < -0.01 && _mode == "cash"
            ? "Change to give: " + Money.Format(-remaining)
            : remaining > 0.01 ? Money.Format(remaining) + " still to pay" : "Paid in full";
        _remaining.Foreground = Dialogs.Res(remaining < -0.01 ? "Ok" : remaining > 0.01 ? "Coral" : "Teal900");
    }

    private PaymentLine? Current(bool allowZero)
    {
        double amount = Entered;
        // allowZero lets Complete treat an empty keypad as "no extra line" without an alert, once
        // split lines already cover part of the bill.
        if (amount <= 0) return allowZero ? null : Fail("Enter the amount.");
        var left = Left;
        // The 0.01 tolerance absorbs rounding left over from the two-decimal remainder.
        if (_mode != "cash" && amount > left + 0.01)
            return Fail(PaymentModes.Label(_mode) + " can't be more than what's left (" + Money.Format(left) + ") - only cash can.");
        var reference = _reference.Text.Trim();
        // Only M-Pesa and card block on an empty reference. Momo and Airtel show the reference
        // field but accept a blank one.
        if ((_mode == "mpesa" || _mode == "card") && reference.Length == 0)
            return Fail("Enter the " + PaymentModes.Label(_mode) + " reference.");
        // Cash is capped at what is left, and never below zero, so overpayment is never recorded;
        // the excess is handed back as change. Other methods keep the exact figure, which the
        // check above keeps within the remainder.
        return new PaymentLine(_mode, _mode == "cash" ? Math.Min(amount, Math.Max(left, 0)) : amount,
            reference.Length == 0 ? null : reference);
    }

    private PaymentLine? Fail(string message)
    {
        Dialogs.Alert(_w, "Check the payment", message);
        return null;
    }

    /// <summary>Splits off part of the bill, then leaves the rest for another method.</summary>
    private void AddSplit()
    {
        var line = Current(allowZero: false);
        // Even with allowZero false, a capped cash line can come out as zero when nothing is left,
        // so such a line is never added to the split.
        if (line == null || line.Amount <= 0) return;
        _lines.Add(line);
        _reference.Text = "";
        // After a split, the keypad is refilled with the new remainder and marked fresh, so one
        // tap completes and the first digit typed replaces it.
        _entry = Math.Max(Left, 0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        _fresh = true;
        // Mode goes back to cash, and the reference is cleared above, so the next part starts from
        // the common default rather than carrying over the last method.
        _mode = "cash";
        BuildModes();
        Target(false);
    }

    /// <summary>
    /// Closes the tab. With lines entered, the keypad amount is ADDED as one more payment — so a single amount can be
    /// paid by several methods without touching "Split" first. A figure that equals the rest of the bill in another
    /// method stays a plain one-method payment; the split list is what records a genuine split.
    /// </summary>
    private void Complete(bool payLater)
    {
        // A copy of the split list, so a cancelled confirm or a failed close leaves _lines
        // untouched for another try.
        var effective = new List<PaymentLine>(_lines);
        double change = 0;
        if (!payLater)
        {
            var typed = Entered;
            double leftAfterLines = Math.Round(_due - effective.Sum(l => l.Amount), 2);
            // With split lines already present, an empty keypad is allowed and simply adds
            // nothing; with no lines, a zero amount is an error.
            if (Current(allowZero: effective.Count > 0) is { } line)
            {
                // Change is measured against what was left before this line, from the raw typed
                // figure, because the cash line itself was capped at that remainder. Example:
                // 7,000 left, 10,000 typed gives a 7,000 cash line and 3,000 change.
                if (line.Mode == "cash" && typed > leftAfterLines) change = Math.Round(typed - leftAfterLines, 2);
                effective.Add(line);
            }
            else if (effective.Count == 0 || typed > 0) return;
        }

        double paid = effective.Sum(l => l.Amount);
        var unrecorded = Math.Round(_due - paid, 2);
        // A credit balance must be tied to a table or a named customer; otherwise nobody could be
        // chased for it.
        if (unrecorded > 0.01 && string.IsNullOrWhiteSpace(_tab.TableNumber) && string.IsNullOrWhiteSpace(_tab.CustomerName))
        {
            Dialogs.Alert(_w, "Who owes it?", "Leaving a balance on credit needs a table or a customer on this tab - add the full payment, or open the tab for a named customer.");
            return;
        }
        // Deliberately NOT titled "Unpaid balance": that wording could be mistaken for the bill total still being due — it
        // says plainly what's left on credit, so nobody over-collects from the next customer.
        if (unrecorded > 0.01 && !Dialogs.Confirm(_w, "Leave on credit?",
            Money.Format(unrecorded) + " will be left on credit for " + _tab.Title + ".", "Yes, on credit", "Cancel")) return;

        try
        {
            // All payment lines go in one call, so the tab closes with the full set of lines or,
            // on failure, not at all as far as this screen is concerned.
            Repo.CloseTab(_tabId, effective, _w.CurrentUser.Id);
        }
        catch (InvalidOperationException ex)
        {
            // The tab could not be closed. Say so plainly — never settle it silently. The page stays,
            // with its split lines and amount, for another try; only a tab no longer open goes back.
            Dialogs.Alert(_w, "Not closed", ex.Message);
            if (Repo.Tab(_tabId)?.Status != "open") _w.ShowTabs();
            return;
        }
        // Nudge runs only after a successful close, so nothing is pushed for a tab that stayed
        // open.
        SyncService.Nudge();

        // The drawer opens only when a cash line exists and the setting allows it; a card-only
        // sale never kicks the drawer.
        bool openedDrawer = effective.Any(l => l.Mode == "cash") && AppSettings.Current.OpenDrawerOnCash;

        // Auto-print: when configured, the receipt goes to the till silently - the cashier must not have to remember to
        // press print after every sale. With it switched off, the drawer kick is still automatic on a cash sale.
        string? printError = null;
        if (AppSettings.Current.AutoPrintOnClose) printError = PrintService.Receipt(_tabId, openCashDrawer: openedDrawer);
        else if (openedDrawer) printError = PrintService.OpenDrawer();

        var result = change > 0.01 ? "Give change: " + _tenant.Currency + " " + Money.Format(change)
                   : unrecorded > 0.01 ? Money.Format(unrecorded) + " left on credit." : "Paid in full.";
        if (printError != null) result += "\n\nReceipt not printed: " + printError;

        // Without auto-print, or after a failed one, the cashier is offered the receipt - as a preview when that is
        // switched on, so a mistake is caught before paper is used. After a successful auto-print only the result shows.
        if (!AppSettings.Current.AutoPrintOnClose || printError != null)
        {
            if (AppSettings.Current.PreviewBeforePrint
                    ? Dialogs.Slip(_w, "Sale complete", Receipts.Tab(_tabId, AppSettings.Current.PaperChars, false), AppSettings.Current.PaperChars, "🖨  Print receipt", "Done", result)
                    : Dialogs.Confirm(_w, "Sale complete", result, "Print receipt", "Done"))
            {
                // The drawer is not opened again here; it was already kicked on close when that
                // applied.
                var reprintError = PrintService.Receipt(_tabId, openCashDrawer: false);
                if (reprintError != null) Dialogs.Alert(_w, "Receipt not printed", reprintError);
            }
        }
        else
        {
            Dialogs.Alert(_w, "Sale complete", result);
        }
        _w.ShowTabs();
    }
}

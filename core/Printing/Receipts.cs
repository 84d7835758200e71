using System.Globalization;
using System.Text;
using Obremex.Core.Data;

namespace Obremex.Core.Printing;

/// <summary>
/// Bills and receipts as ESC/POS bytes for a receipt printer, laid out at the paper's characters per line (48 on
/// 80 mm, 32 on 58 mm). SlipPreview reads the same bytes back for the on-screen preview.
/// </summary>
public static class Receipts
{
    internal const byte Esc = 0x1B, Gs = 0x1D, Lf = 0x0A;

    /// <summary>The text is sent in the printer's Windows-1252 code table (ESC t 16); Latin-1 covers the names.</summary>
    internal static readonly Encoding Text = Encoding.Latin1;

    /// <summary>
    /// A bill while the tab is open (what is paid and what is left), a receipt once it is closed (each payment and
    /// any credit left). Cut at the end; the drawer pulse only when asked for.
    /// </summary>
    public static byte[] Tab(long tabId, int width, bool kickDrawer = false)
    {
        var tab = Repo.Tab(tabId) ?? throw new InvalidOperationException("That tab is no longer on this till.");
        var tenant = Repo.Tenant();
        var row = Repo.TabRow(tabId);
        var closed = tab.Status != "open";
        var at = closed && row?["closed_at"] is string c ? DateTime.Parse(c, CultureInfo.InvariantCulture) : DateTime.Now;

        var s = new Slip(width);
        if (kickDrawer) s.Raw(Esc, (byte)'p', 0, 25, 250);
        s.Center(true).Bold(true).Size(2, 2).Wrapped(tenant?.Name ?? "Receipt").Size(1, 1);
        s.Line(closed ? "RECEIPT" : "BILL").Bold(false).Wrapped(tab.Title).Center(false).Feed();
        s.Pair("Tab #" + tab.Id, at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        if (tab.WaiterName != null) s.Wrapped("Served by " + tab.WaiterName);
        s.Rule();
        foreach (var it in Repo.Items(tabId))
            s.Pair(Money.Qty(it.Qty) + " x " + it.Name + (it.IsBucket ? $" (bucket of {it.BucketSize})" : "")
                + (it.IsExchange ? " (exchange)" : ""), Money.Format(it.LineTotal));
        s.Rule();
        var discount = Db.D(row, "discount_amount");
        if (discount > 0) s.Pair("Discount", "-" + Money.Format(discount));
        s.Bold(true).Pair(("TOTAL " + tenant?.Currency).Trim(), Money.Format(tab.Total)).Bold(false);
        if (!closed)
        {
            if (tab.Paid > 0.01) s.Pair("Paid so far", Money.Format(tab.Paid)).Bold(true).Pair("TO PAY", Money.Format(tab.Balance)).Bold(false);
        }
        else
        {
            foreach (var p in Repo.Payments(tabId))
                s.Pair(PaymentModes.Label(p.Mode) + (string.IsNullOrEmpty(p.Reference) ? "" : " " + p.Reference), Money.Format(p.Amount));
            if (tab.Balance > 0.01) s.Bold(true).Pair("Left on credit", Money.Format(tab.Balance)).Bold(false);
        }
        s.Rule().Center(true).Line(closed ? "Thank you!" : "This is not a receipt.").Center(false);
        return s.Cut();
    }

    /// <summary>Only the cash drawer pulse, for "Open cash drawer" and cash sales without a receipt.</summary>
    public static byte[] DrawerOnly() => [Esc, (byte)'@', Esc, (byte)'p', 0, 25, 250];

    /// <summary>A page to check a new printer: its name, the width chosen and a ruler across the full line.</summary>
    public static byte[] TestPage(string? businessName, string printer, int width)
    {
        var s = new Slip(width);
        s.Center(true).Bold(true).Size(2, 2).Wrapped(businessName ?? "Obremex").Size(1, 1).Line("Test page").Bold(false);
        s.Center(false).Feed().Wrapped("Printer: " + printer).Line($"Paper: {width} characters a line");
        s.Line(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Rule();
        s.Line(string.Concat(Enumerable.Range(1, width).Select(i => (char)('0' + i % 10))));
        s.Rule().Center(true).Line("If this looks right, the printer is ready.");
        return s.Cut();
    }

    /// <summary>Builds one slip: text lines and the ESC/POS commands around them.</summary>
    private sealed class Slip
    {
        private readonly MemoryStream _bytes = new();
        private readonly int _width;
        private int _scale = 1;

        public Slip(int width)
        {
            _width = width;
            Raw(Esc, (byte)'@', Esc, (byte)'t', 16);
        }

        public Slip Raw(params byte[] b) { _bytes.Write(b); return this; }
        public Slip Center(bool on) => Raw(Esc, (byte)'a', (byte)(on ? 1 : 0));
        public Slip Bold(bool on) => Raw(Esc, (byte)'E', (byte)(on ? 1 : 0));

        public Slip Size(int x, int y)
        {
            _scale = x;
            return Raw(Gs, (byte)'!', (byte)(((x - 1) << 4) | (y - 1)));
        }

        public Slip Line(string text)
        {
            _bytes.Write(Text.GetBytes(text));
            _bytes.WriteByte(Lf);
            return this;
        }

        public Slip Feed() => Line("");
        public Slip Rule() => Line(new string('-', _width));

        /// <summary>Text broken at spaces so no word is split across the paper's edge.</summary>
        public Slip Wrapped(string text)
        {
            foreach (var line in Wrap(text, _width / _scale)) Line(line);
            return this;
        }

        /// <summary>A label on the left and an amount on the right; a long label wraps onto the lines below.</summary>
        public Slip Pair(string left, string right)
        {
            var room = Math.Max(8, _width - right.Length - 1);
            var lines = Wrap(left, room);
            Line(lines[0].PadRight(room) + " " + right.PadLeft(_width - room - 1));
            foreach (var more in lines.Skip(1)) Line("  " + more);
            return this;
        }

        public byte[] Cut()
        {
            Raw(Gs, (byte)'V', 66, 3);
            return _bytes.ToArray();
        }
    }

    internal static List<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        var line = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var w = word;
            while (w.Length > width)
            {
                if (line.Length > 0) { lines.Add(line); line = ""; }
                lines.Add(w[..width]);
                w = w[width..];
            }
            if (line.Length == 0) line = w;
            else if (line.Length + 1 + w.Length <= width) line += " " + w;
            else { lines.Add(line); line = w; }
        }
        if (line.Length > 0 || lines.Count == 0) lines.Add(line);
        return lines;
    }
}

using System.Diagnostics;
using System.IO;
using Obremex.Core;
using Obremex.Core.Data;
using Obremex.Core.Printing;

namespace Obremex.Pos;

/// <summary>
/// Prints the till's jobs. The printing methods return null on success - or the message to show the cashier, so a
/// print problem is never a silent one. The receipt layout lives in Obremex.Core.
/// </summary>
public static class PrintService
{
    /// <summary>Interim bill - printed as many times as the bill-copies setting says (at least once), then
    /// marked as printed.</summary>
    public static string? Bill(long tabId)
    {
        // Every job goes through Run, so any exception becomes the returned cashier message.
        return Run(() =>
        {
            // A setting of zero or below still prints one copy.
            var copies = Math.Max(1, AppSettings.Current.BillCopies);
            for (var i = 0; i < copies; i++)
                RawPrinter.Send(Printer(), Receipts.Tab(tabId, AppSettings.Current.PaperChars));
            // Reached only when every copy was sent; a failure partway leaves the bill unmarked.
            Repo.MarkBillPrinted(tabId);
        });
    }

    /// <summary>The customer receipt after a sale. Optionally kicks the cash drawer.</summary>
    public static string? Receipt(long tabId, bool openCashDrawer)
    {
        return Run(() =>
        {
            RawPrinter.Send(Printer(), Receipts.Tab(tabId, AppSettings.Current.PaperChars, openCashDrawer));
        });
    }

    /// <summary>Shows the receipt before printing when the preview setting is on. Returns false to cancel
    /// the print only.</summary>
    public static bool Preview(System.Windows.Window owner, long tabId, string title, string printLabel,
                               string closeLabel = "Close", string? message = null)
    {
        var settings = AppSettings.Current;
        // With preview off this returns true without building the receipt.
        return !settings.PreviewBeforePrint
            || Dialogs.Slip(owner, title, Receipts.Tab(tabId, settings.PaperChars),
                            settings.PaperChars, printLabel, closeLabel, message);
    }

    /// <summary>Opens the cash drawer without printing a receipt.</summary>
    public static string? OpenDrawer()
    {
        return Run(() => RawPrinter.Send(Printer(), Receipts.DrawerOnly()));
    }

    /// <summary>Prints a test page so a new printer can be checked on the spot.</summary>
    public static string? Test(string printer, int width)
    {
        // Uses the printer and width passed in, not the saved ones, so a printer can be tested
        // before it is chosen.
        return Run(() => RawPrinter.Send(printer, Receipts.TestPage(Repo.Tenant()?.Name, printer, width)));
    }

    private static string Printer()
    {
        var s = AppSettings.Current;
        // A guessed printer is saved only when one was found, so the guess is retried on the next
        // print while none matches.
        if (string.IsNullOrWhiteSpace(s.PrinterName))
        {
            s.PrinterName = RawPrinter.Guess();
            if (s.PrinterName != null) s.Save();
        }
        return s.PrinterName
               ?? throw new InvalidOperationException("No receipt printer chosen - set it in Settings > Printer.");
    }

    private static string? Run(Action go)
    {
        // e.Message is shown as it stands, so exceptions thrown for the cashier should carry
        // readable text.
        try { go(); return null; }
        catch (Exception e) { Log.Write("print failed: " + e.Message); return e.Message; }
    }

    /// <summary>Runs the receipt printer installer elevated. Returns null when it was started.</summary>
    public static string? RunInstaller()
    {
        var script = Path.Combine(AppContext.BaseDirectory, "tools", "Install-ReceiptPrinter.ps1");
        // Checked up front because a missing file would otherwise only show inside the elevated
        // PowerShell window.
        if (!File.Exists(script)) return "The printer installer is missing: " + script;
        try
        {
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\"")
            { UseShellExecute = true, Verb = "runas" });
            return null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "The installer needs administrator permission - choose Yes when Windows asks.";
        }
    }
}

/*
 * Hands a byte array to the Windows spooler as one raw job, and lists and picks installed
 * printers. Send follows the spooler's fixed order: open the queue, start a document, start a
 * page, write, end the page, end the document, close. Its finally blocks end a started document
 * and close an opened handle even when a later step throws. Guess searches the names from
 * Installed in two passes, preferring the app's own queue over generic receipt-printer keywords.
 */
using System.Runtime.InteropServices;

namespace Obremex.Pos;

/// <summary>
/// Sends ready-made bytes straight to a Windows printer queue, bypassing the driver's layout - receipt
/// printers understand their own commands (cut, drawer kick) only when they arrive raw.
/// </summary>
public static class RawPrinter
{
    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(nint handle, int level, [In] DocInfo doc);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint handle, byte[] bytes, int count, out int written);

    /// <summary>Sends the bytes as one raw job. Throws with a message fit for the cashier when it fails.</summary>
    public static void Send(string printer, byte[] bytes)
    {
        // The handle is valid only once OpenPrinter succeeds, which is why the try that closes it
        // begins after this check.
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero))
            throw new InvalidOperationException("Can't open the printer \"" + printer + "\" - is it installed and switched on?");
        try
        {
            // Level 1 tells the spooler the structure is DOC_INFO_1, whose three string fields
            // DocInfo mirrors in order.
            if (!StartDocPrinter(handle, 1, new DocInfo()))
                throw new InvalidOperationException("The printer refused the job.");
            try
            {
                StartPagePrinter(handle);
                // A short write counts as failure: with 120 bytes sent and 100 written, the job
                // throws even though WritePrinter returned true.
                if (!WritePrinter(handle, bytes, bytes.Length, out var written) || written != bytes.Length)
                    throw new InvalidOperationException("Not everything reached the printer - check the cable and paper.");
                EndPagePrinter(handle);
            }
            finally
            {
                EndDocPrinter(handle);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>The printers installed on this computer.</summary>
    public static List<string> Installed()
    {
        var list = new List<string>();
        foreach (string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            list.Add(name);
        return list;
    }

    /// <summary>Picks the likeliest receipt printer - our own queue first, then anything that looks like one.</summary>
    public static string? Guess()
    {
        // Each pass enumerates the installed printers again; if neither pass matches, including
        // when no printers are installed, the result is null.
        var name = Installed().FirstOrDefault(p => p.Contains("Obremex", StringComparison.OrdinalIgnoreCase));
        // The fallback takes the first name containing any keyword; the "80" test matches any name
        // with those digits, such as "Thermal 80".
        name ??= Installed().FirstOrDefault(p =>
            p.Contains("XP-", StringComparison.OrdinalIgnoreCase)
            || p.Contains("Xprinter", StringComparison.OrdinalIgnoreCase)
            || p.Contains("POS", StringComparison.OrdinalIgnoreCase)
            || p.Contains("80", StringComparison.OrdinalIgnoreCase)
            || p.Contains("Receipt", StringComparison.OrdinalIgnoreCase));
        return name;
    }

    /// <summary>
    /// Sequential layout keeps the field order the spooler reads; a null OutputFile sends the job
    /// to the printer itself, and DataType "RAW" passes the bytes on without driver processing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name = "Obremex receipt";
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
    }
}

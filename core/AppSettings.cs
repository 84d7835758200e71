using System.Text.Json;

namespace Obremex.Core;

/// <summary>
/// This PC's settings, kept as JSON in the data folder. Loaded once; screens change a member and call Save.
/// </summary>
public sealed class AppSettings
{
    private static AppSettings? _current;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string File => Path.Combine(AppPaths.DataDir, "settings.json");

    /// <summary>The settings of this PC, read from disk on first use.</summary>
    public static AppSettings Current => _current ??= Load();

    public string? CloudUrl { get; set; }
    public string? TenantSlug { get; set; }
    /// <summary>Handed over by pairing; proves this till to the cloud service.</summary>
    public string? Secret { get; set; }
    public bool SetupComplete { get; set; }
    public string? PrinterName { get; set; }
    /// <summary>Characters on a receipt line: 48 on 80 mm paper, 32 on 58 mm.</summary>
    public int PaperChars { get; set; } = 48;
    public int BillCopies { get; set; } = 1;
    public bool PreviewBeforePrint { get; set; }
    public bool AutoPrintOnClose { get; set; }
    public bool OpenDrawerOnCash { get; set; }
    /// <summary>"single" or "dual" (cashier and waiter stations on two screens).</summary>
    public string StationLayout { get; set; } = "single";
    /// <summary>Online orders waiting on the web, as the last reference download counted them.</summary>
    public int PendingOnlineOrders { get; set; }
    public bool AutoSync { get; set; } = true;

    public void Save()
    {
        var temp = File + ".tmp";
        // Written beside the file first, so a power cut mid-save never leaves half a settings file.
        System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        System.IO.File.Move(temp, File, overwrite: true);
    }

    /// <summary>Forgets every setting, as on a new PC.</summary>
    public static void Reset()
    {
        if (System.IO.File.Exists(File)) System.IO.File.Delete(File);
        _current = new AppSettings();
    }

    private static AppSettings Load()
    {
        try
        {
            if (System.IO.File.Exists(File))
                return JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(File), Json) ?? new AppSettings();
        }
        catch (Exception e) { Log.Write("settings unreadable, starting fresh: " + e.Message); }
        return new AppSettings();
    }
}

using System.Globalization;

namespace Obremex.Core;

/// <summary>Amounts and quantities as the cashier reads them, the same on every Windows language.</summary>
public static class Money
{
    /// <summary>Comma thousands, dot decimals, decimals only when there are some: 12500 → "12,500", 12.5 → "12.5".</summary>
    public static string Format(double amount) => Rounded(amount, 2).ToString("#,0.##", CultureInfo.InvariantCulture);

    /// <summary>A quantity: "2", "1.5", "0.25".</summary>
    public static string Qty(double qty) => Rounded(qty, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Rounded, with a tiny negative (a balance of -0.001) shown as 0 rather than "-0".</summary>
    private static double Rounded(double v, int decimals) => Math.Round(v, decimals) is var r && r == 0 ? 0 : r;
}

using System.Globalization;

namespace Obremex.Core.Data;

/// <summary>The business this till is paired with.</summary>
public sealed record Tenant(long Id, string Name, string? Slug, string? Currency, string? Country,
    int AskQtyPrice, bool RemoveNeedsApproval);

/// <summary>A member of staff, as the web set them up.</summary>
public sealed record User(long Id, string Name, string Role)
{
    public string RoleLabel => Role switch
    {
        "cashier" => "Cashier",
        "waiter" => "Waiter",
        "supervisor" => "Supervisor",
        "manager" => "Manager",
        "director" => "Director",
        "car_washer" => "Car washer",
        "linen_attendant" => "Linen attendant",
        _ => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Role.Replace('_', ' ')),
    };

    /// <summary>Supervisors and above approve removals and change the till's settings.</summary>
    public bool IsManagement => Role is "supervisor" or "manager" or "director";

    public bool CanSeeDashboard => Role is "manager" or "director";
}

/// <summary>A product on sale, as the ordering screen shows it.</summary>
public sealed record Product(long Id, string Name, string Type, string? Category, string? BaseUnit, double Price,
    double? CostPrice, string? Barcode, bool IsBucketEligible, double? BucketPrice, int? BucketSize,
    bool IsRefillable, double? RefillPrice)
{
    public string Department => ProductTypes.Label(Type);
}

/// <summary>A product as the Products screen edits it, switched-off ones included.</summary>
public sealed record ManagedProduct(long Id, string Name, string Type, string? Category, string? BaseUnit,
    double Price, double? CostPrice, bool TrackStock, bool IsActive, string? Barcode);

/// <summary>One tab with its money worked out.</summary>
public sealed record TabSummary(long Id, string? TableNumber, string? CustomerName, string? WaiterName,
    DateTime OpenedAt, bool IsTakeaway, string Status, double Total, double Paid, bool BillPrinted, string Source,
    int ItemCount)
{
    public string Title => !string.IsNullOrWhiteSpace(TableNumber) ? "Table " + TableNumber
        : !string.IsNullOrWhiteSpace(CustomerName) ? CustomerName!
        : IsTakeaway ? "Takeaway #" + Id
        : "Tab #" + Id;

    public double Balance => Math.Round(Total - Paid, 2);

    /// <summary>How long the tab has been open: "5 min", "2 h 10 min", "3 days".</summary>
    public string Age
    {
        get
        {
            var span = DateTime.Now - OpenedAt;
            if (span.TotalDays >= 1) return (int)span.TotalDays + ((int)span.TotalDays == 1 ? " day" : " days");
            if (span.TotalHours >= 1) return $"{(int)span.TotalHours} h {span.Minutes} min";
            return Math.Max(0, (int)span.TotalMinutes) + " min";
        }
    }
}

/// <summary>One line of a tab.</summary>
public sealed record TabItem(long Id, string Name, double Qty, double UnitPrice, bool IsBucket, int? BucketSize,
    bool IsExchange, bool Synced, string CreatedAt)
{
    public double LineTotal => Math.Round(Qty * UnitPrice, 2);
}

/// <summary>One payment towards a tab; the reference is the mobile money or card transaction.</summary>
public sealed record PaymentLine(string Mode, double Amount, string? Reference);

public sealed record Customer(long Id, string Name, string? Phone)
{
    public string Label => string.IsNullOrWhiteSpace(Phone) ? Name : Name + " · " + Phone;
}

/// <summary>A day's figures from this till's own records.</summary>
public sealed record LocalSales(double Collected, int TabsClosed, double Cash, int OpenTabs, double OpenTabsTotal,
    List<(string mode, int n, double total)> ByMode, List<(string name, double qty, double amount)> Items);

/// <summary>The departments a product can belong to.</summary>
public static class ProductTypes
{
    public static readonly (string Value, string Label)[] All =
        [("drink", "Drinks"), ("food", "Food"), ("shop", "Shop"), ("service", "Services")];

    public static string Label(string type)
        => All.FirstOrDefault(t => t.Value == type).Label ?? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(type);
}

/// <summary>How customers pay; mobile money differs by country.</summary>
public static class PaymentModes
{
    public static string[] For(string? country) => country?.ToUpperInvariant() switch
    {
        "UG" => ["cash", "momo", "airtel", "card"],
        "KE" => ["cash", "mpesa", "airtel", "card"],
        _ => ["cash", "momo", "card"],
    };

    public static string Label(string mode) => mode switch
    {
        "cash" => "Cash",
        "momo" => "Mobile Money",
        "airtel" => "Airtel Money",
        "mpesa" => "M-Pesa",
        "card" => "Card",
        _ => mode,
    };
}

using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Obremex.Core.Data;

/// <summary>
/// What the screens read and write. Every write raises <see cref="Changed"/>, so each open station (both sides of
/// a two-screen till) redraws from the same data at once.
/// </summary>
public static class Repo
{
    /// <summary>Raised after every write a screen should see: tabs, items, payments, tags, a download.</summary>
    public static event Action? Changed;

    internal static void Raise() => Changed?.Invoke();

    internal static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    internal static string NewUid() => Guid.NewGuid().ToString("N");

    /// <summary>Today's business date, yyyy-MM-dd.</summary>
    public static string BusinessToday() => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static Tenant? Tenant() => Db.Rows(
        "SELECT id, name, slug, currency, country, ask_qty_price, remove_needs_approval FROM business LIMIT 1",
        r => new Tenant(r.GetInt64(0), r.GetString(1), r.Str(2), r.Str(3), r.Str(4), r.GetInt32(5), r.Bool(6))).FirstOrDefault();

    public static List<User> Users(bool activeOnly) => Db.Rows(
        "SELECT id, name, role FROM staff WHERE active = 1 OR @all = 1 ORDER BY name",
        r => new User(r.GetInt64(0), r.GetString(1), r.GetString(2)), ("@all", activeOnly ? 0 : 1));

    private const string ProductColumns = "id, name, type, category, base_unit, price, cost_price, barcode, "
        + "bucket_eligible, bucket_price, bucket_size, refillable, refill_price FROM products";

    private static Product ReadProduct(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1), r.GetString(2),
        r.Str(3), r.Str(4), r.Dbl(5), r.DblN(6), r.Str(7), r.Bool(8), r.DblN(9), (int?)r.LngN(10), r.Bool(11), r.DblN(12));

    /// <summary>The products on sale.</summary>
    public static List<Product> Products() => Db.Rows($"SELECT {ProductColumns} WHERE active = 1 ORDER BY name", ReadProduct);

    public static Product? Product(long id) => Db.Rows($"SELECT {ProductColumns} WHERE id = @id", ReadProduct, ("@id", id)).FirstOrDefault();

    public static Product? ProductByBarcode(string code)
        => Db.Rows($"SELECT {ProductColumns} WHERE active = 1 AND barcode = @code", ReadProduct, ("@code", code)).FirstOrDefault();

    /// <summary>Every product, switched-off ones too.</summary>
    public static List<ManagedProduct> ManagedProducts() => Db.Rows(
        "SELECT id, name, type, category, base_unit, price, cost_price, track_stock, active, barcode FROM products ORDER BY name",
        r => new ManagedProduct(r.GetInt64(0), r.GetString(1), r.GetString(2), r.Str(3), r.Str(4), r.Dbl(5), r.DblN(6),
            r.Bool(7), r.Bool(8), r.Str(9)));

    private const string TabQuery = """
        SELECT t.id, t.table_number, c.name, COALESCE(w.name, u.name), t.opened_at, t.takeaway, t.status,
            COALESCE((SELECT SUM(ROUND(i.qty * i.unit_price, 2)) FROM tab_items i WHERE i.tab_id = t.id), 0) - t.discount_amount,
            COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.tab_id = t.id), 0),
            t.bill_printed, t.source, (SELECT COUNT(*) FROM tab_items i WHERE i.tab_id = t.id)
        FROM tabs t LEFT JOIN customers c ON c.id = t.customer_id
            LEFT JOIN staff w ON w.id = t.waiter_id LEFT JOIN staff u ON u.id = t.user_id
        """;

    private static TabSummary ReadTab(SqliteDataReader r) => new(r.GetInt64(0), r.Str(1), r.Str(2), r.Str(3),
        DateTime.Parse(r.GetString(4), CultureInfo.InvariantCulture), r.Bool(5), r.GetString(6),
        Math.Round(r.Dbl(7), 2), Math.Round(r.Dbl(8), 2), r.Bool(9), r.GetString(10), r.GetInt32(11));

    /// <summary>Open tabs, oldest first; with a user, only the ones they opened or serve.</summary>
    public static List<TabSummary> OpenTabs(long? userId = null) => Db.Rows(
        TabQuery + " WHERE t.status = 'open' AND (@u IS NULL OR t.user_id = @u OR t.waiter_id = @u) ORDER BY t.opened_at, t.id",
        ReadTab, ("@u", userId));

    public static TabSummary? Tab(long id) => Db.Rows(TabQuery + " WHERE t.id = @id", ReadTab, ("@id", id)).FirstOrDefault();

    /// <summary>The tab's stored row, column by column (read numbers with Db.D).</summary>
    public static Dictionary<string, object?>? TabRow(long id) => Db.Rows("SELECT * FROM tabs WHERE id = @id", r =>
    {
        var row = new Dictionary<string, object?>();
        for (var i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
        return row;
    }, ("@id", id)).FirstOrDefault();

    public static List<TabItem> Items(long tabId) => Db.Rows(
        "SELECT id, name, qty, unit_price, is_bucket, bucket_size, is_exchange, sync_state, created_at FROM tab_items "
        + "WHERE tab_id = @t ORDER BY id",
        r => new TabItem(r.GetInt64(0), r.GetString(1), r.Dbl(2), r.Dbl(3), r.Bool(4), (int?)r.LngN(5), r.Bool(6),
            r.GetString(7) == "sent", r.GetString(8)), ("@t", tabId));

    internal static List<PaymentLine> Payments(long tabId) => Db.Rows(
        "SELECT mode, amount, reference FROM payments WHERE tab_id = @t ORDER BY id",
        r => new PaymentLine(r.GetString(0), r.Dbl(1), r.Str(2)), ("@t", tabId));

    /// <summary>Starts a tab for a table, a takeaway or a customer. Returns its id.</summary>
    public static long OpenTab(long tenantId, string? table, long userId, bool takeaway = false, long? customerId = null)
    {
        var id = Db.Atomic(c =>
        {
            c.Run("INSERT INTO tabs (uid, tenant_id, table_number, customer_id, user_id, takeaway, opened_at) "
                + "VALUES (@uid, @tenant, @table, @customer, @user, @takeaway, @at)",
                ("@uid", NewUid()), ("@tenant", tenantId), ("@table", table), ("@customer", customerId), ("@user", userId),
                ("@takeaway", takeaway), ("@at", Now()));
            return (long)c.One("SELECT last_insert_rowid()")!;
        });
        Raise();
        return id;
    }

    /// <summary>
    /// Adds a product to an open tab: a single at its price, a bucket at the bucket price, an exchange (an empty
    /// brought back) at the refill price. Throws InvalidOperationException with the reason for the cashier.
    /// </summary>
    public static void AddItem(long tabId, Product product, double qty, bool bucket, bool exchange, long userId)
    {
        if (qty <= 0) throw new InvalidOperationException("Enter a quantity above 0.");
        var price = bucket ? product.BucketPrice ?? throw new InvalidOperationException(product.Name + " isn't sold by the bucket.")
            : exchange ? product.RefillPrice ?? throw new InvalidOperationException(product.Name + " can't be exchanged.")
            : product.Price;
        Db.Atomic(c =>
        {
            if (c.One("SELECT status FROM tabs WHERE id = @t", ("@t", tabId)) as string != "open")
                throw new InvalidOperationException("This tab is no longer open - it may have been paid on the other screen.");
            return c.Run("INSERT INTO tab_items (uid, tab_id, product_id, name, qty, unit_price, is_bucket, bucket_size, "
                + "is_exchange, user_id, created_at) VALUES (@uid, @t, @p, @name, @qty, @price, @bucket, @size, @exchange, @user, @at)",
                ("@uid", NewUid()), ("@t", tabId), ("@p", product.Id), ("@name", product.Name), ("@qty", qty), ("@price", price),
                ("@bucket", bucket), ("@size", bucket ? product.BucketSize : null), ("@exchange", exchange), ("@user", userId),
                ("@at", Now()));
        });
        Raise();
    }

    /// <summary>
    /// Takes a line off. A line the cloud never got is simply deleted; one it already has leaves a removal to send.
    /// </summary>
    public static void RemoveItem(long tabId, long itemId)
    {
        Db.Atomic(c =>
        {
            var sent = c.Rows("SELECT uid, name FROM tab_items WHERE id = @i AND tab_id = @t AND sync_state IN ('sent', 'sending')",
                r => (Uid: r.GetString(0), Name: r.GetString(1)), ("@i", itemId), ("@t", tabId)).FirstOrDefault();
            if (sent.Uid != null)
                c.Run("INSERT INTO removals (uid, tab_id, item_uid, name, created_at) VALUES (@uid, @t, @item, @name, @at)",
                    ("@uid", NewUid()), ("@t", tabId), ("@item", sent.Uid), ("@name", sent.Name), ("@at", Now()));
            return c.Run("DELETE FROM tab_items WHERE id = @i AND tab_id = @t", ("@i", itemId), ("@t", tabId));
        });
        Raise();
    }

    /// <summary>Deletes a tab opened by mistake. False once the tab has reached the cloud.</summary>
    public static bool DeleteEmptyTab(long tabId)
    {
        var deleted = Db.Run("DELETE FROM tabs WHERE id = @t AND cloud_id IS NULL AND sync_state <> 'sending' "
            + "AND NOT EXISTS (SELECT 1 FROM tab_items WHERE tab_id = @t) AND NOT EXISTS (SELECT 1 FROM payments WHERE tab_id = @t)",
            ("@t", tabId)) > 0;
        Raise();
        return deleted;
    }

    public static void MarkBillPrinted(long tabId) => Touch(tabId, "bill_printed = 1", null);

    /// <summary>
    /// Records the payments and closes the tab. What they leave unpaid stays on the tab as credit. Throws
    /// InvalidOperationException when the tab is no longer open or the payments come to more than is owed.
    /// </summary>
    public static void CloseTab(long tabId, IReadOnlyList<PaymentLine> payments, long userId)
    {
        Db.Atomic(c =>
        {
            var tab = c.Rows(TabQuery + " WHERE t.id = @id", ReadTab, ("@id", tabId)).FirstOrDefault();
            if (tab == null || tab.Status != "open")
                throw new InvalidOperationException("This tab is already closed - it may have been paid on the other screen.");
            var paying = payments.Sum(p => p.Amount);
            if (paying > tab.Balance + 0.01)
                throw new InvalidOperationException($"The payments ({Money.Format(paying)}) are more than what is left to pay ({Money.Format(tab.Balance)}) - check the amounts.");
            var at = Now();
            foreach (var p in payments)
                c.Run("INSERT INTO payments (uid, tab_id, mode, amount, reference, user_id, created_at) "
                    + "VALUES (@uid, @t, @mode, @amount, @ref, @user, @at)",
                    ("@uid", NewUid()), ("@t", tabId), ("@mode", p.Mode), ("@amount", Math.Round(p.Amount, 2)),
                    ("@ref", p.Reference), ("@user", userId), ("@at", at));
            return c.Run("UPDATE tabs SET status = 'closed', closed_at = @at, closed_by = @user, sync_state = 'pending' WHERE id = @t",
                ("@at", at), ("@user", userId), ("@t", tabId));
        });
        Raise();
    }

    /// <summary>Active staff who can be tagged as serving a tab.</summary>
    public static List<(long Id, string Name)> TabWaiters() => StaffWithRole("waiter");

    /// <summary>Active staff who can be tagged as having washed the car.</summary>
    public static List<(long Id, string Name)> TabWashers() => StaffWithRole("car_washer");

    private static List<(long Id, string Name)> StaffWithRole(string role) => Db.Rows(
        "SELECT id, name FROM staff WHERE active = 1 AND role = @role ORDER BY name",
        r => (r.GetInt64(0), r.GetString(1)), ("@role", role));

    public static long? TaggedWaiter(long tabId) => Db.One("SELECT waiter_id FROM tabs WHERE id = @t", ("@t", tabId)) as long?;

    public static void SetTaggedWaiter(long tabId, long? userId) => Touch(tabId, "waiter_id = @v", userId);

    public static long? TaggedWasher(long tabId) => Db.One("SELECT washer_id FROM tabs WHERE id = @t", ("@t", tabId)) as long?;

    public static void SetTaggedWasher(long tabId, long? userId) => Touch(tabId, "washer_id = @v", userId);

    /// <summary>Changes the tab and queues it to be sent again.</summary>
    private static void Touch(long tabId, string set, object? value)
    {
        Db.Run($"UPDATE tabs SET {set}, sync_state = 'pending' WHERE id = @t", ("@t", tabId), ("@v", value));
        Raise();
    }

    public static List<Customer> SearchCustomers(string query, int max) => Db.Rows(
        "SELECT id, name, phone FROM customers WHERE name LIKE @q OR phone LIKE @q ORDER BY name LIMIT @max",
        r => new Customer(r.GetInt64(0), r.GetString(1), r.Str(2)), ("@q", "%" + query.Trim() + "%"), ("@max", max));

    public static long AddCustomer(long tenantId, string name, string? phone)
    {
        var id = Db.Atomic(c =>
        {
            c.Run("INSERT INTO customers (uid, tenant_id, name, phone) VALUES (@uid, @tenant, @name, @phone)",
                ("@uid", NewUid()), ("@tenant", tenantId), ("@name", name.Trim()),
                ("@phone", string.IsNullOrWhiteSpace(phone) ? null : phone.Trim()));
            return (long)c.One("SELECT last_insert_rowid()")!;
        });
        Raise();
        return id;
    }

    /// <summary>Rows still to send, and rows the cloud refused (retried on every sync).</summary>
    public static (int pending, int failed) SyncBacklog()
    {
        var counts = string.Join(" UNION ALL ", Db.SyncedTables.Select(t => $"SELECT sync_state FROM {t}"));
        return Db.Rows($"SELECT SUM(sync_state IN ('pending', 'sending')), SUM(sync_state = 'refused') FROM ({counts})",
            r => ((int)(r.LngN(0) ?? 0), (int)(r.LngN(1) ?? 0)))[0];
    }

    /// <summary>The rows the cloud refused, with its reason.</summary>
    public static List<(string table, long id, string err)> FailedRows() => Db.Rows(
        string.Join(" UNION ALL ", Db.SyncedTables.Select(t => $"SELECT '{Names[t]}', id, sync_error FROM {t} WHERE sync_state = 'refused'")),
        r => (r.GetString(0), r.GetInt64(1), r.Str(2) ?? ""));

    private static readonly Dictionary<string, string> Names = new()
    {
        ["customers"] = "Customer", ["tabs"] = "Tab", ["tab_items"] = "Item", ["removals"] = "Removal", ["payments"] = "Payment",
    };

    /// <summary>
    /// This till's own figures for a day, for one person (payments they took, tabs they closed) or for everyone.
    /// </summary>
    public static LocalSales LocalSalesFor(string date, long? staffId = null)
    {
        using var c = Db.Open();
        (string, object?)[] args = [("@d", date), ("@s", staffId)];
        var byMode = c.Rows("SELECT mode, COUNT(*), SUM(amount) FROM payments WHERE substr(created_at, 1, 10) = @d "
            + "AND (@s IS NULL OR user_id = @s) GROUP BY mode ORDER BY SUM(amount) DESC",
            r => (mode: PaymentModes.Label(r.GetString(0)), n: r.GetInt32(1), total: r.Dbl(2)), args);
        var cash = c.One("SELECT SUM(amount) FROM payments WHERE mode = 'cash' AND substr(created_at, 1, 10) = @d "
            + "AND (@s IS NULL OR user_id = @s)", args) as double? ?? 0;
        const string closed = "SELECT id FROM tabs WHERE status = 'closed' AND substr(closed_at, 1, 10) = @d AND (@s IS NULL OR closed_by = @s)";
        var tabsClosed = (long)c.One($"SELECT COUNT(*) FROM ({closed})", args)!;
        var items = c.Rows($"SELECT name, SUM(qty), SUM(ROUND(qty * unit_price, 2)) FROM tab_items WHERE tab_id IN ({closed}) "
            + "GROUP BY name ORDER BY SUM(qty * unit_price) DESC", r => (name: r.GetString(0), qty: r.Dbl(1), amount: r.Dbl(2)), args);
        var open = staffId == null ? OpenTabs() : OpenTabs(staffId);
        return new LocalSales(byMode.Sum(m => m.total), (int)tabsClosed, cash, open.Count, open.Sum(t => t.Total), byMode, items);
    }
}

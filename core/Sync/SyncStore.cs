using System.Text.Json;
using Microsoft.Data.Sqlite;
using Obremex.Core.Data;

namespace Obremex.Core.Sync;

/// <summary>
/// The local side of a sync: which rows go out, what the server said of each, and storing the reference download.
/// A row being sent is marked 'sending'; a change made meanwhile sets it back to pending, so it goes again.
/// </summary>
internal static class SyncStore
{
    /// <summary>What each kind of row sends, named as the service names it.</summary>
    private static readonly (string Key, string Table, string Select)[] Kinds =
    [
        ("customers", "customers", "SELECT uid, name, phone FROM customers WHERE sync_state = 'sending'"),
        ("tabs", "tabs", "SELECT t.uid, t.table_number, c.uid AS customer_uid, t.user_id, t.takeaway, t.status, t.opened_at, "
            + "t.closed_at, t.closed_by, t.bill_printed, t.waiter_id, t.washer_id FROM tabs t "
            + "LEFT JOIN customers c ON c.id = t.customer_id WHERE t.sync_state = 'sending' ORDER BY t.id"),
        ("items", "tab_items", "SELECT i.uid, t.uid AS tab_uid, i.product_id, i.name, i.qty, i.unit_price, i.is_bucket, "
            + "i.bucket_size, i.is_exchange, i.user_id, i.created_at FROM tab_items i JOIN tabs t ON t.id = i.tab_id "
            + "WHERE i.sync_state = 'sending' ORDER BY i.id"),
        ("removals", "removals", "SELECT uid, item_uid, created_at FROM removals WHERE sync_state = 'sending' ORDER BY id"),
        ("payments", "payments", "SELECT p.uid, t.uid AS tab_uid, p.mode, p.amount, p.reference, p.user_id, p.created_at "
            + "FROM payments p JOIN tabs t ON t.id = p.tab_id WHERE p.sync_state = 'sending' ORDER BY p.id"),
    ];

    private static readonly HashSet<string> Flags = ["takeaway", "bill_printed", "is_bucket", "is_exchange"];

    /// <summary>Marks every unsent row (refused ones too: they are retried) as sending, and returns them.</summary>
    public static Dictionary<string, List<Dictionary<string, object?>>> TakeOutbox() => Db.Atomic(c =>
    {
        var outbox = new Dictionary<string, List<Dictionary<string, object?>>>();
        foreach (var (key, table, select) in Kinds)
        {
            c.Run($"UPDATE {table} SET sync_state = 'sending' WHERE sync_state <> 'sent'");
            outbox[key] = c.Rows(select, ReadRow);
        }
        return outbox;
    });

    private static Dictionary<string, object?> ReadRow(SqliteDataReader r)
    {
        var row = new Dictionary<string, object?>();
        for (var i = 0; i < r.FieldCount; i++)
        {
            var value = r.IsDBNull(i) ? null : r.GetValue(i);
            row[r.GetName(i)] = Flags.Contains(r.GetName(i)) ? Convert.ToInt64(value) != 0 : value;
        }
        return row;
    }

    /// <summary>The send didn't happen: the rows wait for the next one.</summary>
    public static void ReleaseOutbox()
    {
        using var c = Db.Open();
        Release(c);
    }

    private static void Release(SqliteConnection c)
    {
        foreach (var (_, table, _) in Kinds)
            c.Run($"UPDATE {table} SET sync_state = CASE WHEN sync_error IS NULL THEN 'pending' ELSE 'refused' END "
                + "WHERE sync_state = 'sending'");
    }

    /// <summary>Stores the cloud id of each row taken, or the reason it was refused.</summary>
    public static (int sent, int refused) ApplyPushAnswer(JsonElement answer)
    {
        var counts = Db.Atomic(c =>
        {
            int sent = 0, refused = 0;
            foreach (var (key, table, _) in Kinds)
            {
                if (J.Get(answer, key) is not { ValueKind: JsonValueKind.Array } rows) continue;
                foreach (var row in rows.EnumerateArray())
                {
                    if (J.Str(row, "error") is { } error)
                    {
                        c.Run($"UPDATE {table} SET sync_error = @e, sync_state = CASE sync_state WHEN 'sending' THEN 'refused' "
                            + "ELSE sync_state END WHERE uid = @u", ("@e", error), ("@u", J.Str(row, "uid")));
                        refused++;
                    }
                    else
                    {
                        c.Run($"UPDATE {table} SET cloud_id = @id, sync_error = NULL, sync_state = CASE sync_state "
                            + "WHEN 'sending' THEN 'sent' ELSE sync_state END WHERE uid = @u", ("@id", J.Lng(row, "id")), ("@u", J.Str(row, "uid")));
                        sent++;
                    }
                }
            }
            Release(c);
            return (sent, refused);
        });
        Repo.Raise();
        return counts;
    }

    /// <summary>
    /// Replaces the business, staff and products with the cloud's, and adds the web's open online tabs (and their
    /// lines) as already sent.
    /// </summary>
    public static void SaveReference(JsonElement data) => Db.Atomic(c =>
    {
        var t = J.Get(data, "tenant") ?? throw new SyncService.SyncFailure("The server's answer has no business in it.");
        c.Run("DELETE FROM business");
        c.Run("INSERT INTO business (id, name, slug, currency, country, ask_qty_price, remove_needs_approval, paid_until) "
            + "VALUES (@id, @name, @slug, @currency, @country, @ask, @approval, @paid)",
            ("@id", J.Lng(t, "id")), ("@name", J.Str(t, "name") ?? ""), ("@slug", J.Str(t, "slug")),
            ("@currency", J.Str(t, "currency")), ("@country", J.Str(t, "country")), ("@ask", J.Lng(t, "ask_qty_price") ?? 0),
            ("@approval", J.Bool(t, "remove_needs_approval")), ("@paid", J.Str(J.Get(data, "licence") ?? default, "paid_until")));

        c.Run("DELETE FROM staff");
        foreach (var u in Array(data, "users"))
            c.Run("INSERT INTO staff (id, name, role, pin_hash, active) VALUES (@id, @name, @role, @hash, @active)",
                ("@id", J.Lng(u, "id")), ("@name", J.Str(u, "name") ?? ""), ("@role", J.Str(u, "role") ?? ""),
                ("@hash", J.Str(u, "pin_hash")), ("@active", J.Get(u, "active") == null || J.Bool(u, "active")));

        c.Run("DELETE FROM products");
        foreach (var p in Array(data, "products")) SaveProduct(c, p);

        foreach (var tab in Array(data, "tabs"))
        {
            long? customerId = null;
            if (J.Get(tab, "customer") is { ValueKind: JsonValueKind.Object } cu)
            {
                c.Run("INSERT OR IGNORE INTO customers (uid, tenant_id, name, phone, cloud_id, sync_state) "
                    + "VALUES (@uid, @tenant, @name, @phone, @cloud, 'sent')", ("@uid", J.Str(cu, "uid")), ("@tenant", J.Lng(t, "id")),
                    ("@name", J.Str(cu, "name") ?? ""), ("@phone", J.Str(cu, "phone")), ("@cloud", J.Lng(cu, "id")));
                customerId = c.One("SELECT id FROM customers WHERE uid = @uid", ("@uid", J.Str(cu, "uid"))) as long?;
            }
            c.Run("INSERT OR IGNORE INTO tabs (uid, tenant_id, table_number, customer_id, takeaway, opened_at, discount_amount, "
                + "source, cloud_id, sync_state) VALUES (@uid, @tenant, @table, @customer, @takeaway, @at, @discount, 'online', @cloud, 'sent')",
                ("@uid", J.Str(tab, "uid")), ("@tenant", J.Lng(t, "id")), ("@table", J.Str(tab, "table_number")),
                ("@customer", customerId), ("@takeaway", J.Bool(tab, "takeaway")),
                ("@at", J.Str(tab, "opened_at") ?? Repo.Now()), ("@discount", J.Dbl(tab, "discount_amount") ?? 0),
                ("@cloud", J.Lng(tab, "id")));
            var tabId = c.One("SELECT id FROM tabs WHERE uid = @uid", ("@uid", J.Str(tab, "uid")));
            foreach (var i in Array(tab, "items"))
                c.Run("INSERT OR IGNORE INTO tab_items (uid, tab_id, product_id, name, qty, unit_price, is_bucket, bucket_size, "
                    + "is_exchange, created_at, cloud_id, sync_state) VALUES (@uid, @tab, @product, @name, @qty, @price, @bucket, "
                    + "@size, @exchange, @at, @cloud, 'sent')",
                    ("@uid", J.Str(i, "uid")), ("@tab", tabId), ("@product", J.Lng(i, "product_id")), ("@name", J.Str(i, "name") ?? ""),
                    ("@qty", J.Dbl(i, "qty") ?? 0), ("@price", J.Dbl(i, "unit_price") ?? 0), ("@bucket", J.Bool(i, "is_bucket")),
                    ("@size", J.Lng(i, "bucket_size")), ("@exchange", J.Bool(i, "is_exchange")),
                    ("@at", J.Str(i, "created_at") ?? Repo.Now()), ("@cloud", J.Lng(i, "id")));
        }
        return 0;
    });

    /// <summary>Adds or replaces one product as the cloud describes it.</summary>
    internal static void SaveProduct(SqliteConnection c, JsonElement p) => c.Run(
        "INSERT OR REPLACE INTO products (id, name, type, category, base_unit, price, cost_price, barcode, track_stock, active, "
        + "bucket_eligible, bucket_price, bucket_size, refillable, refill_price) VALUES (@id, @name, @type, @category, @unit, "
        + "@price, @cost, @barcode, @track, @active, @bucket, @bucketPrice, @bucketSize, @refill, @refillPrice)",
        ("@id", J.Lng(p, "id")), ("@name", J.Str(p, "name") ?? ""), ("@type", J.Str(p, "type") ?? "drink"),
        ("@category", J.Str(p, "category")), ("@unit", J.Str(p, "base_unit")), ("@price", J.Dbl(p, "price") ?? 0),
        ("@cost", J.Dbl(p, "cost_price")), ("@barcode", J.Str(p, "barcode")), ("@track", J.Bool(p, "track_stock")),
        ("@active", J.Get(p, "is_active") == null || J.Bool(p, "is_active")), ("@bucket", J.Bool(p, "bucket_eligible")),
        ("@bucketPrice", J.Dbl(p, "bucket_price")), ("@bucketSize", J.Lng(p, "bucket_size")),
        ("@refill", J.Bool(p, "refillable")), ("@refillPrice", J.Dbl(p, "refill_price")));

    private static IEnumerable<JsonElement> Array(JsonElement parent, string name)
        => J.Get(parent, name) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : [];
}

using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Obremex.Core.Data;

/// <summary>
/// The till's local database (SQLite, obremex.db in the data folder). Sales are written here first, so the till
/// keeps working offline; each row the till writes carries its sync state for SyncService.
/// </summary>
public static class Db
{
    /// <summary>
    /// Every row the till makes has a uid (so the cloud stores a row sent twice once), the cloud's id once it
    /// got there, and a sync state: pending, sent or refused (with the refusal text).
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS business (id INTEGER PRIMARY KEY, name TEXT NOT NULL, slug TEXT, currency TEXT,
            country TEXT, ask_qty_price INTEGER NOT NULL DEFAULT 0, remove_needs_approval INTEGER NOT NULL DEFAULT 0,
            paid_until TEXT);
        CREATE TABLE IF NOT EXISTS staff (id INTEGER PRIMARY KEY, name TEXT NOT NULL, role TEXT NOT NULL,
            pin_hash TEXT, active INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE IF NOT EXISTS products (id INTEGER PRIMARY KEY, name TEXT NOT NULL, type TEXT NOT NULL DEFAULT 'drink',
            category TEXT, base_unit TEXT, price REAL NOT NULL DEFAULT 0, cost_price REAL, barcode TEXT,
            track_stock INTEGER NOT NULL DEFAULT 0, active INTEGER NOT NULL DEFAULT 1,
            bucket_eligible INTEGER NOT NULL DEFAULT 0, bucket_price REAL, bucket_size INTEGER,
            refillable INTEGER NOT NULL DEFAULT 0, refill_price REAL);
        CREATE TABLE IF NOT EXISTS customers (id INTEGER PRIMARY KEY AUTOINCREMENT, uid TEXT NOT NULL UNIQUE,
            tenant_id INTEGER, name TEXT NOT NULL, phone TEXT,
            cloud_id INTEGER, sync_state TEXT NOT NULL DEFAULT 'pending', sync_error TEXT);
        CREATE TABLE IF NOT EXISTS tabs (id INTEGER PRIMARY KEY AUTOINCREMENT, uid TEXT NOT NULL UNIQUE,
            tenant_id INTEGER, table_number TEXT, customer_id INTEGER, user_id INTEGER,
            takeaway INTEGER NOT NULL DEFAULT 0, status TEXT NOT NULL DEFAULT 'open', opened_at TEXT NOT NULL,
            closed_at TEXT, closed_by INTEGER, discount_amount REAL NOT NULL DEFAULT 0,
            source TEXT NOT NULL DEFAULT 'till', bill_printed INTEGER NOT NULL DEFAULT 0,
            waiter_id INTEGER, washer_id INTEGER,
            cloud_id INTEGER, sync_state TEXT NOT NULL DEFAULT 'pending', sync_error TEXT);
        CREATE TABLE IF NOT EXISTS tab_items (id INTEGER PRIMARY KEY AUTOINCREMENT, uid TEXT NOT NULL UNIQUE,
            tab_id INTEGER NOT NULL, product_id INTEGER, name TEXT NOT NULL, qty REAL NOT NULL, unit_price REAL NOT NULL,
            is_bucket INTEGER NOT NULL DEFAULT 0, bucket_size INTEGER, is_exchange INTEGER NOT NULL DEFAULT 0,
            user_id INTEGER, created_at TEXT NOT NULL,
            cloud_id INTEGER, sync_state TEXT NOT NULL DEFAULT 'pending', sync_error TEXT);
        CREATE TABLE IF NOT EXISTS removals (id INTEGER PRIMARY KEY AUTOINCREMENT, uid TEXT NOT NULL UNIQUE,
            tab_id INTEGER NOT NULL, item_uid TEXT NOT NULL, name TEXT, created_at TEXT NOT NULL,
            cloud_id INTEGER, sync_state TEXT NOT NULL DEFAULT 'pending', sync_error TEXT);
        CREATE TABLE IF NOT EXISTS payments (id INTEGER PRIMARY KEY AUTOINCREMENT, uid TEXT NOT NULL UNIQUE,
            tab_id INTEGER NOT NULL, mode TEXT NOT NULL, amount REAL NOT NULL, reference TEXT, user_id INTEGER,
            created_at TEXT NOT NULL,
            cloud_id INTEGER, sync_state TEXT NOT NULL DEFAULT 'pending', sync_error TEXT);
        """;

    /// <summary>The tables the till syncs, in the order the cloud needs them.</summary>
    internal static readonly string[] SyncedTables = ["customers", "tabs", "tab_items", "removals", "payments"];

    private static string File => Path.Combine(AppPaths.DataDir, "obremex.db");

    /// <summary>Opens (creating when needed) the database and its tables.</summary>
    public static void Init()
    {
        using var c = Open();
        c.Run(Schema);
    }

    /// <summary>Clears all business data: a new business at pairing, or Reset this PC.</summary>
    public static void DeleteAll()
    {
        using var c = Open();
        c.Run("DELETE FROM business; DELETE FROM staff; DELETE FROM products; DELETE FROM customers; DELETE FROM tabs; "
            + "DELETE FROM tab_items; DELETE FROM removals; DELETE FROM payments;");
        Repo.Raise();
    }

    /// <summary>A number from a row that Repo.TabRow returns; 0 when it is missing or empty.</summary>
    public static double D(IReadOnlyDictionary<string, object?>? row, string column)
        => row != null && row.TryGetValue(column, out var v) && v is not null
            ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0;

    internal static SqliteConnection Open()
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = File }.ToString());
        c.Open();
        return c;
    }

    /// <summary>Runs the work as one transaction: all of it is written, or none.</summary>
    internal static T Atomic<T>(Func<SqliteConnection, T> work)
    {
        using var c = Open();
        c.Run("BEGIN IMMEDIATE");
        try
        {
            var result = work(c);
            c.Run("COMMIT");
            return result;
        }
        catch
        {
            c.Run("ROLLBACK");
            throw;
        }
    }

    internal static int Run(string sql, params (string, object?)[] args) { using var c = Open(); return c.Run(sql, args); }
    internal static object? One(string sql, params (string, object?)[] args) { using var c = Open(); return c.One(sql, args); }
    internal static List<T> Rows<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    { using var c = Open(); return c.Rows(sql, map, args); }

    internal static int Run(this SqliteConnection c, string sql, params (string, object?)[] args)
        => Command(c, sql, args).ExecuteNonQuery();

    internal static object? One(this SqliteConnection c, string sql, params (string, object?)[] args)
        => Command(c, sql, args).ExecuteScalar() is var v and not DBNull ? v : null;

    internal static List<T> Rows<T>(this SqliteConnection c, string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        using var r = Command(c, sql, args).ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    private static SqliteCommand Command(SqliteConnection c, string sql, (string Name, object? Value)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    internal static string? Str(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    internal static double Dbl(this SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetDouble(i);
    internal static double? DblN(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);
    internal static long? LngN(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);
    internal static bool Bool(this SqliteDataReader r, int i) => !r.IsDBNull(i) && r.GetInt64(i) != 0;
}

using System.Globalization;
using System.Text.Json;
using Obremex.Core.Data;
using Obremex.Core.Sync;

namespace Obremex.Core.Tests;

public class CloudReportTests : IAsyncLifetime
{
    private readonly Cloud _cloud = new();

    public async Task InitializeAsync()
    {
        await _cloud.InitializeAsync();
        await _cloud.SetUpTillAsync();
    }

    public Task DisposeAsync() => _cloud.DisposeAsync();

    private static User Staff(string role) => Repo.Users(true).First(u => u.Role == role);
    private static Product P(string name) => Repo.Products().First(p => p.Name == name);
    private static string Today => Repo.BusinessToday();

    private static JsonElement Row(JsonElement report, string array, string field, string value)
        => J.Get(report, array)!.Value.EnumerateArray().First(r => J.Str(r, field) == value);

    [Fact]
    public async Task A_product_is_added_then_edited_and_the_till_sees_both()
    {
        var manager = Staff("manager");
        Assert.Null(await SyncService.SaveProductAsync(0, manager.Id, "Tusker Lite", "drink", "Beer", "bottle", 4500, 3000, true, true, "6161100000017"));
        var added = Repo.ManagedProducts().Single(p => p.Name == "Tusker Lite");
        Assert.Equal(4500, added.Price);
        Assert.True(added.TrackStock);
        Assert.Equal(added.Id, Repo.ProductByBarcode("6161100000017")!.Id);

        Assert.Null(await SyncService.SaveProductAsync(added.Id, manager.Id, "Tusker Lite", "drink", "Beer", "bottle", 5000, 3000, true, false, ""));
        var edited = Repo.ManagedProducts().Single(p => p.Name == "Tusker Lite");
        Assert.Equal(5000, edited.Price);
        Assert.False(edited.IsActive);
        Assert.Null(edited.Barcode);
        Assert.DoesNotContain(Repo.Products(), p => p.Id == added.Id);

        // A download afterwards keeps what was saved.
        Assert.True(await SyncService.PullReferenceAsync());
        Assert.Equal(5000, Repo.Product(added.Id)!.Price);
    }

    [Fact]
    public async Task A_refused_save_returns_the_cloud_s_message_and_changes_nothing()
    {
        var before = Repo.ManagedProducts().Count;
        Assert.Contains("selling price above 0", await SyncService.SaveProductAsync(0, 1, "Water", "drink", "", "bottle", 0, null, false, true, ""));
        Assert.Contains("not on the web", await SyncService.SaveProductAsync(424242, 1, "Water", "drink", "", "bottle", 1000, null, false, true, ""));
        Assert.Contains("not on the web", await SyncService.ReceiveStockAsync(424242, Today, 5, null, null, 1));
        Assert.Equal(before, Repo.ManagedProducts().Count);
    }

    [Fact]
    public async Task Stock_received_sold_and_counted_shows_in_the_stock_report()
    {
        var cashier = Staff("cashier");
        var beer = P("Nile Special");
        Assert.Null(await SyncService.ReceiveStockAsync(beer.Id, Today, 12, 2900, null, cashier.Id));
        var tab = Repo.OpenTab(Repo.Tenant()!.Id, "2", cashier.Id);
        Repo.AddItem(tab, beer, 1, true, false, cashier.Id);
        await SyncService.RunAsync(pullReference: false);

        var (report, error) = await SyncService.ReportAsync("stock");
        Assert.Null(error);
        var row = Row(report!.Value, "rows", "product_name", "Nile Special");
        Assert.Equal((48.0, 12.0, 5.0, 55.0), (J.Dbl(row, "opening"), J.Dbl(row, "added"), J.Dbl(row, "sold"), J.Dbl(row, "remaining")));
        Assert.Null(J.Dbl(row, "counted"));

        Assert.Null(await SyncService.SaveStockCountAsync(beer.Id, Today, 50, "Two broken", cashier.Id));
        row = Row((await SyncService.ReportAsync("stock")).data!.Value, "rows", "product_name", "Nile Special");
        Assert.Equal((50.0, 50.0, -5.0), (J.Dbl(row, "remaining"), J.Dbl(row, "counted"), J.Dbl(row, "variance")));
        Assert.DoesNotContain(J.Get(report.Value, "rows")!.Value.EnumerateArray(), r => J.Str(r, "product_name") == "Rolex");
    }

    [Fact]
    public async Task A_paid_tab_shows_for_its_cashier_only_and_in_the_dashboard()
    {
        var cashier = Staff("cashier");
        var tab = Repo.OpenTab(Repo.Tenant()!.Id, "6", cashier.Id);
        Repo.AddItem(tab, P("Nile Special"), 3, false, false, cashier.Id);
        Repo.AddItem(tab, P("Rolex"), 1, false, false, cashier.Id);
        await SyncService.RunAsync(pullReference: false);
        // A line taken off after it reached the cloud is taken off there too.
        Repo.RemoveItem(tab, Repo.Items(tab).Single(i => i.Name == "Rolex").Id);
        Repo.CloseTab(tab, [new PaymentLine("cash", 7000, null), new PaymentLine("momo", 5000, "M1")], cashier.Id);
        var old = Repo.OpenTab(Repo.Tenant()!.Id, "7", cashier.Id);
        Repo.AddItem(old, P("Rolex"), 1, false, false, cashier.Id);
        Repo.CloseTab(old, [new PaymentLine("cash", 5000, null)], cashier.Id);
        var yesterday = DateTime.Parse(Today, CultureInfo.InvariantCulture).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T12:00:00";
        LocalData.Exec("UPDATE tabs SET closed_at = @y WHERE id = @t; UPDATE payments SET created_at = @y WHERE tab_id = @t", ("@y", yesterday), ("@t", old));
        Assert.Equal("Sent 7 change(s).", await SyncService.RunAsync(pullReference: false));

        var mine = (await SyncService.ReportAsync("cashier", Today, Today, cashier.Id)).data!.Value;
        Assert.Equal(12000, J.Dbl(mine, "collected"));
        Assert.Equal(1, J.Lng(mine, "tabs_closed"));
        Assert.Equal(7000, J.Dbl(mine, "cash_collected"));
        Assert.Equal(5000, J.Dbl(Row(mine, "by_mode", "mode", "momo"), "total"));
        var item = Assert.Single(J.Get(mine, "items")!.Value.EnumerateArray());
        Assert.Equal(("Nile Special", 3.0), (J.Str(item, "name"), J.Dbl(item, "qty")));

        var theirs = (await SyncService.ReportAsync("cashier", Today, Today, Staff("waiter").Id)).data!.Value;
        Assert.Equal(0, J.Dbl(theirs, "collected"));
        Assert.Empty(J.Get(theirs, "items")!.Value.EnumerateArray());

        var dash = (await SyncService.ReportAsync("dashboard", Today, Today)).data!.Value;
        var sales = J.Get(J.Get(dash, "range")!.Value, "sales")!.Value;
        Assert.Equal((12000.0, 5000.0, 1L), (J.Dbl(sales, "total"), J.Dbl(sales, "previous"), J.Lng(sales, "tabs")));
        var mix = J.Get(dash, "range")!.Value;
        Assert.Equal(7000, J.Dbl(Row(mix, "payment_mix", "label", "Cash"), "value"));
        Assert.Equal(5000, J.Dbl(Row(mix, "payment_mix", "label", "Mobile Money"), "value"));
        // Beer costs 2,800 a bottle: 12,000 - 8,400 is the profit.
        Assert.Equal(3600, J.Dbl(J.Get(mix, "profit")!.Value, "amount"));

        // Over a month end the chart runs oldest first, and a web order counts for the cashier who closed it.
        string Day(DateTime d, string format = "yyyy-MM-dd") => d.ToString(format, CultureInfo.InvariantCulture);
        var first = DateTime.Parse(Today[..8] + "01", CultureInfo.InvariantCulture);
        var online = Repo.OpenTabs().Single(t => t.Source == "online");
        Repo.CloseTab(online.Id, [new PaymentLine("cash", online.Balance, null)], cashier.Id);
        var offline = Repo.OpenTab(Repo.Tenant()!.Id, "8", cashier.Id);
        Repo.AddItem(offline, P("Rolex"), 1, false, false, cashier.Id);
        Repo.CloseTab(offline, [new PaymentLine("cash", 5000, null)], cashier.Id);
        LocalData.Exec("UPDATE tabs SET closed_at = @f WHERE id = @o; UPDATE tabs SET closed_at = @l WHERE id = @t",
            ("@f", Day(first) + "T09:00:00"), ("@o", online.Id), ("@l", Day(first.AddDays(-1)) + "T21:00:00"), ("@t", offline));
        await SyncService.RunAsync(pullReference: false);
        var month = J.Get((await SyncService.ReportAsync("dashboard", Day(first.AddDays(-1)), Today)).data!.Value, "range")!.Value;
        var dates = new[] { first.AddDays(-1), first, DateTime.Parse(yesterday[..10], CultureInfo.InvariantCulture), DateTime.Parse(Today, CultureInfo.InvariantCulture) };
        Assert.Equal(dates.Distinct().Order().Select(d => Day(d, "dd/MM")), J.Get(month, "chart")!.Value.EnumerateArray().Select(e => J.Str(e, "label")));
        Assert.Equal(35000, J.Dbl(Row(month, "top_staff", "label", cashier.Name), "value"));
    }
}

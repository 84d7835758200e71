using Obremex.Core.Data;
using Obremex.Core.Logic;
using Obremex.Core.Sync;

namespace Obremex.Core.Tests;

public class SyncTests : IAsyncLifetime
{
    private readonly Cloud _cloud = new();

    public Task InitializeAsync() => _cloud.InitializeAsync();
    public Task DisposeAsync() => _cloud.DisposeAsync();

    private static User Staff(string role) => Repo.Users(true).First(u => u.Role == role);

    [Fact]
    public async Task A_pairing_code_works_once_and_failures_say_why()
    {
        var (ok, secret, _) = await SyncService.PairAsync(_cloud.Url, Cloud.Slug, Cloud.Code);
        Assert.True(ok);
        Assert.False(string.IsNullOrEmpty(secret));

        var again = await SyncService.PairAsync(_cloud.Url, Cloud.Slug, Cloud.Code);
        Assert.False(again.ok);
        Assert.Contains("already used", again.message);

        Assert.Contains("No business", (await SyncService.PairAsync(_cloud.Url, "nowhere", Cloud.Code)).message);
        Assert.Contains("Can't reach", (await SyncService.PairAsync("http://127.0.0.1:1", Cloud.Slug, Cloud.Code)).message);
    }

    [Fact]
    public async Task The_reference_download_fills_staff_products_and_the_online_tab()
    {
        await _cloud.SetUpTillAsync();

        Assert.Equal("Lakeside Bar & Grill", Repo.Tenant()!.Name);
        Assert.Equal(7, Repo.Users(activeOnly: true).Count);
        Assert.Equal(8, Repo.Users(activeOnly: false).Count);
        Assert.True(Auth.SignIn(Staff("cashier"), "1234"));
        Assert.False(Auth.SignIn(Staff("cashier"), "2222"));
        Assert.Equal(5, Repo.Products().Count);
        Assert.Equal(6, Repo.ManagedProducts().Count);
        Assert.Equal("Coca-Cola 500ml", Repo.ProductByBarcode("5449000000996")!.Name);
        Assert.Equal(2, AppSettings.Current.PendingOnlineOrders);

        var online = Assert.Single(Repo.OpenTabs());
        Assert.Equal("online", online.Source);
        Assert.Equal("Sarah Achieng", online.Title);
        Assert.Equal(13000, online.Total);
        Assert.All(Repo.Items(online.Id), i => Assert.True(i.Synced));
        Assert.Equal((0, 0), Repo.SyncBacklog());

        // A second download adds the online tab once.
        Assert.True(await SyncService.PullReferenceAsync());
        Assert.Single(Repo.OpenTabs());
    }

    [Fact]
    public async Task A_paid_tab_reaches_the_cloud_once()
    {
        await _cloud.SetUpTillAsync();
        var cashier = Staff("cashier");
        var customer = Repo.AddCustomer(Repo.Tenant()!.Id, "John Mukasa", "0700123456");
        var tab = Repo.OpenTab(Repo.Tenant()!.Id, null, cashier.Id, customerId: customer);
        Repo.SetTaggedWaiter(tab, Staff("waiter").Id);
        Repo.AddItem(tab, Repo.Products().First(p => p.Name == "Nile Special"), 1, true, false, cashier.Id);
        Repo.AddItem(tab, Repo.Products().First(p => p.Name == "Rolex"), 1, false, false, cashier.Id);
        Repo.RemoveItem(tab, Repo.Items(tab)[1].Id);
        Repo.MarkBillPrinted(tab);
        Repo.CloseTab(tab, [new PaymentLine("cash", 10000, null), new PaymentLine("momo", 8000, "MM77")], cashier.Id);
        var online = Repo.OpenTabs().Single(t => t.Source == "online");
        Repo.CloseTab(online.Id, [new PaymentLine("card", online.Balance, "C-1")], cashier.Id);

        Assert.Equal("Sent 7 change(s).", await SyncService.RunAsync(pullReference: false));
        Assert.Equal((0, 0), Repo.SyncBacklog());
        Assert.All(Repo.Items(tab), i => Assert.True(i.Synced));
        var cloudId = Db.D(Repo.TabRow(tab), "cloud_id");
        Assert.True(cloudId > 0);
        Assert.NotNull(SyncService.LastSuccess);

        Assert.Equal("Everything is up to date.", await SyncService.RunAsync(pullReference: true));
        // Sent again (as after a crash mid-sync), the rows keep the ids the cloud gave them the first time.
        LocalData.Exec("UPDATE tabs SET sync_state = 'pending'; UPDATE payments SET sync_state = 'pending'");
        Assert.Equal("Sent 5 change(s).", await SyncService.RunAsync(pullReference: false));
        Assert.Equal(cloudId, Db.D(Repo.TabRow(tab), "cloud_id"));
        Assert.False(Repo.DeleteEmptyTab(tab));
    }

    [Fact]
    public async Task A_refused_line_is_kept_with_its_reason_and_retried()
    {
        await _cloud.SetUpTillAsync();
        var cashier = Staff("cashier");
        LocalData.Exec("INSERT INTO products (id, name, type, price) VALUES (999, 'Old gin', 'drink', 6000)");
        var tab = Repo.OpenTab(Repo.Tenant()!.Id, "8", cashier.Id);
        Repo.AddItem(tab, Repo.Product(999)!, 1, false, false, cashier.Id);

        Assert.Contains("1 change(s) refused", await SyncService.RunAsync(pullReference: false));
        var (table, id, err) = Assert.Single(Repo.FailedRows());
        Assert.Equal("Item", table);
        Assert.Equal(Repo.Items(tab)[0].Id, id);
        Assert.Contains("not on the web", err);
        Assert.Equal((0, 1), Repo.SyncBacklog());

        Assert.Contains("1 change(s) refused", await SyncService.RunAsync(pullReference: false));
        Repo.RemoveItem(tab, id);
        Assert.Equal((0, 0), Repo.SyncBacklog());
    }

    [Fact]
    public async Task Without_the_secret_the_cloud_refuses_and_the_rows_wait()
    {
        await _cloud.SetUpTillAsync();
        var tab = Repo.OpenTab(Repo.Tenant()!.Id, "3", Staff("waiter").Id);
        AppSettings.Current.Secret = "not-the-secret";

        Assert.Contains("pair it again", await SyncService.RunAsync(pullReference: false));
        Assert.Equal(SyncService.LastError, await SyncService.RunAsync(pullReference: false));
        Assert.Equal((1, 0), Repo.SyncBacklog());
        Assert.True(Repo.DeleteEmptyTab(tab));
    }
}

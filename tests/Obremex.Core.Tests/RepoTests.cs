using Obremex.Core.Data;
using Obremex.Core.Logic;

namespace Obremex.Core.Tests;

public class RepoTests
{
    public RepoTests()
    {
        TestEnv.Fresh();
        LocalData.Seed();
    }

    private static Product P(long id) => Repo.Product(id)!;

    [Fact]
    public void A_table_tab_is_filled_then_paid_by_split_and_another_left_on_credit()
    {
        var changes = 0;
        Action count = () => changes++;
        Repo.Changed += count;
        try
        {
            var tab = Repo.OpenTab(LocalData.Tenant.Id, "5", LocalData.Waiter);
            Repo.AddItem(tab, P(LocalData.Beer), 2, false, false, LocalData.Waiter);
            Repo.AddItem(tab, P(LocalData.Beer), 1, true, false, LocalData.Waiter);
            Repo.AddItem(tab, P(LocalData.Beer), 1, false, true, LocalData.Waiter);
            Repo.AddItem(tab, P(LocalData.Soda), 1, false, false, LocalData.Waiter);
            Assert.True(changes >= 5);

            var items = Repo.Items(tab);
            Assert.Equal([8000, 18000, 3000, 1500], items.Select(i => i.LineTotal));
            Assert.True(items[1].IsBucket && items[1].BucketSize == 5 && items[2].IsExchange);
            Repo.RemoveItem(tab, items[3].Id);

            var open = Repo.OpenTabs().Single();
            Assert.Equal("Table 5", open.Title);
            Assert.Equal("Brian", open.WaiterName);
            Assert.Equal(29000, open.Total);
            Assert.Equal(3, open.ItemCount);

            Repo.CloseTab(tab, [new PaymentLine("cash", 20000, null), new PaymentLine("momo", 9000, "TX1")], LocalData.Cashier);
            var closed = Repo.Tab(tab)!;
            Assert.Equal("closed", closed.Status);
            Assert.Equal(29000, closed.Paid);
            Assert.Equal(0, closed.Balance);
            Assert.Empty(Repo.OpenTabs());

            var credit = Repo.OpenTab(LocalData.Tenant.Id, "9", LocalData.Cashier);
            Repo.AddItem(credit, P(LocalData.Soda), 4, false, false, LocalData.Cashier);
            Repo.CloseTab(credit, [new PaymentLine("cash", 2000, null)], LocalData.Cashier);
            Assert.Equal(4000, Repo.Tab(credit)!.Balance);
            Assert.Equal("closed", Repo.Tab(credit)!.Status);
        }
        finally { Repo.Changed -= count; }
    }

    [Fact]
    public void A_closed_tab_takes_no_items_and_overpaying_is_refused()
    {
        var tab = Repo.OpenTab(LocalData.Tenant.Id, null, LocalData.Cashier, takeaway: true);
        Repo.AddItem(tab, P(LocalData.Soda), 2, false, false, LocalData.Cashier);

        var over = Assert.Throws<InvalidOperationException>(() =>
            Repo.CloseTab(tab, [new PaymentLine("cash", 2000, null), new PaymentLine("card", 1500, "C1")], LocalData.Cashier));
        Assert.Contains("more than", over.Message);
        Assert.Equal("open", Repo.Tab(tab)!.Status);
        Assert.Equal(0, Repo.Tab(tab)!.Paid);

        Repo.CloseTab(tab, [new PaymentLine("cash", 3000, null)], LocalData.Cashier);
        Assert.Throws<InvalidOperationException>(() => Repo.AddItem(tab, P(LocalData.Soda), 1, false, false, LocalData.Cashier));
        Assert.Throws<InvalidOperationException>(() => Repo.CloseTab(tab, [], LocalData.Cashier));
        // A product with no bucket price can't go on as a bucket.
        var other = Repo.OpenTab(LocalData.Tenant.Id, "2", LocalData.Cashier);
        Assert.Throws<InvalidOperationException>(() => Repo.AddItem(other, P(LocalData.Soda), 1, true, false, LocalData.Cashier));
    }

    [Fact]
    public void An_empty_tab_is_deleted_only_before_it_reaches_the_cloud()
    {
        var tab = Repo.OpenTab(LocalData.Tenant.Id, "1", LocalData.Cashier);
        Assert.True(Repo.DeleteEmptyTab(tab));
        Assert.Null(Repo.Tab(tab));

        var sent = Repo.OpenTab(LocalData.Tenant.Id, "2", LocalData.Cashier);
        LocalData.Exec("UPDATE tabs SET cloud_id = 77, sync_state = 'sent' WHERE id = @t", ("@t", sent));
        Assert.False(Repo.DeleteEmptyTab(sent));
        Assert.NotNull(Repo.Tab(sent));
    }

    [Fact]
    public void Removing_a_sent_line_leaves_a_removal_to_send_and_an_unsent_one_does_not()
    {
        var tab = Repo.OpenTab(LocalData.Tenant.Id, "3", LocalData.Cashier);
        Repo.AddItem(tab, P(LocalData.Soda), 1, false, false, LocalData.Cashier);
        Repo.AddItem(tab, P(LocalData.Beer), 1, false, false, LocalData.Cashier);
        LocalData.Exec("UPDATE tabs SET sync_state = 'sent'; UPDATE tab_items SET sync_state = 'sent' WHERE product_id = 10");
        Assert.Equal((1, 0), Repo.SyncBacklog());

        var items = Repo.Items(tab);
        Repo.RemoveItem(tab, items.Single(i => !i.Synced).Id);
        Assert.Equal((0, 0), Repo.SyncBacklog());
        Repo.RemoveItem(tab, items.Single(i => i.Synced).Id);
        Assert.Equal((1, 0), Repo.SyncBacklog());
        Assert.Empty(Repo.Items(tab));
    }

    [Fact]
    public void Local_sales_count_one_person_or_everyone()
    {
        var a = Repo.OpenTab(LocalData.Tenant.Id, "1", LocalData.Cashier);
        Repo.AddItem(a, P(LocalData.Beer), 2, false, false, LocalData.Cashier);
        Repo.CloseTab(a, [new PaymentLine("cash", 5000, null), new PaymentLine("momo", 3000, null)], LocalData.Cashier);
        var b = Repo.OpenTab(LocalData.Tenant.Id, "2", LocalData.Manager);
        Repo.AddItem(b, P(LocalData.Soda), 2, false, false, LocalData.Manager);
        Repo.CloseTab(b, [new PaymentLine("cash", 3000, null)], LocalData.Manager);
        var c = Repo.OpenTab(LocalData.Tenant.Id, "3", LocalData.Waiter);
        Repo.AddItem(c, P(LocalData.Soda), 1, false, false, LocalData.Waiter);

        var mine = Repo.LocalSalesFor(Repo.BusinessToday(), LocalData.Cashier);
        Assert.Equal(8000, mine.Collected);
        Assert.Equal(5000, mine.Cash);
        Assert.Equal(1, mine.TabsClosed);
        Assert.Equal(0, mine.OpenTabs);
        Assert.Equal([("Nile Special", 2.0, 8000.0)], mine.Items);

        var all = Repo.LocalSalesFor(Repo.BusinessToday());
        Assert.Equal(11000, all.Collected);
        Assert.Equal(8000, all.Cash);
        Assert.Equal(2, all.TabsClosed);
        Assert.Equal(1, all.OpenTabs);
        Assert.Equal(1500, all.OpenTabsTotal);
        Assert.Contains(("Cash", 2, 8000.0), all.ByMode);
        Assert.Equal(0, Repo.LocalSalesFor("2020-01-01").Collected);
    }

    [Fact]
    public void Sign_in_takes_the_right_pin_only()
    {
        var amina = Repo.Users(activeOnly: true).Single(u => u.Id == LocalData.Cashier);
        Assert.True(Auth.SignIn(amina, "1234"));
        Assert.False(Auth.SignIn(amina, "4321"));
        Assert.False(Auth.SignIn(amina, ""));

        LocalData.Exec("UPDATE staff SET active = 0 WHERE id = 1");
        Assert.False(Auth.SignIn(amina, "1234"));
        Assert.DoesNotContain(Repo.Users(activeOnly: true), u => u.Id == LocalData.Cashier);
    }
}

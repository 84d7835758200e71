using Obremex.Core.Data;
using Obremex.Core.Printing;

namespace Obremex.Core.Tests;

public class ReceiptTests
{
    public ReceiptTests()
    {
        TestEnv.Fresh();
        LocalData.Seed();
        LocalData.Exec("INSERT INTO products (id, name, type, price) VALUES (12, 'Grilled whole tilapia with chips and kachumbari salad', 'food', 25000)");
    }

    [Theory]
    [InlineData(32)]
    [InlineData(48)]
    public void A_bill_then_a_receipt_read_back_within_the_paper_width(int width)
    {
        var tab = Repo.OpenTab(LocalData.Tenant.Id, "4", LocalData.Waiter);
        Repo.AddItem(tab, Repo.Product(LocalData.Beer)!, 2, false, false, LocalData.Waiter);
        Repo.AddItem(tab, Repo.Product(12)!, 1, false, false, LocalData.Waiter);

        var bill = SlipPreview.Read(Receipts.Tab(tab, width), width, out var billKicks);
        Assert.False(billKicks);
        Assert.All(bill, l => Assert.True(l.Text.Length * l.ScaleX <= width, $"'{l.Text}' is wider than {width}"));
        Assert.Contains(bill, l => l.Text == "Lakeside Bar" && l.Bold && l.Center && l.ScaleX == 2);
        Assert.Contains(bill, l => l.Text == "BILL");
        Assert.Contains(bill, l => l.Text.StartsWith("TOTAL UGX") && l.Text.EndsWith("33,000") && l.Bold);
        Assert.Contains(bill, l => l.Text.Contains("kachumbari"));
        Assert.True(bill[^1].IsCut);

        Repo.CloseTab(tab, [new PaymentLine("cash", 20000, null), new PaymentLine("momo", 10000, "TX9")], LocalData.Cashier);
        var receipt = SlipPreview.Read(Receipts.Tab(tab, width, kickDrawer: true), width, out var receiptKicks);
        Assert.True(receiptKicks);
        Assert.All(receipt, l => Assert.True(l.Text.Length * l.ScaleX <= width));
        Assert.Contains(receipt, l => l.Text == "RECEIPT");
        Assert.Contains(receipt, l => l.Text.StartsWith("Cash ") && l.Text.EndsWith("20,000"));
        Assert.Contains(receipt, l => l.Text.StartsWith("Mobile Money TX9") && l.Text.EndsWith("10,000"));
        Assert.Contains(receipt, l => l.Text.StartsWith("Left on credit") && l.Text.EndsWith("3,000"));
        Assert.True(receipt[^1].IsCut);
    }

    [Fact]
    public void The_drawer_pulse_alone_is_reported()
    {
        var lines = SlipPreview.Read(Receipts.DrawerOnly(), 48, out var kicks);
        Assert.True(kicks);
        Assert.Empty(lines);
    }
}

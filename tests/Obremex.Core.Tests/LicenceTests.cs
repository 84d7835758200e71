using Obremex.Core.Data;
using Obremex.Core.Licensing;
using Obremex.Core.Sync;
using static Obremex.Core.Licensing.LicenseCore;

namespace Obremex.Core.Tests;

public class LicenceTests : IAsyncLifetime
{
    private readonly Cloud _cloud = new();

    public Task InitializeAsync() => _cloud.InitializeAsync();
    public Task DisposeAsync() => _cloud.DisposeAsync();

    [Fact]
    public void The_state_turns_at_the_paid_date_and_at_the_end_of_the_grace()
    {
        var paid = new DateTime(2026, 6, 30);
        Assert.Equal(State.Unset, Evaluate(null, paid));
        Assert.Equal(State.Paid, Evaluate(paid, paid.AddDays(-40)));
        Assert.Equal(State.Paid, Evaluate(paid, paid.AddHours(23)));
        Assert.Equal(State.Grace, Evaluate(paid, paid.AddDays(1)));
        Assert.Equal(State.Grace, Evaluate(paid, paid.AddDays(GraceDays)));
        Assert.Equal(State.Expired, Evaluate(paid, paid.AddDays(GraceDays + 1)));
    }

    [Fact]
    public async Task After_a_check_with_the_licence_server_sales_are_blocked()
    {
        await _cloud.SetUpTillAsync();
        LocalData.Exec("UPDATE business SET paid_until = @p", ("@p", DateTime.Today.AddDays(10).ToString("yyyy-MM-dd")));
        var before = LicenseService.Status();
        Assert.Equal((State.Paid, 10, false), (before.State, before.DaysLeft, before.BlocksSales));
        Assert.Null(LicenseService.Describe(before));

        Assert.Null(await SyncService.RefreshLicenseAsync());
        var after = LicenseService.Status();
        Assert.Equal(State.Expired, after.State);
        Assert.True(after.BlocksSales);
        Assert.Contains("renewed", LicenseService.Describe(after));
    }

    [Fact]
    public async Task Malformed_and_wrong_unlock_codes_are_refused_and_change_nothing()
    {
        Assert.Contains("setup", LicenseService.UnlockWithCode("K7QM-2XHA-9PLD"));
        await _cloud.SetUpTillAsync();
        var before = LicenseService.Status();

        Assert.Contains("12 letters", LicenseService.UnlockWithCode("1234"));
        Assert.Contains("12 letters", LicenseService.UnlockWithCode("K7QM-2XHA-9PL0"));
        Assert.Contains("not for this till", LicenseService.UnlockWithCode("K7QM-2XHA-9PLD"));
        Assert.Contains("not for this till", LicenseService.UnlockWithCode("k7qm 2xha 9plc"));
        Assert.Equal(before, LicenseService.Status());
    }
}

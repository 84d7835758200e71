using System.Globalization;
using Obremex.Core.Data;

namespace Obremex.Core.Licensing;

/// <summary>Where this till's licence stands today.</summary>
public sealed record LicenseStatus(LicenseCore.State State, DateTime? PaidUntil, int DaysLeft)
{
    /// <summary>True once the paid date and the grace after it have passed: no new tabs, nothing added.</summary>
    public bool BlocksSales => State == LicenseCore.State.Expired;
}

/// <summary>
/// The licence as this till knows it: the paid-until date that the cloud sent (reference download or licence
/// check), or that an unlock code carried when the till had no internet.
/// </summary>
public static class LicenseService
{
    public static LicenseStatus Status()
    {
        var stored = Db.One("SELECT paid_until FROM business LIMIT 1") as string;
        DateTime? until = DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;
        var today = DateTime.Today;
        var state = LicenseCore.Evaluate(until, today);
        var daysLeft = state switch
        {
            LicenseCore.State.Paid => (until!.Value - today).Days,
            LicenseCore.State.Grace => (until!.Value.AddDays(LicenseCore.GraceDays) - today).Days,
            _ => 0,
        };
        return new LicenseStatus(state, until, daysLeft);
    }

    public static string Pretty(DateTime? date) => date?.ToString("d MMMM yyyy", CultureInfo.InvariantCulture) ?? "-";

    /// <summary>The warning for a licence in its grace days or ended; null otherwise.</summary>
    public static string? Describe(LicenseStatus status) => status.State switch
    {
        LicenseCore.State.Grace => $"The licence ended on {Pretty(status.PaidUntil)}. Sales stop in {status.DaysLeft} day(s) - renew it now.",
        LicenseCore.State.Expired => $"The licence ended on {Pretty(status.PaidUntil)}. No new sales until it is renewed - open tabs can still be paid.",
        _ => null,
    };

    /// <summary>
    /// Applies an unlock code from Obremex, checked offline against this till's secret. Returns why it was refused,
    /// or null when the new paid-until date is stored.
    /// </summary>
    public static string? UnlockWithCode(string code)
    {
        if (!LicenseCore.LooksLikeCode(code))
            return "That isn't an unlock code - it has 12 letters and digits, like K7QM-2XHA-9PLD.";
        var secret = AppSettings.Current.Secret;
        if (string.IsNullOrEmpty(secret) || Repo.Tenant() == null)
            return "This till isn't connected to a business yet - finish the setup first.";
        if (LicenseCore.ReadCode(code, secret) is not { } until)
            return "That code is not for this till - check it was typed right, or ask Obremex for a new one.";
        Db.Run("UPDATE business SET paid_until = @p", ("@p", until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        Log.Write("licence unlocked until " + Pretty(until));
        Repo.Raise();
        return null;
    }
}

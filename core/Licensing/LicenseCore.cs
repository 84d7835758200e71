using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Obremex.Core.Licensing;

/// <summary>
/// The licence rule: sales run until the paid-until date, then a few days' grace, then stop until it is renewed.
/// </summary>
public static class LicenseCore
{
    public enum State { Unset, Paid, Grace, Expired }

    /// <summary>Days after the paid-until date that the till still sells, with a warning.</summary>
    public const int GraceDays = 5;

    /// <summary>The letters of an unlock code: no I, O, 0 or 1, which are easily misread.</summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Day 0 of the date an unlock code carries.</summary>
    private static readonly DateTime Epoch = new(2024, 1, 1);

    public static State Evaluate(DateTime? paidUntil, DateTime today)
        => paidUntil is not { } until ? State.Unset
            : today.Date <= until.Date ? State.Paid
            : today.Date <= until.Date.AddDays(GraceDays) ? State.Grace
            : State.Expired;

    /// <summary>
    /// Reads an unlock code (12 characters, e.g. K7QM-2XHA-9PLD): 60 bits, the first 16 the paid-until date as days
    /// since 2024-01-01, the other 44 an HMAC-SHA256 of that date under this till's secret. Null when the code is not
    /// one of those or was not made for this till.
    /// </summary>
    internal static DateTime? ReadCode(string code, string secret)
    {
        if (!LooksLikeCode(code)) return null;
        var bits = Clean(code).Aggregate(0UL, (acc, ch) => (acc << 5) | (uint)Alphabet.IndexOf(ch));
        var days = (int)(bits >> 44);
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes("unlock:" + days));
        return BinaryPrimitives.ReadUInt64BigEndian(mac) >> 20 == (bits & ((1UL << 44) - 1)) ? Epoch.AddDays(days) : null;
    }

    /// <summary>Whether the text has the shape of an unlock code at all.</summary>
    internal static bool LooksLikeCode(string code) => Clean(code) is { Length: 12 } clean && clean.All(Alphabet.Contains);

    /// <summary>The code as typed, without its dashes and spaces, in capitals.</summary>
    private static string Clean(string code) => code.Replace("-", "").Replace(" ", "").ToUpperInvariant();
}

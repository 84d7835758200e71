using System.Globalization;
using System.Text.Json;

namespace Obremex.Core;

/// <summary>
/// Forgiving reads from the cloud's JSON: a missing or differently typed field gives null (or false), never an
/// exception, so a report screen shows what it can.
/// </summary>
public static class J
{
    /// <summary>The named field, or null when <paramref name="el"/> is not an object or lacks it.</summary>
    public static JsonElement? Get(JsonElement el, string name)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) ? v : null;

    public static string? Str(JsonElement el, string name)
        => Get(el, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    /// <summary>A number, also when the server sends it as text ("12500.00").</summary>
    public static double? Dbl(JsonElement el, string name) => Get(el, name) switch
    {
        { ValueKind: JsonValueKind.Number } v => v.GetDouble(),
        { ValueKind: JsonValueKind.String } v when double.TryParse(v.GetString(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) => d,
        _ => null,
    };

    public static long? Lng(JsonElement el, string name)
        => Dbl(el, name) is { } d && Math.Abs(d) < long.MaxValue ? (long)Math.Round(d) : null;

    public static bool Bool(JsonElement el, string name) => Get(el, name) switch
    {
        { ValueKind: JsonValueKind.True } => true,
        { ValueKind: JsonValueKind.Number } v => v.GetDouble() != 0,
        _ => false,
    };
}

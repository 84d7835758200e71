using System.Globalization;
using System.Text.Json;

namespace Obremex.Core.Tests;

public class FoundationTests
{
    public FoundationTests() => TestEnv.Fresh();

    [Fact]
    public void Settings_come_back_after_save_and_reset_forgets_them()
    {
        var s = AppSettings.Current;
        Assert.Equal(48, s.PaperChars);
        Assert.True(s.AutoSync);
        s.TenantSlug = "kampala-bar";
        s.PaperChars = 32;
        s.AutoSync = false;
        s.Save();

        // A fresh load reads the file again, as the next start of the till would.
        var field = typeof(AppSettings).GetField("_current", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        field.SetValue(null, null);
        Assert.Equal("kampala-bar", AppSettings.Current.TenantSlug);
        Assert.Equal(32, AppSettings.Current.PaperChars);
        Assert.False(AppSettings.Current.AutoSync);

        AppSettings.Reset();
        field.SetValue(null, null);
        Assert.Null(AppSettings.Current.TenantSlug);
        Assert.Equal(48, AppSettings.Current.PaperChars);
    }

    [Theory]
    [InlineData(12500, "12,500")]
    [InlineData(1234567.5, "1,234,567.5")]
    [InlineData(0.25, "0.25")]
    public void Money_format_parses_back_the_way_PayView_reads_it(double amount, string text)
    {
        Assert.Equal(text, Money.Format(amount));
        var back = double.Parse(Money.Format(amount).Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture);
        Assert.Equal(amount, back);
    }

    [Fact]
    public void Money_qty_shows_only_the_decimals_it_has()
    {
        Assert.Equal("2", Money.Qty(2));
        Assert.Equal("1.5", Money.Qty(1.5));
        Assert.Equal("0.25", Money.Qty(0.25));
        Assert.Equal("0", Money.Format(-0.001));
    }

    [Fact]
    public void J_gives_null_not_a_throw_on_default_and_wrong_types()
    {
        Assert.Null(J.Get(default, "x"));
        Assert.Null(J.Dbl(default, "x"));
        Assert.False(J.Bool(default, "x"));

        var el = JsonDocument.Parse("""{"n":"abc","s":5,"o":{"a":1},"t":"12500.00","l":[1]}""").RootElement;
        Assert.Null(J.Dbl(el, "n"));
        Assert.Null(J.Str(el, "s"));
        Assert.Null(J.Lng(el, "o"));
        Assert.Null(J.Get(el, "missing"));
        Assert.Null(J.Dbl(el, "l"));
        Assert.Equal(12500, J.Dbl(el, "t"));
        Assert.Equal(1, J.Lng(J.Get(el, "o")!.Value, "a"));
    }

    [Fact]
    public void Log_tail_returns_the_last_lines_written()
    {
        Log.Write("first");
        Log.Write("second");
        var tail = Log.Tail(1);
        Assert.EndsWith("second", tail);
        Assert.DoesNotContain("first", tail);
    }
}

/*
 * Checks that Time.Format writes seconds as minutes:seconds, with hundredths when asked, and that
 * Time.TryParse reads such text or bare seconds back and refuses malformed, negative or
 * non-numeric text.
 */
using System.Globalization;

namespace TripperSnipper.Tests;

public class TimeTests
{
    [Theory]
    [InlineData(59.999, true, "1:00.00")]      // rounded first, so the carry reaches the minutes
    [InlineData(7384.5, true, "123:04.50")]    // minutes have no upper bound
    [InlineData(65, false, "1:05")]
    [InlineData(59.6, false, "1:00")]
    public void Format_gives_minutes_and_seconds(double seconds, bool fraction, string expected) =>
        Assert.Equal(expected, Time.Format(seconds, fraction));

    [Fact]
    public void TryParse_reads_seconds_or_minutes_with_a_dot_whatever_the_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture uses a decimal comma, so reading dots here shows parsing ignores the
        // culture; finally restores it for other tests.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            foreach (var (text, expected) in new[] { ("25", 25), (".5", 0.5), (" 2:5.4 ", 125.4), ("125:00.00", 7500) })
            {
                Assert.True(Time.TryParse(text, out var seconds), text);
                Assert.Equal(expected, seconds, 9);
            }
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("abc")]
    [InlineData("NaN")]
    [InlineData("-5")]
    [InlineData("-1:05")]
    [InlineData("1:2:3")]
    [InlineData("2:75")]
    public void TryParse_refuses_anything_else(string text) => Assert.False(Time.TryParse(text, out _));

    [Fact]
    public void TryParse_reads_back_what_Format_gives()
    {
        // 3723.456 formats by default as 62:03.46, so the value read back is the rounded one.
        Assert.True(Time.TryParse(Time.Format(3723.456), out var seconds));
        Assert.Equal(3723.46, seconds, 9);
    }
}

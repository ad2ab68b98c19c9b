using System.Globalization;

namespace TripperSnipper;

/// <summary>
/// Times as the window shows them and as they are typed into START and END: "m:ss.ff".
/// Hundredths, because cut points are kept 0.01 s apart.
/// </summary>
public static class Time
{
    /// <summary>
    /// Minutes and seconds, to the hundredth with <paramref name="fraction"/>, otherwise to the
    /// second. Minutes have no upper bound.
    /// </summary>
    public static string Format(double seconds, bool fraction = true)
    {
        if (!fraction)
        {
            // For example, 65 gives "1:05".
            long whole = (long)Math.Round(seconds, MidpointRounding.AwayFromZero);
            return $"{whole / 60}:{whole % 60:00}";
        }
        // Rounded before it is split, so the carry reaches the minutes: 59.999 gives 6000
        // hundredths, "1:00.00", not "0:60.00".
        long hundredths = (long)Math.Round(seconds * 100, MidpointRounding.AwayFromZero);
        long rest = hundredths % 6000;
        return $"{hundredths / 6000}:{rest / 100:00}.{rest % 100:00}";
    }

    /// <summary>
    /// Reads plain seconds ("25.5", ".5") or minutes and seconds ("2:5.4" is 125.4), with a dot
    /// as the decimal point whatever the culture. Seconds after a colon are below 60; a sign,
    /// letters or a second colon make it false.
    /// </summary>
    public static bool TryParse(string text, out double seconds)
    {
        seconds = 0;
        var parts = text.Trim().Split(':');
        // double.TryParse takes "NaN" and "Infinity" whatever the styles, hence the finite check.
        if (parts.Length > 2
            || !double.TryParse(parts[^1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var secs)
            || !double.IsFinite(secs))
        {
            return false;
        }
        if (parts.Length == 1)
        {
            seconds = secs;
            return true;
        }
        // Digits only before the colon, so "-1:00" and " :5" are refused.
        if (secs >= 60 || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes))
        {
            return false;
        }
        seconds = minutes * 60 + secs;
        return true;
    }
}

using System.Globalization;
using Zaldelin.Core;

namespace Zaldelin.App.Logic;

/// <summary>Display formatting for spend and limits. Canvas-free, so the wallet screen's arithmetic is unit-testable.</summary>
public static class Formatting
{
    public const string Dash = "—";

    /// <summary>A monetary value in minor units, for display (7004 → "£70.04"). <c>null</c> — the server couldn't compute it — is a dash, never "£0.00",
    /// which would read as a real amount.</summary>
    public static string Money(long? minor, string currency)
    {
        if (minor is null) return Dash;
        // Unknown codes prefix the code and a space, e.g. ("chf", 250) gives "CHF 2.50".
        var symbol = (currency ?? "").ToUpperInvariant() switch { "GBP" => "£", "USD" => "$", "EUR" => "€", "" => "", var c => c + " " };
        var negative = minor.Value < 0;
        // Math.Abs throws on long.MinValue.
        var abs = Math.Abs(minor.Value);
        var major = abs / 100m;
        // Whole amounts drop the pence: 7000 gives "£70", 7004 gives "£70.04".
        var text = abs % 100 == 0 ? major.ToString("N0", EnGb) : major.ToString("N2", EnGb);
        return (negative ? "-" : "") + symbol + text;
    }

    /// <summary>Of a spend cap, the share used, 0–1. Null where there's no cap — there's nothing to fill a bar against. Clamped: a retro-applied charge can land
    /// spend a little above the cap, and a bar that overflows its container reads as a layout fault rather than as data.</summary>
    public static double? UsedFraction(long? limitMinor, long? spentMinor)
    {
        // A zero or negative cap counts as no cap; negative spend clamps to 0.
        if (limitMinor is not > 0 || spentMinor is null) return null;
        return Math.Clamp(spentMinor.Value / (double)limitMinor.Value, 0, 1);
    }

    /// <summary>Counts with thousands separators (21204 → "21,204").</summary>
    public static string Count(int n) => n.ToString("N0", EnGb);

    /// <summary>
    /// A fixed culture keeps separators the same whatever the user's regional settings.
    /// </summary>
    private static readonly CultureInfo EnGb = CultureInfo.GetCultureInfo("en-GB");
    private static readonly string[] Months = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>The cap's period as a date range, preceded by its cadence when one is known ("Monthly · 1–31 Mar 2026"). Only an end date gives
    /// "Resets" and that day; no end date gives an empty string.</summary>
    public static string Period(WalletSnapshot? w)
    {
        if (w?.PeriodEnd is not { } endsAt) return "";
        var end = endsAt.UtcDateTime;
        // Without a start, only the reset day shows, as UTC: end 1 Apr gives "Resets 1 Apr".
        if (w.PeriodStart is not { } startsAt) return "Resets " + end.Day + " " + Months[end.Month - 1];

        var start = startsAt.UtcDateTime;
        var lastDay = end.AddTicks(-1).Date; // PeriodEnd is exclusive: a calendar month ends at 1 April, whose last day is 31 March.
        // Keeps the range from reading backwards when the end is at or before the start.
        if (lastDay < start.Date) lastDay = start.Date;

        string range;
        // Same month: 1 Mar to 1 Apr gives "1–31 Mar 2026"; a year boundary names both years.
        if (start.Year == lastDay.Year && start.Month == lastDay.Month) range = $"{start.Day}–{lastDay.Day} {Months[lastDay.Month - 1]} {lastDay.Year}";
        else if (start.Year == lastDay.Year) range = $"{start.Day} {Months[start.Month - 1]} – {lastDay.Day} {Months[lastDay.Month - 1]} {lastDay.Year}";
        else range = $"{start.Day} {Months[start.Month - 1]} {start.Year} – {lastDay.Day} {Months[lastDay.Month - 1]} {lastDay.Year}";

        // Cadence takes the exclusive end, since a month is measured as start plus one month.
        var cadence = Cadence(w.Period, start, end);
        return cadence is null ? range : cadence + " · " + range;
    }

    /// <summary>The cap's cadence. A period the server names is used as given, with its known spellings mapped to one word and any other
    /// capitalised. Without a name, the cadence is read from the window's length: a calendar month, seven days or one day.</summary>
    private static string? Cadence(string? period, DateTime start, DateTime endExclusive)
    {
        if (!string.IsNullOrWhiteSpace(period))
        {
            var key = period.Trim().ToLowerInvariant();
            var named = key switch
            {
                "daily" or "day" => "Daily",
                "weekly" or "week" => "Weekly",
                "monthly" or "month" => "Monthly",
                "quarterly" or "quarter" => "Quarterly",
                "yearly" or "year" or "annual" or "annually" => "Yearly",
                _ => null, // Something this build doesn't know: shown as sent, capitalised.
            };
            if (named is not null) return named;

            // The non-blank check above guarantees key has a first character; "fortnightly" gives
            // "Fortnightly".
            return char.ToUpperInvariant(key[0]) + key[1..];
        }

        // Only a month starting at midnight on the 1st counts, so 15 Mar to 15 Apr gets no
        // cadence.
        if (start.Day == 1 && start.TimeOfDay == TimeSpan.Zero && endExclusive == start.AddMonths(1)) return "Monthly";
        // Exact lengths only: a window one second off shows just the range.
        if (endExclusive - start == TimeSpan.FromDays(7)) return "Weekly";
        if (endExclusive - start == TimeSpan.FromDays(1)) return "Daily";
        return null;
    }
}

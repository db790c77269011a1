/// <summary>
/// Canonical second→display-unit conversion for every report/KPI surface.
/// Elapsed seconds convert to WHOLE minutes = floor(seconds/60).
/// Displays use minutes + hours only.
/// </summary>
public static class TimeFmt
{
    /// <summary>
    /// Always rounds down to whole minutes, never up. For example, 59 gives 0, 119 gives 1 and 3600
    /// gives 60. Negative input gives 0.
    /// </summary>
    public static long SecsToDisplayMinutes(long seconds)
    {
        if (seconds < 60) return 0;
        return seconds / 60;
    }

    public static string FmtMinutes(long minutes)
    {
        // Zero and negative values read "0m".
        if (minutes <= 0) return "0m";
        long h = minutes / 60, m = minutes % 60;
        // Minutes over 59 split into hours and minutes. For example, 125 gives "2h 5m" and 60
        // gives "1h 0m".
        return h > 0 ? $"{h}h {m}m" : $"{minutes}m";
    }

    public static string FmtSeconds(long seconds)
    {
        return FmtMinutes(SecsToDisplayMinutes(seconds));
    }

    /// <summary>Dashboard-specific zero handling: a measured total under
    /// one minute reads "< 1m"; true zero reads "0m".</summary>
    public static string FmtMinutesDashboard(long minutes, bool hasActivity)
    {
        // hasActivity only affects the result when minutes is zero or below.
        if (minutes <= 0) return hasActivity ? "< 1m" : "0m";
        return FmtMinutes(minutes);
    }
}

namespace Talvovio.Services;

public static class TimeFormat
{
    /// <summary>Kurze Zeitangabe: m:ss, ab einer Stunde h:mm:ss.</summary>
    public static string Short(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
        : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
}

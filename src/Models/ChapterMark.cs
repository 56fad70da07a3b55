using System.Text.Json.Serialization;
using Talvovio.Services;

namespace Talvovio.Models;

/// <summary>Eine Kapitelmarke im Video.</summary>
public sealed class ChapterMark : Observable
{
    private TimeSpan time;
    private string title = "";

    public TimeSpan Time
    {
        get => time;
        set { if (Set(ref time, value)) Raise(nameof(TimeText)); }
    }

    public string Title { get => title; set => Set(ref title, value); }

    /// <summary>Automatisch gesetzt (nicht vom Nutzer markiert).</summary>
    public bool IsAuto { get; set; }

    [JsonIgnore]
    public string TimeText => TimeFormat.Short(Time);
}

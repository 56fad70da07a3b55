namespace Talvovio.Models;

/// <summary>Ein Abschnitt des Sprechtextes mit seiner Startzeit im Video.</summary>
public sealed class NarrationSegment : Observable
{
    private TimeSpan start;
    private string text = "";
    private bool tooLong;
    private string? fit;

    public TimeSpan Start { get => start; set => Set(ref start, value); }
    public string Text { get => text; set => Set(ref text, value); }

    /// <summary>Gesprochen länger als bis zum nächsten Abschnitt.</summary>
    public bool TooLong
    {
        get => tooLong;
        set { if (Set(ref tooLong, value)) Raise(nameof(Warn)); }
    }

    /// <summary>Hinweis nach „Zeiten prüfen“, wie der Abschnitt passt.</summary>
    public string? Fit { get => fit; set => Set(ref fit, value); }

    /// <summary>Zu lang oder über das Videoende hinaus (dann ist er auch zu lang).</summary>
    public bool Warn => TooLong;
}

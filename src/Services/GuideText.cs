using System.Globalization;
using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Beschriftungen der Web-Anleitungen und Exporte. Übersetzte Fassungen bringen ihre eigenen
/// in <see cref="RecordingProject.UiText"/> mit; was dort fehlt, bleibt deutsch.
/// </summary>
public static class GuideText
{
    public static readonly Dictionary<string, string> German = new()
    {
        ["subtitleLabel"] = "Deutsch",
        ["meta"] = "{0} · Dauer {1}",
        ["metaSteps"] = "{0} · Dauer {1} · {2} Schritte",
        ["chapters"] = "Kapitel",
        ["stepByStep"] = "Schritt für Schritt",
        ["step"] = "Schritt {0}",
        ["stepOf"] = "Schritt {0} von {1}",
        ["tryIt"] = "Selbst ausprobieren",
        ["back"] = "Zurück",
        ["next"] = "Weiter",
        ["finish"] = "Fertig",
        ["allDone"] = "🎉 Geschafft! Sie haben alle Schritte durchlaufen.",
        ["again"] = "Noch einmal von vorn",
        ["nextStepAfter"] = "Was ist der nächste Schritt nach: „{0}“?",
        ["quiz"] = "Quiz",
        ["evaluate"] = "Auswerten",
        ["result"] = "{0} von {1} richtig ({2} %)",
        ["passed"] = "Bestanden",
        ["failed"] = "Nicht bestanden",
        ["markDone"] = "Als erledigt markieren",
        ["markedDone"] = "✓ Erledigt",
    };

    /// <summary>Der Text in der Sprache der Aufnahme.</summary>
    public static string T(RecordingProject p, string key) =>
        p.UiText?.TryGetValue(key, out var text) == true && !string.IsNullOrWhiteSpace(text) ? text
        : German.TryGetValue(key, out var german) ? german : key;

    public static string F(RecordingProject p, string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, T(p, key), args);
}

using System.Text.Json.Serialization;

namespace Talvovio.Models;

/// <summary>Ein Schritt der Anleitung: ein Klick, eine Eingabe oder ein Tastenkürzel.</summary>
public sealed class GuideStep : Observable
{
    private int number;
    private string description = "";
    private string? spoken;
    private string? imagePath;

    public int Number { get => number; set => Set(ref number, value); }
    public TimeSpan Time { get; set; }
    public StepKind Kind { get; set; }
    public string Description { get => description; set => Set(ref description, value); }

    /// <summary>Beschriftung und deutscher Typname des Bedienelements, z. B. „Speichern“ und „Schaltfläche“.</summary>
    public string? ElementName { get; set; }
    public string? ElementType { get; set; }
    public string? AppName { get; set; }
    public string? WindowTitle { get; set; }

    public string? TypedText { get; set; }
    public bool IsPassword { get; set; }
    /// <summary>Was statt geschützter Eingaben genannt wird, z. B. „die E-Mail-Adresse“.</summary>
    public string? MaskedAs { get; set; }
    public string? KeyCombo { get; set; }

    /// <summary>Was beim Schritt gesagt wurde (aus der Spracherkennung).</summary>
    public string? Spoken { get => spoken; set => Set(ref spoken, value); }

    /// <summary>Schrittbild mit Markierungen, relativ zum Aufnahmeordner (unter <c>schritte/</c>).</summary>
    public string? ImageFile { get; set; }
    /// <summary>Dasselbe Bild ohne Markierungen.</summary>
    public string? CleanImageFile { get; set; }

    /// <summary>Voller Pfad des Bildes zur Anzeige; wird nicht gespeichert.</summary>
    [JsonIgnore]
    public string? ImagePath { get => imagePath; set => Set(ref imagePath, value); }

    /// <summary>Schreibt die Beschreibung aus Art, Element, Eingabe und Tastenkürzel neu.</summary>
    public void Regenerate()
    {
        string target = string.IsNullOrWhiteSpace(ElementName)
            ? "die markierte Stelle"
            : $"„{ElementName}“" + (string.IsNullOrWhiteSpace(ElementType) ? "" : $" ({ElementType})");
        string input = IsPassword ? "Ihr Kennwort" : MaskedAs ?? (string.IsNullOrEmpty(TypedText) ? "Text" : $"„{TypedText}“");
        Description = Kind switch
        {
            StepKind.RightClick => $"Klicken Sie mit der rechten Maustaste auf {target}.",
            StepKind.DoubleClick => $"Doppelklicken Sie auf {target}.",
            StepKind.Typing when string.IsNullOrWhiteSpace(ElementName) => $"Geben Sie {input} ein.",
            StepKind.Typing => $"Geben Sie {input} in {target} ein.",
            StepKind.Shortcut => $"Drücken Sie {KeyCombo}.",
            _ => $"Klicken Sie auf {target}.",
        };
    }
}

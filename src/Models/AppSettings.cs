using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talvovio.Models;

/// <summary>Die Einstellungen, als JSON unter <c>%AppData%\Talvovio\einstellungen.json</c>.</summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talvovio", "einstellungen.json");

    // — Branding —
    public List<BrandingProfile> Brandings { get; set; } = [];
    public string? ActiveBrandingId { get; set; }
    [JsonIgnore]
    public BrandingProfile? ActiveBranding => Brandings.FirstOrDefault(b => b.Id == ActiveBrandingId);

    // — Aufnahme —
    public string OutputFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Talvovio");
    public string? VideoTitle { get; set; }
    public int CountdownSeconds { get; set; } = 3;
    public int Framerate { get; set; } = 30;
    public int Quality { get; set; } = 70;
    public string? MicrophoneDevice { get; set; }
    public bool RecordSystemAudio { get; set; }
    public string? CameraDevice { get; set; }
    /// <summary>"Circle" oder "Rectangle".</summary>
    public string CameraShape { get; set; } = "Circle";
    /// <summary>Name einer Ecke (Anchor), z. B. "BottomRight".</summary>
    public string CameraCorner { get; set; } = "BottomRight";
    public bool CameraDodge { get; set; } = true;
    public bool StepGuide { get; set; } = true;
    public bool PrivacyBlur { get; set; }
    public string? PrivacyTerms { get; set; }
    public bool ShowKeystrokes { get; set; } = true;
    public bool HighlightClicks { get; set; } = true;
    public bool CursorHalo { get; set; }
    public string? CursorHaloColor { get; set; } = "Yellow";
    public string? CursorHaloSize { get; set; } = "Medium";
    public bool AutoZoom { get; set; }
    public double ZoomFactor { get; set; } = 2.0;
    /// <summary>Name eines ZoomTrigger-Werts.</summary>
    public string ZoomTrigger { get; set; } = "Clicks";
    /// <summary>Name eines ZoomCalm-Werts.</summary>
    public string ZoomCalm { get; set; } = "Calm";
    public string? ZoomHotkey { get; set; }
    public double MarkFadeSeconds { get; set; } = 3;
    public bool ToolAutoReturn { get; set; }

    // — Drehbuch —
    public string? Script { get; set; }
    public bool ShowScript { get; set; } = true;
    /// <summary>Name eines PrompterMode-Werts.</summary>
    public string ScriptMode { get; set; } = "Voice";
    public int ScriptWpm { get; set; } = 140;
    public double ScriptFontSize { get; set; } = 28;
    /// <summary>"Top" oder "Right".</summary>
    public string ScriptPosition { get; set; } = "Top";
    /// <summary>Lage des Teleprompters: links, oben, Breite, Höhe.</summary>
    public double[]? ScriptWindow { get; set; }

    // — KI —
    /// <summary>Name eines AiProviderKind-Werts.</summary>
    public string AiProvider { get; set; } = "Anthropic";
    public string? AiUrl { get; set; }
    public string? AiModel { get; set; }
    /// <summary>Mit AiKeyStore.Protect verschlüsselter Schlüssel.</summary>
    public string? AiKey { get; set; }
    /// <summary>"Short" oder "Detailed".</summary>
    public string AiDetail { get; set; } = "Detailed";
    /// <summary>"Sie" oder "Du".</summary>
    public string AiAddress { get; set; } = "Sie";
    public bool AiAuto { get; set; }
    public bool AiSendImages { get; set; }

    /// <summary>Liest die Einstellungen; fehlen sie oder sind sie unlesbar, gelten die Vorgaben.</summary>
    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}

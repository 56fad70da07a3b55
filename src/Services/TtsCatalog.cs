namespace Talvovio.Services;

/// <summary>All voices Talvovio knows about, and the engine that owns a voice (chosen by
/// the voice's engine name).</summary>
public static class TtsCatalog
{
    public static List<TtsVoice> Voices(string language, AiClient? ai = null)
    {
        // "de-AT" becomes "de". Anything shorter than two characters falls back to "de".
        var subtag = language.Length >= 2 ? language[..2] : "de";
        var list = new List<TtsVoice>();
        list.AddRange(PiperTts.Voices(subtag));
        // A failure here drops only the Windows voices, so Piper and cloud voices are still
        // listed.
        try { list.AddRange(WindowsTts.Voices(subtag)); } catch { } // no TTS installed
        list.AddRange(CloudTts.Voices(ai));
        return list;
    }

    /// <summary>
    /// A cloud voice without an AiClient falls through to the exception.
    /// </summary>
    public static ITtsEngine Engine(TtsVoice voice, AiClient? ai) => voice.Engine switch
    {
        PiperTts.Engine => new PiperTts(),
        WindowsTts.Engine => new WindowsTts(),
        CloudTts.Engine when ai != null => new CloudTts(ai),
        _ => throw new InvalidOperationException("Diese Stimme ist nicht verfügbar. Für Anbieter-Stimmen muss die KI eingerichtet sein.")
    };
}

using global::Windows.Media.SpeechSynthesis;

namespace Talvovio.Services;

/// <summary>Die in Windows installierten Stimmen (offline).</summary>
public sealed class WindowsTts : ITtsEngine
{
    public const string Engine = "windows";

    public static IEnumerable<TtsVoice> Voices(string language) => SpeechSynthesizer.AllVoices
        .Where(v => v.Language.StartsWith(language, StringComparison.OrdinalIgnoreCase))
        .Select(v => new TtsVoice(Engine, v.Id, v.DisplayName,
            (v.Gender == VoiceGender.Female ? "weiblich" : "männlich") + " · Windows · offline", v.Language, 0))
        .ToList();

    public async Task<List<Pcm>> SynthesizeAsync(IReadOnlyList<string> texts, TtsVoice voice, double rate,
        IProgress<int>? done, CancellationToken ct)
    {
        using var synth = new SpeechSynthesizer();
        synth.Voice = SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Id == voice.Id) ?? SpeechSynthesizer.DefaultVoice;
        synth.Options.SpeakingRate = Math.Clamp(rate, 0.5, 6.0);
        var result = new List<Pcm>(texts.Count);
        foreach (var text in texts)
        {
            ct.ThrowIfCancellationRequested();
            using var stream = await synth.SynthesizeTextToStreamAsync(text).AsTask(ct);
            using var wav = new MemoryStream();
            await stream.AsStreamForRead().CopyToAsync(wav, ct);
            result.Add(Pcm.FromWav(wav.ToArray()).Trim(300));
            done?.Report(result.Count);
        }
        return result;
    }
}

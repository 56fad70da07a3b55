/*
 * Turns a list of texts into audio by sending each to the cloud client in turn, and lists that
 * client's speech voices under the "cloud" engine.
 */
namespace Talvovio.Services;

/// <summary>Speaks with the cloud voices of the chosen provider.</summary>
public sealed class CloudTts : ITtsEngine
{
    private readonly AiClient client;
    public const string Engine = "cloud";
    public CloudTts(AiClient client) => this.client = client;

    public static IEnumerable<TtsVoice> Voices(AiClient? client)
    {
        // Yields nothing when the client or its voice list is null.
        if (client?.SpeechVoices is { } list)
            foreach (var (id, name) in list)
                yield return new TtsVoice(Engine, id, id + " (" + client.ProviderLabel + ")", name, "*", 0);
    }

    public async Task<List<Pcm>> SynthesizeAsync(IReadOnlyList<string> texts, TtsVoice voice,
        double rate, IProgress<int>? done, CancellationToken ct)
    {
        var result = new List<Pcm>(texts.Count);
        // Requests run one at a time in order, so results match the order of texts.
        foreach (var text in texts)
        {
            result.Add((await client.SpeechAsync(text, voice.Id, rate, ct)).Trim(300));
            // Reports the running count, such as 1, 2, 3 for three texts.
            done?.Report(result.Count);
        }
        return result;
    }
}

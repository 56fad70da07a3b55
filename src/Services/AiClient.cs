using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Die Verbindung zum gewählten KI-Anbieter (bring your own key): eine Anfrage im Format des
/// Anbieters (Anthropic Messages, OpenAI-Chat, Google Gemini) und bei OpenAI die Sprachausgabe.
/// </summary>
public sealed class AiClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>Stimmen des OpenAI-Sprachendpunkts.</summary>
    private static readonly (string Id, string Name)[] OpenAiVoices =
    [
        ("alloy", "neutral, ruhig"), ("ash", "männlich, klar"), ("coral", "weiblich, warm"), ("echo", "männlich, sachlich"),
        ("fable", "lebhaft, erzählend"), ("nova", "weiblich, freundlich"), ("onyx", "männlich, tief"),
        ("sage", "weiblich, ruhig"), ("shimmer", "weiblich, hell"),
    ];

    private readonly AiProviderInfo provider;
    private readonly string url;
    private readonly string? key;

    public AiClient(AiProviderInfo provider, string url, string model, string? key)
    {
        this.provider = provider;
        this.url = url.Trim().TrimEnd('/');
        Model = model;
        this.key = key;
    }

    /// <summary>Der Anbieter aus den Einstellungen; <c>null</c>, solange er nicht vollständig eingerichtet ist.</summary>
    public static AiClient? FromSettings(AppSettings s)
    {
        var provider = AiProviders.Get(s.AiProvider);
        var url = string.IsNullOrWhiteSpace(s.AiUrl) ? provider.DefaultUrl : s.AiUrl;
        var model = string.IsNullOrWhiteSpace(s.AiModel) ? provider.DefaultModel : s.AiModel.Trim();
        var key = AiKeyStore.Unprotect(s.AiKey);
        if (string.IsNullOrWhiteSpace(url) || model.Length == 0
            || (string.IsNullOrWhiteSpace(key) && provider.Kind != AiProviderKind.Compatible)) return null;
        return new AiClient(provider, url, model, key);
    }

    public string ProviderLabel => provider.Label;
    public string Model { get; }

    /// <summary>Stimmen der Sprachausgabe; <c>null</c>, wo der Anbieter keine hat.</summary>
    public IEnumerable<(string Id, string Name)>? SpeechVoices =>
        provider.Kind == AiProviderKind.OpenAI ? OpenAiVoices : null;

    /// <summary>Eine Anfrage mit Systemtext, Aufgabe und Bildern (JPEG/PNG); liefert den Text der Antwort.</summary>
    public async Task<string> CompleteAsync(string system, string prompt, IReadOnlyList<byte[]>? images,
        int maxTokens, CancellationToken ct)
    {
        images ??= [];
        static string Mime(byte[] image) => image.Length > 3 && image[1] == 'P' && image[2] == 'N' ? "image/png" : "image/jpeg";
        JsonNode body;
        string endpoint;
        switch (provider.Kind)
        {
            case AiProviderKind.Anthropic:
                endpoint = url + "/v1/messages";
                body = new JsonObject
                {
                    ["model"] = Model, ["max_tokens"] = maxTokens, ["system"] = system,
                    ["messages"] = new JsonArray(new JsonObject
                    {
                        ["role"] = "user",
                        ["content"] = new JsonArray(images.Select(i => (JsonNode)new JsonObject
                        {
                            ["type"] = "image",
                            ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = Mime(i), ["data"] = Convert.ToBase64String(i) },
                        }).Append(new JsonObject { ["type"] = "text", ["text"] = prompt }).ToArray()),
                    }),
                };
                break;
            case AiProviderKind.Google:
                endpoint = $"{url}/models/{Uri.EscapeDataString(Model)}:generateContent";
                body = new JsonObject
                {
                    ["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = system }) },
                    ["contents"] = new JsonArray(new JsonObject
                    {
                        ["role"] = "user",
                        ["parts"] = new JsonArray(images.Select(i => (JsonNode)new JsonObject
                        {
                            ["inline_data"] = new JsonObject { ["mime_type"] = Mime(i), ["data"] = Convert.ToBase64String(i) },
                        }).Append(new JsonObject { ["text"] = prompt }).ToArray()),
                    }),
                    ["generationConfig"] = new JsonObject { ["maxOutputTokens"] = maxTokens },
                };
                break;
            default:
                endpoint = url + "/chat/completions";
                JsonNode content = images.Count == 0 ? prompt : new JsonArray(images.Select(i => (JsonNode)new JsonObject
                {
                    ["type"] = "image_url",
                    ["image_url"] = new JsonObject { ["url"] = $"data:{Mime(i)};base64,{Convert.ToBase64String(i)}" },
                }).Prepend(new JsonObject { ["type"] = "text", ["text"] = prompt }).ToArray());
                body = new JsonObject
                {
                    ["model"] = Model,
                    // Die neueren OpenAI-Modelle kennen nur noch max_completion_tokens.
                    [provider.Kind == AiProviderKind.OpenAI ? "max_completion_tokens" : "max_tokens"] = maxTokens,
                    ["messages"] = new JsonArray(
                        new JsonObject { ["role"] = "system", ["content"] = system },
                        new JsonObject { ["role"] = "user", ["content"] = content }),
                };
                break;
        }

        var answer = await SendAsync(endpoint, body, ct);
        string? text = null;
        try
        {
            var json = JsonNode.Parse(Encoding.UTF8.GetString(answer));
            text = provider.Kind switch
            {
                AiProviderKind.Anthropic => string.Concat((json?["content"] as JsonArray ?? [])
                    .Where(c => (string?)c?["type"] == "text").Select(c => (string?)c?["text"])),
                AiProviderKind.Google => string.Concat((json?["candidates"]?[0]?["content"]?["parts"] as JsonArray ?? [])
                    .Select(c => (string?)c?["text"])),
                _ => (string?)json?["choices"]?[0]?["message"]?["content"],
            };
        }
        catch (Exception) { }   // kein JSON oder eine andere Form: unten als Fehler gemeldet
        if (string.IsNullOrWhiteSpace(text))
            throw new AiException($"Die Antwort von {ProviderLabel} war leer oder unverständlich. Bitte erneut versuchen.");
        return text;
    }

    /// <summary>Spricht den Text mit einer Stimme des Anbieters (WAV), im gewünschten Tempo.</summary>
    public async Task<Pcm> SpeechAsync(string text, string voice, double rate, CancellationToken ct)
    {
        if (SpeechVoices == null) throw new AiException($"{ProviderLabel} bietet keine Sprachausgabe an.");
        var body = new JsonObject
        {
            ["model"] = "tts-1-hd", ["input"] = text, ["voice"] = voice,
            ["response_format"] = "wav", ["speed"] = Math.Clamp(rate, 0.25, 4.0),
        };
        var wav = await SendAsync(url + "/audio/speech", body, ct);
        try { return Pcm.FromWav(wav); }
        catch (InvalidDataException) { throw new AiException($"{ProviderLabel} hat keine verwendbare Sprachausgabe geliefert."); }
    }

    private async Task<byte[]> SendAsync(string endpoint, JsonNode body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        switch (provider.Kind)
        {
            case AiProviderKind.Anthropic:
                request.Headers.Add("x-api-key", key);
                request.Headers.Add("anthropic-version", "2023-06-01");
                break;
            case AiProviderKind.Google:
                request.Headers.Add("x-goog-api-key", key);
                break;
            default:
                if (!string.IsNullOrWhiteSpace(key)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                break;
        }

        HttpResponseMessage response;
        try { response = await Http.SendAsync(request, ct); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new AiException($"{ProviderLabel} hat nicht rechtzeitig geantwortet. Bitte später erneut versuchen.");
        }
        catch (HttpRequestException ex)
        {
            throw new AiException($"{ProviderLabel} ist nicht erreichbar ({ex.Message}). Bitte Internetverbindung und Adresse prüfen.");
        }
        using (response)
        {
            var data = await response.Content.ReadAsByteArrayAsync(ct);
            if (response.IsSuccessStatusCode) return data;
            var detail = ErrorText(Encoding.UTF8.GetString(data));
            var code = (int)response.StatusCode;
            throw new AiException(response.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => $"{ProviderLabel} hat den API-Schlüssel abgelehnt ({code})",
                HttpStatusCode.TooManyRequests => $"{ProviderLabel}: zu viele Anfragen oder Guthaben aufgebraucht ({code})",
                HttpStatusCode.NotFound => $"{ProviderLabel} kennt die Adresse oder das Modell „{Model}“ nicht ({code})",
                _ => $"{ProviderLabel} meldet einen Fehler ({code})",
            } + (detail.Length > 0 ? ": " + detail : "."));
        }
    }

    /// <summary>Die Fehlermeldung des Anbieters aus seiner Antwort (error.message, message oder detail).</summary>
    private static string ErrorText(string body)
    {
        try
        {
            var json = JsonNode.Parse(body);
            var text = json?["error"] is JsonObject error ? AiJson.Str(error["message"]) : AiJson.Str(json?["error"] ?? json?["message"] ?? json?["detail"]);
            if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
        }
        catch (Exception) { }   // kein JSON: dann zählt der Text der Antwort selbst
        body = body.Trim();
        return body.Length <= 200 ? body : body[..200] + "…";
    }
}

/*
 * Pulls the JSON part out of an AI reply and parses it into a JsonNode, turning missing brackets,
 * an empty result and parse errors into AiException; Str and Int then read single nodes leniently.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Talvovio.Services;

public static class AiJson
{
    /// <summary>Nimmt aus einer KI-Antwort den JSON-Teil (ignoriert Fließtext und Markdown-Zäune).</summary>
    public static System.Text.Json.Nodes.JsonNode Parse(string text)
    {
        string t = text.Trim();
        int start = t.IndexOfAny(new[] { '{', '[' });
        // The span runs from the first opening bracket to the last closing bracket of either kind,
        // so surrounding prose and Markdown fences are dropped.
        int end = Math.Max(t.LastIndexOf('}'), t.LastIndexOf(']'));
        if (start < 0 || end <= start)
            throw new AiException("Die KI hat nicht im erwarteten Format geantwortet.");
        try
        {
            return System.Text.Json.Nodes.JsonNode.Parse(t[start..(end + 1)])
                ?? throw new AiException("Die Antwort der KI war leer.");
        }
        catch (JsonException)
        {
            throw new AiException("Die Antwort der KI war unvollständig oder fehlerhaft. Bitte erneut versuchen.");
        }
    }

    public static string? Str(System.Text.Json.Nodes.JsonNode? n)
        => n is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToString();

    public static int? Int(System.Text.Json.Nodes.JsonNode? n)
    {
        if (n is not System.Text.Json.Nodes.JsonValue v) return null;
        if (v.TryGetValue<int>(out var i)) return i;
        // Fractional numbers are truncated toward zero, so 2.9 becomes 2; numeric strings such as
        // "7" are tried next.
        if (v.TryGetValue<double>(out var d)) return (int)d;
        return v.TryGetValue<string>(out var s) && int.TryParse(s, out i) ? i : null;
    }
}

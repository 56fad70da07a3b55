using System.Text;
using System.Text.Json.Nodes;
using Talvovio.Models;
using Talvovio.Services;

namespace Talvovio.Tests;

public sealed class AiTests : IDisposable
{
    private readonly FakeAiServer server = new();
    private readonly AppSettings settings;
    private readonly AiAssistant ai;

    public AiTests()
    {
        settings = new AppSettings { AiProvider = "Compatible", AiUrl = server.Url, AiModel = "lokal", PrivacyTerms = "Alpha; Geheimprojekt" };
        ai = new AiAssistant(AiClient.FromSettings(settings)!, settings.PrivacyTerms, AiStyle.From(settings));
    }

    public void Dispose() => server.Dispose();

    private static string Json(JsonNode n) => n.ToJsonString();

    private string AllRequests() => string.Join("\n", server.Requests.Select(r => r.Body.ToJsonString()));

    [Fact]
    public void FromSettingsNeedsAKeyExceptForCompatibleEndpoints()
    {
        Assert.NotNull(AiClient.FromSettings(settings));
        Assert.Equal("lokal", AiClient.FromSettings(settings)!.Model);
        Assert.Null(AiClient.FromSettings(new AppSettings { AiProvider = "OpenAI" }));      // no key
        Assert.Null(AiClient.FromSettings(new AppSettings { AiProvider = "Compatible", AiModel = "m" }));   // no URL
    }

    [Fact]
    public void PrivacyRulesHideTermsAsWholeWordsAndEmailAddresses()
    {
        var rules = new PrivacyRules("alpha\nKunde Müller, Beta ");
        Assert.Equal("Projekt […] und Alphabet an die E-Mail-Adresse von […]",
            rules.Redact("Projekt ALPHA und Alphabet an max.muster@firma.example von Kunde Müller"));
        Assert.Equal("", rules.Redact(null));
        Assert.Equal("Beta-Test", new PrivacyRules(null).Redact("Beta-Test"));
    }

    [Fact]
    public async Task ImprovedStepTextsReplaceAllButStepsWithProtectedTerms()
    {
        server.Chat(_ => Json(new JsonObject
        {
            ["schritte"] = new JsonArray(new JsonObject { ["n"] = 1, ["text"] = "Öffnen Sie die Kundenliste." },
                                         new JsonObject { ["n"] = 2, ["text"] = "Wählen Sie das Projekt." }),
        }));
        var steps = new List<GuideStep>
        {
            new() { Number = 1, Description = "Klicken Sie auf „Kunden“." },
            new() { Number = 2, Description = "Klicken Sie auf „Alpha“ (Eintrag).", ElementName = "Alpha" },
        };
        var result = await ai.ImproveStepsAsync("Titel", "Einleitung", [], steps, null, null, default);

        Assert.Equal("Öffnen Sie die Kundenliste.", Assert.Single(result).Value);
        Assert.Same(steps[0], result.Keys.Single());
        Assert.DoesNotContain("Alpha", AllRequests(), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task MetaSuggestionKeepsTheManualChapterPositions()
    {
        server.Chat(_ => Json(new JsonObject
        {
            ["titel"] = "Kunden anlegen", ["einleitung"] = "Sie lernen, einen Kunden anzulegen.",
            ["kapitel"] = new JsonArray(new JsonObject { ["i"] = 1, ["titel"] = "Speichern" }, new JsonObject { ["i"] = 0, ["titel"] = "Anlegen" }),
        }));
        var chapters = new List<ChapterMark>
        {
            new() { Time = TimeSpan.FromSeconds(40), Title = "Kapitel 2" },
            new() { Time = TimeSpan.FromSeconds(5), Title = "Kapitel 1" },
        };
        var s = await ai.SuggestMetaAsync(new RecordingProject(), [new GuideStep { Number = 1, Description = "x" }], chapters, "alt", default);

        Assert.Equal("Kunden anlegen", s.Title);
        Assert.Equal([(5.0, "Anlegen"), (40.0, "Speichern")], s.Chapters!.Select(c => (c.Time.TotalSeconds, c.Title)));
    }

    [Fact]
    public async Task QuizAnswerFollowsTheRightOptionThroughTheShuffle()
    {
        server.Chat(_ => Json(new JsonObject
        {
            ["fragen"] = new JsonArray(Enumerable.Range(0, 8).Select(_ => (JsonNode)new JsonObject
            {
                ["frage"] = "Was zuerst?", ["antworten"] = new JsonArray("Esc", "Strg + S", "Richtig", "Entf"), ["richtig"] = 2,
            }).ToArray()),
        }));
        var steps = Enumerable.Range(1, 4).Select(n => new GuideStep { Number = n, Description = $"Schritt {n}" }).ToList();
        var quiz = await ai.QuizAsync(new RecordingProject(), steps, "Titel", default);

        Assert.Equal(8, quiz.Count);
        Assert.All(quiz, q => Assert.Equal("Richtig", q.Options[q.Answer]));
    }

    [Fact]
    public async Task SubtitleFixesKeepTheTimesAndSkipProtectedSentences()
    {
        server.Chat(prompt => Json(new JsonObject
        {
            ["saetze"] = new JsonArray(FakeAiServer.Data(prompt)["saetze"]!.AsArray()
                .Select(s => (JsonNode)new JsonObject { ["i"] = (int)s!["i"]!, ["text"] = "Korrigiert." }).ToArray()),
        }));
        var p = new RecordingProject();
        p.Transcript.Add(new TranscriptSegment(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), "äh hallo"));
        p.Transcript.Add(new TranscriptSegment(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4), "im Geheimprojekt"));
        var fixedTranscript = await ai.FixTranscriptAsync(p, [], null, default);

        Assert.Equal(p.Transcript[0] with { Text = "Korrigiert." }, fixedTranscript[0]);
        Assert.Equal(p.Transcript[1], fixedTranscript[1]);
        Assert.DoesNotContain("Geheimprojekt", AllRequests());
    }

    [Fact]
    public async Task WrittenScriptUsesSingleHashHeadings()
    {
        server.Chat(_ => "```\n## Anmelden\nZuerst melden Sie sich an.\n```");
        var script = await ai.WriteScriptAsync(new ScriptRequest("Anmelden", "Einsteiger", 1, "", "sachlich", ""), default);
        Assert.Equal("# Anmelden\nZuerst melden Sie sich an.", script);
    }

    [Fact]
    public async Task NarrationMergesSectionsStartingTooCloseTogether()
    {
        server.Chat(_ => Json(new JsonObject
        {
            ["abschnitte"] = new JsonArray(new JsonObject { ["start"] = 0.4, ["text"] = "Willkommen." },
                new JsonObject { ["start"] = 1.0, ["text"] = "Los geht es." }, new JsonObject { ["start"] = 6.5, ["text"] = "Jetzt speichern." }),
        }));
        var list = await ai.NarrationAsync(new RecordingProject(), [], [], "Titel", "", TimeSpan.FromSeconds(20), [], "Sie", "sachlich", default);

        Assert.Equal([(0.0, "Willkommen. Los geht es."), (6.5, "Jetzt speichern.")], list.Select(s => (s.Start.TotalSeconds, s.Text)));
    }

    [Fact]
    public async Task TranslationIsWrittenAsACopyBesideTheOriginal()
    {
        var root = Path.Combine(Path.GetTempPath(), "talvovio-ai-" + Guid.NewGuid().ToString("N"));
        var p = new RecordingProject { Folder = Path.Combine(root, "Aufnahme"), Title = "Kunden anlegen" };
        p.Steps.Add(new GuideStep { Number = 1, Description = "Klicken Sie auf „Neu“.", Spoken = "Jetzt neu." });
        p.Chapters.Add(new ChapterMark { Title = "Start" });
        p.Transcript.Add(new TranscriptSegment(TimeSpan.Zero, TimeSpan.FromSeconds(1), "Jetzt neu."));
        p.Quiz = [new("Was zuerst?", ["Neu", "Löschen"], 0, "Erst anlegen."), new("Was dann?", ["Speichern", "Esc"], 0, "Dann sichern.")];
        p.Save();
        server.Chat(prompt => prompt.Contains("Beschriftungen")
            ? Json(new JsonObject { ["texte"] = new JsonObject { ["stepByStep"] = "Step by step", ["subtitleLabel"] = "English" } })
            : prompt.Contains("Untertitel")
                ? Json(new JsonObject { ["saetze"] = new JsonArray(new JsonObject { ["i"] = 0, ["text"] = "Now new." }) })
                : Json(new JsonObject
                {
                    ["titel"] = "Create customers", ["kapitel"] = new JsonArray(new JsonObject { ["i"] = 0, ["text"] = "Start here" }),
                    ["schritte"] = new JsonArray(new JsonObject { ["n"] = 1, ["text"] = "Click „Neu“ (New).", ["gesagt"] = "Now new." }),
                    // question 0 left out, question 1 without its text
                    ["quiz"] = new JsonArray(new JsonObject { ["i"] = 1, ["antworten"] = new JsonArray("Save", "Esc"), ["erklaerung"] = "Then save." }),
                }));
        try
        {
            var copy = await ai.TranslateAsync(p, AiAssistant.Languages.First(l => l.Code == "en"), null, default);

            Assert.Equal(Path.Combine(root, "Aufnahme (Englisch)"), copy.Folder);
            var back = RecordingProject.Load(copy.Folder);
            Assert.Equal(("en", "Create customers", "Start here"), (back.Language, back.Title, back.Chapters[0].Title));
            Assert.Equal(("Click „Neu“ (New).", "Now new."), (back.Steps[0].Description, back.Steps[0].Spoken));
            Assert.Equal("Now new.", back.Transcript[0].Text);
            Assert.Equal([("Was zuerst?", "Neu", "Erst anlegen."), ("Was dann?", "Save", "Then save.")],
                back.Quiz.Select(q => (q.Question, q.Options[0], q.Explanation)));
            var guide = File.ReadAllText(back.GuidePath);
            Assert.Contains("Step by step", guide);
            Assert.Contains("label=\"English\"", guide);
            Assert.Equal("Kunden anlegen", RecordingProject.Load(p.Folder).Title);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task CloudVoiceSpeaksTheNarrationThroughTheCatalog()
    {
        var client = new AiClient(AiProviders.Get("OpenAI"), server.Url, "gpt-5-mini", "sk-test");
        server.Answer = (_, body) => (200, new Pcm(Enumerable.Repeat((short)8000, 24000 * ((string)body["input"]!).Length / 10).ToArray(), 24000).ToWav());
        // TtsCatalog.Voices adds these; it also asks Windows for its voices, which Linux lacks
        var voice = CloudTts.Voices(client).Single(v => v.Id == "nova");
        var segments = new List<NarrationSegment>
        {
            new() { Start = TimeSpan.Zero, Text = "Klicken Sie auf „OK“ (Schaltfläche)." },
            new() { Start = TimeSpan.FromSeconds(10), Text = "Fertig." },
        };
        var placed = await NarrationService.SynthesizeAsync(segments, TtsCatalog.Engine(voice, client), voice, 1.1,
            TimeSpan.FromSeconds(20), null, default);

        Assert.Equal(2, placed.Count);
        Assert.Equal(TimeSpan.FromSeconds(10), placed[1].Start);
        var first = server.Requests[0];
        Assert.Equal("/v1/audio/speech", first.Path);
        Assert.Equal("Bearer sk-test", first.Request.Headers["Authorization"]);
        Assert.Equal(("nova", "Klicken Sie auf „OK“.", 1.1), ((string)first.Body["voice"]!, (string)first.Body["input"]!, (double)first.Body["speed"]!));
        Assert.Equal(2.1, placed[0].Audio.Duration.TotalSeconds, 2);   // the answer for 21 characters, trimmed
    }

    [Fact]
    public async Task RefusedKeyAndMalformedAnswerBecomeReadableErrors()
    {
        server.Answer = (_, _) => (401, Encoding.UTF8.GetBytes("{\"error\":{\"message\":\"Incorrect API key provided\"}}"));
        var refused = await Assert.ThrowsAsync<AiException>(() => ai.WriteScriptAsync(new ScriptRequest("a", "b", 1, "", null, ""), default));
        Assert.Contains("API-Schlüssel abgelehnt (401): Incorrect API key provided", refused.Message);

        server.Chat(_ => "Gern! Hier ist mein Vorschlag ohne JSON.");
        await Assert.ThrowsAsync<AiException>(() => ai.QuizAsync(new RecordingProject(), [new(), new(), new()], "Titel", default));

        server.Answer = (_, _) => (200, Encoding.UTF8.GetBytes("<html>kaputt</html>"));
        var empty = await Assert.ThrowsAsync<AiException>(() => ai.WriteScriptAsync(new ScriptRequest("a", "b", 1, "", null, ""), default));
        Assert.Contains("leer oder unverständlich", empty.Message);
    }

    [Fact]
    public async Task AnthropicRequestCarriesKeySystemAndImages()
    {
        server.Answer = (_, _) => (200, Encoding.UTF8.GetBytes("{\"content\":[{\"type\":\"text\",\"text\":\"Hallo\"},{\"type\":\"text\",\"text\":\" Welt\"}]}"));
        var client = new AiClient(AiProviders.Get("Anthropic"), server.Url, "claude-test", "key-a");
        Assert.Equal("Hallo Welt", await client.CompleteAsync("Rolle", "Frage", [[0xFF, 0xD8, 1]], 100, default));

        var (path, request, body) = server.Requests.Single();
        Assert.Equal("/v1/v1/messages", path);
        Assert.Equal(("key-a", "2023-06-01"), (request.Headers["x-api-key"], request.Headers["anthropic-version"]));
        Assert.Equal(("claude-test", 100, "Rolle"), ((string)body["model"]!, (int)body["max_tokens"]!, (string)body["system"]!));
        var content = body["messages"]![0]!["content"]!.AsArray();
        Assert.Equal(("image/jpeg", "/9gB"), ((string)content[0]!["source"]!["media_type"]!, (string)content[0]!["source"]!["data"]!));
        Assert.Equal("Frage", (string)content[1]!["text"]!);
    }

    [Fact]
    public async Task GoogleRequestUsesGenerateContentWithInlineImages()
    {
        server.Answer = (_, _) => (200, Encoding.UTF8.GetBytes("{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"Antwort\"}]}}]}"));
        var client = new AiClient(AiProviders.Get("Google"), server.Url, "gemini-test", "key-g");
        Assert.Equal("Antwort", await client.CompleteAsync("Rolle", "Frage", [[0x89, (byte)'P', (byte)'N', (byte)'G']], 50, default));

        var (path, request, body) = server.Requests.Single();
        Assert.Equal("/v1/models/gemini-test:generateContent", path);
        Assert.Equal("key-g", request.Headers["x-goog-api-key"]);
        Assert.Equal("Rolle", (string)body["systemInstruction"]!["parts"]![0]!["text"]!);
        var parts = body["contents"]![0]!["parts"]!.AsArray();
        Assert.Equal("image/png", (string)parts[0]!["inline_data"]!["mime_type"]!);
        Assert.Equal(("Frage", 50), ((string)parts[1]!["text"]!, (int)body["generationConfig"]!["maxOutputTokens"]!));
    }
}

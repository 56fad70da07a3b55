/*
 * Builds German prompts and JSON payloads from guide steps, chapters, transcripts, narration and
 * quizzes, sends them through the shared AiClient, and filters the answers before handing them
 * back. Every field that carries user text goes through Safe, which delegates to PrivacyRules.
 * Sensitive treats a text as protected when redaction would change it, and answers tied to such
 * texts are dropped rather than applied. Structured features read the reply with AiJson and cut
 * each value with Clean to a per-field length. The AiStyle flags choose between Du and Sie address
 * and between short and detailed step texts. TranslateAsync goes further than returning data:
 * through CopyProject it creates a new project folder and fills it with the translated texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Konkrete KI-Funktionen der Oberfläche: Schritttexte, Titel, Kapitel, Beschriftungen,
/// Untertitel, Quizfragen, Übersetzung und Drehbücher. Sämtliche Angaben, aus denen
/// Änderungen abgeleitet werden, werden vorher mit <see cref="PrivacyRules"/> bereinigt,
/// und die fertigen Texte werden nur übernommen, wenn keine geschützten Angaben zu
/// stehen scheinen.
/// </summary>
public sealed class AiAssistant
{
    /// <summary>
    /// Single client for every request in this class; ProviderLabel only passes its label through.
    /// </summary>
    private readonly AiClient client;
    /// <summary>
    /// Built once in the constructor from the term string (an empty string when none is given).
    /// Both Safe and Sensitive depend on it.
    /// </summary>
    private readonly PrivacyRules privacy;
    /// <summary>
    /// Informal picks Du or Sie wording in the role, the address fragments, the script rules and
    /// the translation role. Detailed switches ImproveStepsAsync to its longer prompt.
    /// </summary>
    private readonly AiStyle style;

    /// <summary>
    /// Placed before a sample JSON shape in each structured task. The keys in that sample are
    /// exactly the keys the reading code later looks up, so a key must be changed in both places.
    /// </summary>
    private const string JsonOnly = "Antworte ausschließlich mit gültigem JSON in genau diesem Format, ohne Text davor oder danach:";

    /// <summary>
    /// Default completion limit for AskJsonAsync and for the image-bearing step and narration
    /// calls. Other calls pass their own limits of 400, 4000, 6000, 12000 or 16000.
    /// </summary>
    private const int KiMaxTokens = 12000;

    private static JsonSerializerOptions DataJson => new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// System text made of three parts: the fixed app description, the caller's writing
    /// instruction, and the rule to invent nothing and to keep redaction placeholders such as „[…]“
    /// unchanged. Several answer filters below depend on that placeholder staying literal.
    /// </summary>
    private static string RoleText(string writing) =>
        "Du bist der KI-Assistent in Talvovio, einer Windows-App, die Software-Schulungsvideos aufnimmt und daraus automatisch Schritt-für-Schritt-Anleitungen erstellt. " +
        writing +
        " Erfinde nichts: Nenne nur Bedienelemente, Namen und Werte, die in den Daten oder auf mitgeschickten Bildern vorkommen. „[…]“ und Formulierungen wie „die E-Mail-Adresse“ stehen für absichtlich geschützte Daten; übernimm sie unverändert und versuche nie, sie zu ergänzen.";

    /// <summary>
    /// Default system text for step, meta, click, transcript, quiz and script requests. Narration
    /// and translation build their own text with RoleText.
    /// </summary>
    private string Role => RoleText(style.Informal
        ? "Schreibe klares, sachliches Deutsch in der Du-Form („Klicke auf …“, „Gib … ein“), ohne Werbesprache und ohne Füllwörter."
        : "Schreibe klares, sachliches Deutsch in der Sie-Form („Klicken Sie auf …“, „Geben Sie … ein“), ohne Werbesprache und ohne Füllwörter.");

    /// <summary>
    /// Address fragment inserted only into the ImproveStepsAsync prompts, in both the detailed and
    /// the short variant.
    /// </summary>
    private string Address => style.Informal
        ? "in der Du-Form („Klicke …“, „Gib … ein“, „Wähle …“)"
        : "in der Sie-Form („Klicken Sie …“, „Geben Sie … ein“, „Wählen Sie …“)";

    public string ProviderLabel => client.ProviderLabel;

    /// <summary>
    /// Appends a "Daten:" block with the relaxed-escaped payload to the task and sends it without
    /// images. A null role falls back to Role. Callers treat a null parse result like a missing
    /// array, so a broken reply simply changes nothing.
    /// </summary>
    private async Task<JsonNode?> AskJsonAsync(string task, JsonNode data, CancellationToken ct,
        int maxTokens = KiMaxTokens, string? role = null)
    {
        var prompt = task + "\n\nDaten:\n" + data.ToJsonString(DataJson);
        return AiJson.Parse(await client.CompleteAsync(role ?? Role, prompt, null, maxTokens, ct));
    }

    /// <summary>
    /// Every user-written text passes through here before it goes into a prompt.
    /// </summary>
    private string Safe(string text) => privacy.Redact(text);
    /// <summary>
    /// Null or empty text is never sensitive. Otherwise a text counts as sensitive exactly when
    /// redaction would alter it, for example when it contains one of the configured privacy terms.
    /// </summary>
    private bool Sensitive(string text) => !string.IsNullOrEmpty(text) && Safe(text) != text;

    /// <summary>
    /// Any kind not listed, including a plain click, is labelled "Klick".
    /// </summary>
    private static string KindName(StepKind k) => k switch
    {
        StepKind.RightClick => "Rechtsklick",
        StepKind.DoubleClick => "Doppelklick",
        StepKind.Typing => "Eingabe",
        StepKind.Shortcut => "Tastenkürzel",
        _ => "Klick",
    };

    /// <summary>
    /// Builds the per-step payload. With full=false only number, kind and text are sent.
    /// ElementType, AppName and KeyCombo go out as they are, while the fields that can carry user
    /// content are redacted.
    /// </summary>
    private JsonObject StepData(GuideStep s, bool full = true)
    {
        // The keys used here ("n", "art", "text" and the optional ones) are the names the prompts
        // refer to.
        var o = new JsonObject { ["n"] = s.Number, ["art"] = KindName(s.Kind), ["text"] = Safe(s.Description) };
        if (!full) return o;
        if (!string.IsNullOrWhiteSpace(s.ElementName)) o["element"] = Safe(s.ElementName);
        if (!string.IsNullOrWhiteSpace(s.ElementType)) o["typ"] = s.ElementType;
        if (!string.IsNullOrWhiteSpace(s.AppName)) o["programm"] = s.AppName;
        if (!string.IsNullOrWhiteSpace(s.WindowTitle)) o["fenster"] = Safe(s.WindowTitle);
        // Password input and masked input are never sent, not even in redacted form.
        if (!string.IsNullOrWhiteSpace(s.TypedText) && !s.IsPassword && s.MaskedAs == null) o["eingabe"] = Safe(s.TypedText);
        if (!string.IsNullOrWhiteSpace(s.KeyCombo)) o["taste"] = s.KeyCombo;
        if (!string.IsNullOrWhiteSpace(s.Spoken)) o["gesagt"] = Safe(s.Spoken);
        return o;
    }

    /// <summary>Schritte mit geschützten Angaben werden nicht umgeschrieben.</summary>
    private bool Locked(GuideStep s) => Sensitive(s.Description) || Sensitive(s.TypedText) || Sensitive(s.ElementName);

    private static string Time(TimeSpan t) => TimeFormat.Short(t);

    internal static double Seconds(TimeSpan t) => Math.Round(t.TotalSeconds, 1);

    /// <summary>Verkleinert ein Standbild für die Übergabe an die KI.</summary>
    private static byte[] Shrink(byte[] image, int maxWidth = 960)
    {
        // The image is decoded from memory, and OnLoad makes the decoder read all pixel data when
        // it is created.
        using var memory = new MemoryStream(image);
        var decoder = BitmapDecoder.Create(memory, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Only the first frame is used, so any further frames of a multi-frame image are dropped.
        var frame = decoder.Frames[0];
        BitmapSource source = frame;
        // The image is scaled down only when it is wider than maxWidth, with the same factor on
        // both axes. Example: 1920×1080 gives a scale of 0.5 and an output of 960×540. Narrower
        // images keep their size.
        if (frame.PixelWidth > maxWidth)
        {
            double scale = (double)maxWidth / frame.PixelWidth;
            source = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
        }
        // Output is always JPEG at quality 82, whatever the input format was, so PNG screenshots
        // also arrive as JPEG.
        var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>Bereinigt eine erzeugte Textzeile: keine Anführungszeichen drumherum, nicht zu lang.</summary>
    private static string Clean(string? s, int max)
    {
        // Trims whitespace, then straight double quotes, then whitespace again. Null or blank
        // input gives "". Overlong text is cut to max characters, trimmed at the end and given an
        // ellipsis, so the result can be max+1 characters long. Example: max 5 and "Hallo Welt"
        // gives "Hallo…".
        s = s?.Trim().Trim('"').Trim();
        if (string.IsNullOrWhiteSpace(s)) return "";
        return s.Length <= max ? s : s[..max].TrimEnd() + "…";
    }

    /// <summary>
    /// Without a style, a default AiStyle(true, false) is used. Without privacy terms, PrivacyRules
    /// receives an empty string.
    /// </summary>
    public AiAssistant(AiClient client, string? privacyTerms, AiStyle? style = null)
    {
        this.client = client;
        privacy = new PrivacyRules(privacyTerms ?? "");
        this.style = style ?? new AiStyle(true, false);
    }

    // --- Schritttexte -----------------------------------------------------------------

    /// <summary>
    /// Schreibt die Texte der Schritte um. Die Nummern bleiben die echten Ablaufnummern.
    /// Es wird stapelweise gearbeitet, mit Bildern bis zu zwölf, sonst bis zu dreißig
    /// Schritte je Anfrage.
    /// </summary>
    public async Task<Dictionary<GuideStep, string>> ImproveStepsAsync(string title, string intro,
        IReadOnlyList<ChapterMark> chapters, IReadOnlyList<GuideStep> steps, string? imageFolder,
        IProgress<string>? status, CancellationToken ct)
    {
        // Detailed mode asks the model to work out the whole context and write two to three
        // sentences per step. The short mode asks for one or two sentences. The screenshot
        // paragraph appears only when an image folder is given. Both variants end with the same
        // {"schritte":[{"n","text"}]} shape that the loop below reads.
        string task = style.Detailed
            ? $"Überarbeite die Texte dieser automatisch erzeugten Software-Anleitung. Sie soll Einsteigern helfen, den Ablauf zu verstehen und selbst nachzumachen.\n" +
              $"Erkenne zuerst den Zusammenhang aus allen Angaben – Titel, Einleitung, Kapitel, der gesamte Ablauf, Programm- und Fenstertitel, das Gesagte"
              + (imageFolder != null ? " und die Screenshots" : "") + ": Worum geht es, was ist das Ziel, und welche Rolle spielt jeder Schritt darin?\n" +
              $"Regeln für jeden Schritt in „schritte“:\n" +
              $"- Beschreibe die Handlung eindeutig {Address}: welches Element (Name exakt in „…“) und, wenn aus Screenshot oder Daten erkennbar, wo es sich befindet (z. B. „oben rechts über der Kundenliste“).\n" +
              $"- Erkläre in einem weiteren Satz, wozu der Schritt dient oder was danach passiert (z. B. „Es öffnet sich das Formular für die Kundendaten.“). Bei Eingaben: was in das Feld gehört und wozu.\n" +
              $"- In der Regel zwei bis drei Sätze; ganz einfache Schritte dürfen kürzer sein. Nicht jeden Schritt gleich beginnen, sondern natürlich variieren („Öffnen …“, „Wählen …“, „Tragen … ein“).\n" +
              $"- Übergänge wie „Anschließend“ nur, wo sie helfen. Den Elementtyp nicht in Klammern schreiben.\n" +
              $"- Nichts erfinden: Wenn Zweck oder Ergebnis weder aus Daten noch aus Bildern hervorgehen, nur die Handlung beschreiben.\n" +
              $"- Eingegebene Werte exakt übernehmen, Tastenkürzel wie „Strg + S“ unverändert lassen.\n" +
              $"- Keine Schritte zusammenfassen, weglassen oder hinzufügen; jede Nummer n aus „schritte“ genau einmal zurückgeben.\n"
              + (imageFolder != null ? "Zu den Schritten liegen Screenshots bei, in der Reihenfolge der Liste „bilder“. Der rote Kreis markiert den Klickpunkt, ein orangefarbener Rahmen das Element; graue Flächen mit Schloss sind absichtlich abgedeckt.\n" : "")
              + JsonOnly + "\n{\"schritte\":[{\"n\":1,\"text\":\"…\"}]}"
            : "Überarbeite die Texte dieser automatisch erzeugten Software-Anleitung, damit sie sich natürlich lesen.\nRegeln:\n" +
              $"- Pro Schritt ein Satz, höchstens zwei. Aufforderung {Address}.\n" +
              "- Namen von Bedienelementen und eingegebene Werte exakt übernehmen und in „…“ setzen.\n" +
              "- Den Elementtyp in Klammern weglassen und stattdessen natürlich formulieren (z. B. „auf die Schaltfläche „Speichern““).\n" +
              "- Erklärt „gesagt“ den Zweck eines Schritts, einen kurzen Zweck ergänzen („…, um den Kunden anzulegen.“). Sonst nichts hinzufügen.\n" +
              "- Tastenkürzel wie „Strg + S“ unverändert lassen.\n" +
              "- Keine Schritte zusammenfassen, weglassen oder hinzufügen; jede Nummer n genau einmal zurückgeben.\n" +
              JsonOnly + "\n{\"schritte\":[{\"n\":1,\"text\":\"…\"}]}";

        // Compact list of all steps (number, time, redacted text). It is sent with every batch so
        // the model sees the whole flow even though it only rewrites the steps of the current
        // batch.
        var overview = new JsonArray(steps.Select(s => (JsonNode)new JsonObject
        {
            ["n"] = s.Number, ["zeit"] = Time(s.Time), ["text"] = Safe(s.Description),
        }).ToArray());

        var result = new Dictionary<GuideStep, string>();
        // Batches are smaller when screenshots travel along. Example: 70 steps without images give
        // batches of 1–30, 31–60 and 61–70, which means three requests.
        int chunk = imageFolder != null ? 12 : 30;
        for (int start = 0; start < steps.Count; start += chunk)
        {
            var part = steps.Skip(start).Take(chunk).ToList();
            // A range is reported only when more than one batch is needed.
            status?.Report(steps.Count > chunk
                ? $"Schritte {start + 1}–{start + part.Count} von {steps.Count} werden überarbeitet …"
                : "Schritttexte werden überarbeitet …");

            // Title, intro and chapters are repeated in every batch, because each request stands
            // on its own.
            var data = new JsonObject
            {
                ["titel"] = Safe(title),
                ["einleitung"] = Safe(intro),
                ["kapitel"] = new JsonArray(chapters.OrderBy(c => c.Time).Select(c => (JsonNode)new JsonObject
                {
                    ["zeit"] = Time(c.Time), ["titel"] = Safe(c.Title),
                }).ToArray()),
                ["ablauf"] = overview.DeepClone(),
                ["schritte"] = new JsonArray(part.Select(s =>
                {
                    // Steps in the batch get the full payload plus their time, unlike the short
                    // entries in the overview.
                    var o = StepData(s);
                    o["zeit"] = Time(s.Time);
                    return (JsonNode)o;
                }).ToArray()),
            };
            // Collects the shrunk images in the same order as the "bilder" entries, so entry nr k
            // describes the k-th attached image.
            var images = new List<byte[]>();
            if (imageFolder != null)
            {
                var list = new JsonArray();
                // Only steps whose image file exists are considered. The others are simply sent
                // without a picture.
                foreach (var s in part.Where(s => s.ImageFile != null && File.Exists(Path.Combine(imageFolder, s.ImageFile!))))
                {
                    // A file that cannot be read or decoded is skipped, and the loop moves on
                    // before its "bilder" entry is written. Cancellation is not caught and ends
                    // the whole call.
                    try { images.Add(Shrink(await File.ReadAllBytesAsync(Path.Combine(imageFolder, s.ImageFile!), ct))); }
                    catch (Exception ex) when (!(ex is OperationCanceledException)) { continue; }
                    // nr is taken after the add, so it is the 1-based position among the images
                    // actually attached, not the step index.
                    list.Add(new JsonObject { ["nr"] = images.Count, ["schritt"] = s.Number });
                }
                data["bilder"] = list;
            }

            var prompt = task + "\n\nDaten:\n" + data.ToJsonString(DataJson);
            // An empty image list is passed when there is no image folder, rather than null.
            var json = AiJson.Parse(await client.CompleteAsync(Role, prompt, images, KiMaxTokens, ct));
            // A missing or malformed "schritte" yields an empty array, so that batch contributes
            // nothing.
            var answers = json?["schritte"] as JsonArray ?? [];
            foreach (var item in answers)
            {
                int? n = AiJson.Int(item?["n"]);
                string text = Clean(AiJson.Str(item?["text"]), 700);
                // Answers are matched only against steps of the current batch. Numbers from other
                // batches or invented numbers are ignored, and if the same n appears twice the
                // later text wins.
                var step = part.FirstOrDefault(s => s.Number == n);
                // Empty answers and locked steps (protected description, input or element name)
                // keep their current text.
                if (step == null || text.Length == 0 || Locked(step)) continue;
                // A reply that contains the placeholder „[…]“ is rejected unless the original
                // description already contained one.
                if (text.Contains("[…]") && !step.Description.Contains("[…]")) continue;
                result[step] = text;
            }
        }
        // Holds only the steps with an accepted new text. Every other step is absent from the
        // result.
        return result;
    }

    // --- Titel, Einleitung und Kapitel ------------------------------------------------

    public async Task<MetaSuggestion> SuggestMetaAsync(RecordingProject p,
        IReadOnlyList<GuideStep> steps, IReadOnlyList<ChapterMark> chapters,
        string? currentTitle, CancellationToken ct)
    {
        // Gibt es eigene Kapitel, behalten alle Kapitel ihre Position und bekommen nur
        // bessere Titel; sonst können die Kapitel neu eingeteilt werden.
        bool hasManual = chapters.Any(c => !c.IsAuto);

        // The current title is redacted. Steps are sent in the short form plus time, program and
        // redacted spoken text.
        var data = new JsonObject
        {
            ["aktueller_titel"] = Safe(currentTitle),
            ["dauer"] = Time(p.Duration),
            ["schritte"] = new JsonArray(steps.Select(s =>
            {
                var o = StepData(s, false);
                o["zeit"] = Time(s.Time);
                if (!string.IsNullOrWhiteSpace(s.AppName)) o["programm"] = s.AppName;
                if (!string.IsNullOrWhiteSpace(s.Spoken)) o["gesagt"] = Safe(s.Spoken);
                return (JsonNode)o;
            }).ToArray()),
        };
        // Without steps, the first 400 transcript segments are sent instead, with their start cut
        // to whole seconds. For example, 12.9 s becomes 12.
        if (steps.Count == 0 && p.Transcript.Count > 0)
            data["gesprochen"] = new JsonArray(p.Transcript.Take(400).Select(t => (JsonNode)new JsonObject
            {
                ["sekunde"] = (int)t.Start.TotalSeconds, ["text"] = Safe(t.Text),
            }).ToArray());
        // Own chapters are numbered by time order. The answer's i is later mapped back against
        // this same ordering.
        if (hasManual)
            data["kapitel"] = new JsonArray(chapters.OrderBy(c => c.Time)
                .Select((c, i) => (JsonNode)new JsonObject { ["i"] = i, ["zeit"] = Time(c.Time), ["titel"] = Safe(c.Title) })
                .ToArray());

        // There are three instructions. With own chapters the model only retitles by index; with
        // steps it splits by first step number (ab_schritt); otherwise it splits by start second
        // (ab_sekunde). The parsing branches below read exactly these keys.
        string chapterTask = hasManual
            ? "- „kapitel“: Die vorhandenen Kapitel behalten ihre Position. Gib für jedes Kapitel (i) einen besseren, kurzen Titel zurück (höchstens 40 Zeichen): [{\"i\":0,\"titel\":\"…\"}]."
            : steps.Count > 0
                ? "- „kapitel“: Teile die Schritte in 1 bis 7 sinnvolle Abschnitte. Je Abschnitt die Nummer des ersten Schritts (ab_schritt, aufsteigend, der erste ist 1) und ein kurzer Titel (höchstens 40 Zeichen). Bei weniger als 5 Schritten genau ein Abschnitt: [{\"ab_schritt\":1,\"titel\":\"…\"}]."
                : "- „kapitel“: Teile das Gesprochene in 1 bis 7 sinnvolle Abschnitte. Je Abschnitt die Startsekunde (ab_sekunde, aufsteigend, der erste ist 0) und ein kurzer Titel: [{\"ab_sekunde\":0,\"titel\":\"…\"}].";

        var task = "Schlage für diese Aufnahme einen Titel, eine Einleitung und Kapitel vor.\n" +
            "- „titel“: beschreibt die Aufgabe, höchstens 60 Zeichen, z. B. „Neuen Kunden anlegen“. Programmnamen nur, wenn sie zum Verständnis nötig sind.\n" +
            "- „einleitung“: zwei bis drei Sätze für die Zuschauer: was sie lernen und, falls erkennbar, was sie vorher brauchen. Keine Werbesprache.\n" +
            chapterTask + "\n" +
            JsonOnly + "\n" +
            "{\"titel\":\"…\",\"einleitung\":\"…\",\"kapitel\":[…]}";

        // Title is cut to 80 characters and intro to 800. An empty result later turns into null.
        var json = await AskJsonAsync(task, data, ct, 6000);
        string title = Clean(AiJson.Str(json?["titel"]), 80);
        string intro = Clean(AiJson.Str(json?["einleitung"]), 800);

        List<ChapterMark>? suggested = null;
        // Chapters are processed only when the reply has a non-empty array. Otherwise suggested
        // stays null, which means no chapter change.
        if (json?["kapitel"] is JsonArray arr && arr.Count > 0)
        {
            if (hasManual)
            {
                // Eigene Kapitel: nur die Titel verbessern, die Positionen bleiben, wie sie sind.
                var ordered = chapters.OrderBy(c => c.Time).ToList();
                // New ChapterMark objects are built, so the caller's chapters are not modified
                // here.
                suggested = ordered
                    .Select(c => new ChapterMark { Time = c.Time, Title = c.Title, IsAuto = c.IsAuto }).ToList();
                foreach (var item in arr)
                {
                    // An absent or non-numeric i makes the range check false, so the item is
                    // ignored.
                    int? i = AiJson.Int(item?["i"]);
                    string t = Clean(AiJson.Str(item?["titel"]), 60);
                    // A new title is accepted only for an index in range, a non-empty text, and an
                    // original title that is not protected.
                    if (i >= 0 && i < suggested.Count && t.Length > 0 && !Sensitive(ordered[i!.Value].Title))
                        suggested[i!.Value].Title = t;
                }
            }
            else
            {
                suggested = [];
                foreach (var item in arr)
                {
                    // Items without a usable title are skipped before their time is looked at.
                    string t = Clean(AiJson.Str(item?["titel"]), 60);
                    if (t.Length == 0) continue;
                    TimeSpan? at = null;
                    // ab_schritt takes priority. If no step has that number, ab_sekunde is tried
                    // instead. Items with neither are dropped.
                    if (AiJson.Int(item?["ab_schritt"]) is int n && steps.FirstOrDefault(s => s.Number == n) is GuideStep st)
                        at = st.Time - TimeSpan.FromSeconds(0.5);
                    else if (AiJson.Int(item?["ab_sekunde"]) is int sec)
                        at = TimeSpan.FromSeconds(sec);
                    if (at == null) continue;
                    // Negative times are clamped to zero.
                    var time = at.Value < TimeSpan.Zero ? TimeSpan.Zero : at.Value;
                    // Times that are not strictly after the previous kept chapter are dropped, so
                    // the list stays strictly ascending.
                    if (suggested.Count > 0 && time <= suggested[^1].Time) continue;
                    suggested.Add(new ChapterMark { Time = time, Title = t, IsAuto = false });
                }
                // The first chapter is always moved to zero, so the first section covers the start
                // of the recording.
                if (suggested.Count == 0) suggested = null;
                else suggested[0].Time = TimeSpan.Zero;
            }
        }
        // Empty title or intro becomes null, which tells the caller there is no suggestion for
        // that field.
        return new MetaSuggestion(title.Length > 0 ? title : null, intro.Length > 0 ? intro : null, suggested);
    }

    // --- Beschriftung anklickbarer Elemente -------------------------------------------

    public static readonly string[] ElementTypes =
        ["Schaltfläche", "Menüpunkt", "Registerkarte", "Eingabefeld", "Link", "Symbol", "Eintrag", "Kontrollkästchen", "Optionsfeld", "Auswahlliste"];

    /// <summary>Schritte mit Klick auf ein Element ohne erkannten Namen und mit Bild.</summary>
    public static bool NeedsName(GuideStep s, string folder) =>
        s.Kind is StepKind.Click or StepKind.RightClick or StepKind.DoubleClick
        && string.IsNullOrWhiteSpace(s.ElementName) && s.MaskedAs == null
        && s.ImageFile != null && File.Exists(Path.Combine(folder, s.ImageFile));

    /// <summary>
    /// Liest aus dem Standbild, auf welches Bedienelement geklickt wurde. Das Ergebnis
    /// wird auf Geschütztes geprüft, bevor es übernommen wird.
    /// </summary>
    public async Task<Dictionary<GuideStep, (string Name, string Type)>> NameClicksAsync(string folder,
        IReadOnlyList<GuideStep> steps, IProgress<string>? status, CancellationToken ct)
    {
        // Prompt for one screenshot at a time. The allowed types are read from ElementTypes, so
        // changing that array changes the prompt as well.
        var task = "Das Bild ist ein Screenshot aus einer Software-Anleitung. Der rote Kreis markiert " +
            "die Stelle, auf die geklickt wurde; ein orangefarbener Rahmen umgibt gegebenenfalls das " +
            "angeklickte Element. Graue Flächen mit Schloss sind absichtlich abgedeckt.\n" +
            "Welches Bedienelement wurde angeklickt? Gib seine sichtbare Beschriftung exakt so an, wie " +
            "sie im Bild steht. Hat es keine Beschriftung, nenne das Symbol in ein bis zwei Wörtern " +
            "ohne das Wort „Symbol“ (z. B. „Zahnrad“) und wähle den Typ „Symbol“. Ist kein " +
            "Bedienelement eindeutig getroffen, gib einen leeren Namen zurück.\n" +
            "typ ist eines von: " + string.Join(", ", ElementTypes) + ".\n" + JsonOnly + "\n" +
            "{\"name\":\"…\",\"typ\":\"Schaltfläche\"}";

        var result = new Dictionary<GuideStep, (string, string)>();
        int done = 0;
        // One request per step, sent in sequence. ImageFile is read without the existence check
        // that NeedsName makes, so a missing file throws from ReadAllBytesAsync.
        foreach (var s in steps)
        {
            ct.ThrowIfCancellationRequested();
            // done is incremented before the report, so the count is 1-based.
            status?.Report($"Klick {++done} von {steps.Count} wird erkannt …");
            // The screenshot is sent at its original size, without Shrink.
            byte[] image = await File.ReadAllBytesAsync(Path.Combine(folder, s.ImageFile!), ct);
            // The program name goes out as it is, while the window title is redacted.
            var context = new JsonObject
            {
                ["programm"] = s.AppName,
                ["fenster"] = Safe(s.WindowTitle),
                ["art"] = KindName(s.Kind),
            };
            var prompt = task + "\n\nKontext: " + context.ToJsonString();
            // 400 tokens are enough for the two short fields asked for.
            var json = AiJson.Parse(await client.CompleteAsync(Role, prompt, [image], 400, ct));
            // After Clean, German and straight quotes around the label are also stripped.
            string name = Clean(AiJson.Str(json?["name"]), 60).Trim('„', '“', '"');
            string type = Clean(AiJson.Str(json?["typ"]), 30);
            // Empty names and names that touch protected terms are dropped, and the step gets no
            // entry.
            if (name.Length == 0 || Sensitive(name)) continue;
            // A type outside ElementTypes falls back to "Schaltfläche".
            if (!ElementTypes.Contains(type)) type = "Schaltfläche";
            result[s] = (name, type);
        }
        return result;
    }

    // --- Untertitel -------------------------------------------------------------------

    /// <summary>
    /// Untertitel satzweise verbessern. Namen der Bedienelemente und der Titel werden als
    /// Begriffsliste mitgegeben; Sätze mit geschützten Angaben werden nicht geschickt.
    /// Zeitangaben und Nummern bleiben unverändert.
    /// </summary>
    public async Task<List<TranscriptSegment>> FixTranscriptAsync(RecordingProject p,
        IReadOnlyList<GuideStep> steps, IProgress<string>? status, CancellationToken ct)
    {
        // Fachbegriffe und Eigennamen, damit erkannte Wörter an den gezeigten
        // Bedienelementen gemessen werden können; geschützte Namen fliegen mit raus.
        string[] glossary = steps.Select(s => s.ElementName).Append(p.Title)
            .Where(n => !string.IsNullOrWhiteSpace(n) && !Sensitive(n!))
            .Distinct().Take(80).ToArray();

        // The shape {"saetze":[{"i","text"}]} is what the loop below reads. i is the segment's
        // position in the whole transcript.
        var task =
            "Korrigiere diese automatisch erkannten Untertitel (Spracherkennung). Regeln:\n" +
            "- Falsch erkannte Wörter korrigieren, vor allem Fachbegriffe und Namen aus der Begriffsliste.\n" +
            "- Rechtschreibung, Groß- und Kleinschreibung und Satzzeichen verbessern.\n" +
            "- Füllwörter wie „äh“, „ähm“, „hm“ entfernen. Den Inhalt und den persönlichen Ton nicht verändern, nichts umformulieren.\n" +
            "- Sätze weder zusammenlegen noch aufteilen: jede Nummer i genau einmal zurückgeben. Bist du unsicher, lass den Satz, wie er ist.\n" +
            JsonOnly + "\n{\"saetze\":[{\"i\":0,\"text\":\"…\"}]}";

        const int Batch = 50;
        // Working copy of the transcript. Unsent and rejected segments keep their original
        // records.
        var segments = p.Transcript.ToList();
        // Only indices of segments without protected content are sent, and those segments are
        // never changed. Because the indices are original positions, a returned i maps straight
        // back into segments.
        var send = Enumerable.Range(0, segments.Count).Where(i => !Sensitive(segments[i].Text)).ToList();
        for (int start = 0; start < send.Count; start += Batch)
        {
            var part = send.Skip(start).Take(Batch).ToList();
            // Counts refer to the sent segments, not the full transcript.
            status?.Report($"Untertitel {start + 1}–{start + part.Count} von {send.Count} werden korrigiert …");
            var data = new JsonObject
            {
                ["begriffe"] = new JsonArray(glossary.Select(g => (JsonNode)g).ToArray()),
                ["saetze"] = new JsonArray(part.Select(i => (JsonNode)new JsonObject { ["i"] = i, ["text"] = segments[i].Text }).ToArray()),
            };
            var json = await AskJsonAsync(task, data, ct);
            var list = json?["saetze"] as JsonArray ?? [];
            foreach (var item in list)
            {
                // Indices outside the current batch are ignored.
                if (AiJson.Int(item?["i"]) is not int i || !part.Contains(i)) continue;
                string text = Clean(AiJson.Str(item?["text"]), 600);
                string original = segments[i].Text;
                // Rejects empty answers, placeholders, and answers longer than 1.6 × the original
                // + 20 characters. Example: a 50-character original allows at most 100 characters,
                // so 101 is rejected.
                if (text.Length == 0 || text.Length > original.Length * 1.6 + 20 || text.Contains("[…]")) continue;
                // The record is copied with only the text changed, so times and other fields stay
                // the same.
                segments[i] = segments[i] with { Text = text };
            }
        }
        return segments;
    }

    // --- Quizfragen -------------------------------------------------------------------

    public async Task<List<QuizQuestion>> QuizAsync(RecordingProject p, IReadOnlyList<GuideStep> steps,
        string title, CancellationToken ct)
    {
        // Half the step count, kept between 3 and 6. Examples: 4 steps give 3 questions, 9 give 4,
        // and 20 give 6.
        int count = Math.Clamp(steps.Count / 2, 3, 6);
        var data = new JsonObject
        {
            ["titel"] = Safe(title), ["einleitung"] = Safe(p.Intro),
            ["schritte"] = new JsonArray(steps.Select(s =>
            {
                var o = StepData(s, false);
                if (!string.IsNullOrWhiteSpace(s.Spoken)) o["gesagt"] = Safe(s.Spoken);
                return (JsonNode)o;
            }).ToArray()),
        };
        // With fewer than 3 steps the transcript must fill in. Without one the method throws.
        if (steps.Count < 3)
        {
            if (p.Transcript.Count == 0) throw new AiException("Für ein Quiz enthält diese Aufnahme zu wenig Inhalt.");
            // The joined transcript is cut to its first 12000 characters before redaction.
            data["gesprochen"] = Safe(string.Join(" ", p.Transcript.Select(t => t.Text))
                .Substring(0, int.Min(12000, string.Join(" ", p.Transcript.Select(t => t.Text)).Length)));
        }
        var task = $"Erstelle {count} Quizfragen, mit denen Lernende prüfen, ob sie den gezeigten Ablauf verstanden haben.\n" +
            "- Fragen zu Reihenfolge, richtigen Bedienelementen und zum Zweck der Schritte; keine Fangfragen, keine Fragen zu Uhrzeiten oder Nummern.\n" +
            "- Je Frage genau vier kurze Antworten, genau eine ist richtig, die falschen sind plausibel.\n" +
            "- „richtig“ ist die Position der richtigen Antwort (0 bis 3). „erklaerung“: ein Satz, warum die Antwort stimmt.\n" +
            JsonOnly + "\n{\"fragen\":[{\"frage\":\"…\",\"antworten\":[\"…\",\"…\",\"…\",\"…\"],\"richtig\":0,\"erklaerung\":\"…\"}]}";
        // 6000 tokens; the answer shape is {"fragen":[…]}.
        var json = await AskJsonAsync(task, data, ct, 6000);
        var rnd = new Random();
        var result = new List<QuizQuestion>();
        foreach (var item in json?["fragen"] as JsonArray ?? [])
        {
            string q = Clean(AiJson.Str(item?["frage"]), 300);
            var options = (item?["antworten"] as JsonArray ?? [])
                .Select(a => Clean(AiJson.Str(a), 200)).Where(a => a.Length > 0).ToList();
            // A question is dropped when its text is empty, when fewer than two non-empty answers
            // remain, or when "richtig" is missing or outside the filtered answer list.
            if (q.Length == 0 || options.Count < 2 || AiJson.Int(item?["richtig"]) is not int right
                || right < 0 || right >= options.Count) continue;
            // The correct answer's text is kept before shuffling so its new position can be found
            // afterwards. Example: ["A","B","C","D"] with right 1 is shuffled to
            // ["C","B","D","A"], and IndexOf("B") gives 1 again.
            string answer = options[right];
            // Random sort keys shuffle the options, so the correct answer is not always at the
            // position the model chose.
            options = options.OrderBy(_ => rnd.Next()).ToList();
            result.Add(new QuizQuestion(q, options, options.IndexOf(answer),
                Clean(AiJson.Str(item?["erklaerung"]), 300) is { Length: > 0 } e ? e : null));
        }
        // An empty result throws instead of returning no questions.
        if (result.Count == 0) throw new AiException("Die KI hat keine verwendbaren Quizfragen geliefert.");
        return result;
    }

    // --- Drehbücher -------------------------------------------------------------------

    private string ScriptRules =>
        "Das Drehbuch wird während der Aufnahme als Teleprompter angezeigt und laut vorgelesen. Regeln:\n" +
        "- Gesprochene Sprache: kurze Sätze, einfache Wörter, direkte Anrede der Zuschauer " + (style.Informal ? "in der Du-Form" : "in der Sie-Form") + ".\n" +
        "- Kapitelüberschriften als eigene Zeile, die mit „# “ beginnt. Darunter die Sätze als Absätze (eine Zeile pro Absatz).\n" +
        "- Keine Regieanweisungen in Klammern, keine Aufzählungszeichen, kein Markdown außer den Überschriften.\n" +
        "Antworte nur mit dem Drehbuch selbst, ohne Einleitung oder Kommentar.";

    /// <summary>Drehbuch passend zu einer vorhandenen Aufnahme.</summary>
    public async Task<string> ScriptFromRecordingAsync(RecordingProject p, IReadOnlyList<GuideStep> steps,
        IReadOnlyList<ChapterMark> chapters, string title, CancellationToken ct)
    {
        // Without steps and without transcript there is nothing to base a script on.
        if (steps.Count == 0 && p.Transcript.Count == 0)
            throw new AiException("Diese Aufnahme enthält weder Schritte noch Gesprochenes.");
        // Chapters are sent in time order and steps in the short form with time and redacted
        // spoken text.
        var data = new JsonObject
        {
            ["titel"] = Safe(title),
            ["kapitel"] = new JsonArray(chapters.OrderBy(c => c.Time).Select(c => (JsonNode)new JsonObject
            {
                ["zeit"] = Time(c.Time), ["titel"] = Safe(c.Title),
            }).ToArray()),
            ["schritte"] = new JsonArray(steps.Select(s =>
            {
                var o = StepData(s, false);
                o["zeit"] = Time(s.Time);
                if (!string.IsNullOrWhiteSpace(s.Spoken)) o["gesagt"] = Safe(s.Spoken);
                return (JsonNode)o;
            }).ToArray()),
        };
        // Without steps, the whole transcript is joined, redacted and sent, with no length limit
        // here.
        if (steps.Count == 0)
            data["gesprochen"] = Safe(string.Join(" ", p.Transcript.Select(t => t.Text)));

        // The data is appended with the default JSON escaping, not the relaxed DataJson.
        var task = "Schreibe ein Drehbuch für eine saubere Neuaufnahme dieses Ablaufs. Die Sprecherin oder der Sprecher " +
            "führt die Schritte dabei selbst aus und liest den Text vor. Erkläre jeden Schritt in der gezeigten Reihenfolge " +
            "und sage kurz, wozu er dient. Beginne mit einem Satz, was die Zuschauer lernen, und ende mit einer kurzen " +
            "Zusammenfassung. Übernimm gute Formulierungen aus „gesagt“, lass Versprecher und Füllwörter weg.\n\nDaten:\n" +
            data.ToJsonString();
        // The reply is plain text, not JSON. ScriptRules is appended to the role and CleanScript
        // normalizes the headings.
        return CleanScript(await client.CompleteAsync(Role + "\n\n" + ScriptRules, task, null, 6000, ct));
    }

    /// <summary>Drehbuch nach Thema und Stichpunkten.</summary>
    public async Task<string> WriteScriptAsync(ScriptRequest r, CancellationToken ct)
    {
        // 130 words per minute, with at least 60. Example: 3 minutes gives 390 words, and 0
        // minutes gives 60.
        int words = Math.Max(60, r.Minutes * 130);
        // Topic, notes and existing script are redacted. Audience and tone are inserted as given.
        string task =
            $"Schreibe ein Drehbuch für ein Software-Schulungsvideo.\n" +
            $"Thema: {Safe(r.Topic)}\nZielgruppe: {r.Audience}\n" +
            $"Ton: {r.Tone}\nLänge: etwa {words} Wörter (ca. {r.Minutes} Minuten Sprechzeit).\n" +
            (string.IsNullOrWhiteSpace(r.Notes) ? "" : "Ablauf und Stichpunkte:\n" + Safe(r.Notes) + "\n") +
            (string.IsNullOrWhiteSpace(r.Existing) ? "" : "Bisheriges Drehbuch als Grundlage (überarbeiten, Inhalt beibehalten):\n" + Safe(r.Existing) + "\n") +
            "Beginne mit einem Satz, was die Zuschauer lernen. Erfinde keine Menüs oder Schaltflächen, die " +
            "nicht in den Stichpunkten vorkommen; wo Details fehlen, formuliere allgemein (" +
            (style.Informal ? "„Öffne das Menü für die Einstellungen“" : "„Öffnen Sie das Menü für die Einstellungen“") + "). Ende mit einer kurzen Zusammenfassung.";
        // Same role and rules as ScriptFromRecordingAsync, so both produce the same heading
        // format.
        return CleanScript(await client.CompleteAsync(Role + "\n\n" + ScriptRules, task, null, 6000, ct));
    }

    /// <summary>
    /// Unifies line endings, drops code-fence lines and trims line ends. Any line starting with two
    /// or more # becomes a single-# heading; for example "### Teil 2" becomes "# Teil 2".
    /// </summary>
    private static string CleanScript(string text)
    {
        // Kapitelmarken mit „## “ auf das erwartete einfache „# “ bringen.
        var lines = text.Replace("\r\n", "\n").Split('\n').Where(l => !l.TrimStart().StartsWith("```")).Select(l => l.TrimEnd());
        return string.Join("\n", lines.Select(l => l.StartsWith("##") ? "# " + l.TrimStart('#').Trim() : l)).Trim();
    }

    /// <summary>Sprechtext zu einer Aufnahme, zeitlich abgestimmt (Schritte, Kapitel, Bilder).</summary>
    public async Task<List<NarrationSegment>> NarrationAsync(RecordingProject p, IReadOnlyList<GuideStep> steps,
        IReadOnlyList<ChapterMark> chapters, string title, string intro, TimeSpan length,
        IReadOnlyList<(TimeSpan At, byte[] Image)> frames, string address, string tone, CancellationToken ct)
    {
        // Times are sent as seconds with one decimal, matching the format the model has to return.
        // Steps are sorted by time and sent with the full payload.
        var data = new JsonObject
        {
            ["titel"] = Safe(title),
            ["einleitung"] = Safe(intro),
            ["dauer_sekunden"] = Seconds(length),
            ["kapitel"] = new JsonArray(chapters.OrderBy(c => c.Time).Select(c => (JsonNode)new JsonObject
            {
                ["sekunde"] = Seconds(c.Time), ["titel"] = Safe(c.Title),
            }).ToArray()),
            ["zeitleiste"] = new JsonArray(steps.OrderBy(s => s.Time).Select(s =>
            {
                var o = StepData(s);
                o["sekunde"] = Seconds(s.Time);
                return (JsonNode)o;
            }).ToArray()),
            ["bilder"] = new JsonArray(frames.Select((f, i) => (JsonNode)new JsonObject
            {
                ["nr"] = i + 1, ["sekunde"] = Seconds(f.At),
            }).ToArray()),
        };
        // Earlier spoken text is sent unredacted, but only segments without protected content.
        if (p.Transcript.Count > 0)
            data["bisher_gesprochen"] = new JsonArray(p.Transcript.Where(t => !Sensitive(t.Text))
                .Select(t => (JsonNode)new JsonObject { ["sekunde"] = Seconds(t.Start), ["text"] = t.Text }).ToArray());

        // Das Sprechtempo der Stimme: etwa 2,2 Wörter je Sekunde. Der Text darf nur
        // so lang sein, wie in die Aufnahme passt.
        int budget = (int)(length.TotalSeconds * 2.2 * 0.85);
        // Word limit example: a 60-second video gives 60 × 2.2 × 0.85 = 112.2, which becomes 112
        // words. The address comes from the address argument ("Du", "Wir", anything else Sie), not
        // from style.Informal.
        var task = "Schreibe den Sprechtext für die Nachvertonung dieses Software-Schulungsvideos. Eine Stimme liest ihn später zum " +
            "Video vor.\n" +
            (frames.Count > 0
                ? $"Du bekommst die Zeitleiste der Aufnahme (Klicks, Eingaben und Tastenkürzel mit Sekunde) und {frames.Count} Standbilder aus dem " +
                  "Video; die Liste „bilder“ nennt die Sekunde jedes Bildes in der Reihenfolge der angehängten Bilder.\n"
                : "Du bekommst die Zeitleiste der Aufnahme (Klicks, Eingaben und Tastenkürzel mit Sekunde).\n") +
            "Regeln:\n" +
            "- Teile den Text in Abschnitte mit Startzeit in Sekunden (eine Nachkommastelle). Ein Abschnitt beginnt etwa eine " +
            "Sekunde vor der Aktion, die er erklärt.\n" +
            "- Sprechtempo etwa 2,2 Wörter pro Sekunde: Jeder Abschnitt muss gesprochen fertig sein, bevor der nächste beginnt " +
            "bzw. das Video endet. Lieber kürzer als zu lang. Insgesamt höchstens etwa " + budget + " Wörter.\n" +
            "- Der erste Abschnitt beginnt bei 0 und sagt kurz, was das Video zeigt. Ist am Ende Zeit, schließe mit einem Satz " +
            "Zusammenfassung.\n" +
            (address switch { "Du" => "- Sprich die Zuschauer in der Du-Form an, freundlich und direkt („Klick jetzt auf …“, „Hier trägst du … ein“).\n", "Wir" => "- Erzähle in der Wir-Form, als würdest du es gemeinsam mit den Zuschauern machen („Wir klicken jetzt auf …“).\n", _ => "- Sprich die Zuschauer in der Sie-Form an („Klicken Sie jetzt auf …“).\n" }) +
            "- Ton: " + tone + ". Erkläre auch kurz, wozu ein Schritt dient, wenn es aus Bildern oder Daten hervorgeht.\n" +
            "- Namen von Bedienelementen und eingegebene Werte wie in den Daten bzw. auf den Bildern. Geschützte Angaben (" +
            "„[…]“, „die E-Mail-Adresse“, graue Flächen mit Schloss) nie vorlesen oder erraten.\n" +
            "- Keine Zeitangaben, Regieanweisungen, Klammern oder Aufzählungszeichen im gesprochenen Text.\n" +
            JsonOnly + "\n" +
            "{\"abschnitte\":[{\"start\":0.0,\"text\":\"…\"}]}";

        // The role leaves out the address form, because the task already sets it.
        string role = RoleText("Schreibe natürliches, gut sprechbares Deutsch ohne Werbesprache und ohne Füllwörter.");
        var json = AiJson.Parse(await client.CompleteAsync(role, task + "\n\nDaten:\n" + data.ToJsonString(DataJson),
            frames.Select(f => f.Image).ToList(), KiMaxTokens, ct));

        // The start is read as a string with the invariant culture, so "12.5" parses as 12.5.
        // Missing or unreadable values become 0.
        static double StartOf(string? s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

        // Empty texts are removed and sections are ordered by start.
        var sections = (json?["abschnitte"] as JsonArray ?? [])
            .Select(item => (Start: StartOf(AiJson.Str(item?["start"])), Text: Clean(AiJson.Str(item?["text"]), 1500)))
            .Where(x => x.Text.Length > 0)
            .OrderBy(x => x.Start);

        // NarrationSegment is mutable, so merging appends text to the last kept segment. Example:
        // starts 10.0 and 10.5 merge, while 10.0 and 10.8 stay separate. The gap is measured from
        // the last kept start, so 10.0, 10.5 and 11.0 give two segments.
        var result = new List<NarrationSegment>();
        foreach (var (start, raw) in sections)
        {
            // The start is clamped to between 0 and half a second before the end. Example: length
            // 30 s and start 31.2 give 29.5. For videos shorter than 0.5 s the start is always 0.
            var at = TimeSpan.FromSeconds(Math.Clamp(start, 0, Math.Max(0, length.TotalSeconds - 0.5)));
            // The placeholder is removed so a voice never reads it aloud. A section that was only
            // a placeholder is dropped.
            string text = raw.Replace("[…]", "").Trim();
            if (text.Length == 0) continue;
            // Abschnitte, die beinahe zusammen anfangen, würden übereinander gesprochen.
            // Sie werden zusammengelegt, damit jeder Text in seinem Zeitraum steht.
            if (result.Count > 0 && at - result[^1].Start < TimeSpan.FromSeconds(0.8))
                result[^1].Text += " " + text;
            else result.Add(new NarrationSegment { Start = at, Text = text });
        }
        // No usable section at all throws instead of returning an empty list.
        if (result.Count == 0) throw new AiException("Die KI hat keinen verwendbaren Sprechtext geliefert.");
        // The first section always starts at zero, whatever start the model gave.
        result[0].Start = TimeSpan.Zero;
        return result;
    }

    // --- Übersetzung einer gesamten Aufnahme ------------------------------------------

    /// <summary>
    /// Zielsprachen für die Übersetzung. „Einfache Sprache“ schreibt auf Deutsch in
    /// Einfacher Sprache.
    /// </summary>
    public static readonly TargetLanguage[] Languages =
    [
        new("de", "Einfache Sprache", true), new("en", "Englisch"), new("fr", "Französisch"),
        new("es", "Spanisch"), new("it", "Italienisch"), new("nl", "Niederländisch"),
        new("pl", "Polnisch"), new("cs", "Tschechisch"), new("pt", "Portugiesisch"),
        new("ro", "Rumänisch"), new("tr", "Türkisch"), new("uk", "Ukrainisch"),
        new("ru", "Russisch"),
    ];

    /// <summary>
    /// Vollständige, behutsame Übersetzung: Schritttexte, Gesprochenes bei den
    /// Schritten, Kapitel, Untertitel, Sprechtext und die Quizfragen samt Auswertung.
    /// Eingegebene Werte, Tastenkürzel, Namen von Bedienelementen und geschwärzte
    /// Angaben bleiben unangetastet; Inhalt, Reihenfolge und Zeitangaben auch. Fehlt
    /// eine Antwort, bleibt der Originaltext stehen. Die Fassung landet in einem
    /// eigenen Ordner.
    /// </summary>
    public async Task<RecordingProject> TranslateAsync(RecordingProject p, TargetLanguage lang,
        IProgress<string>? status, CancellationToken ct)
    {
        // Simple mode rewrites the German text. Otherwise the text is translated while UI labels
        // stay in the original, followed by their translation in parentheses.
        string how = lang.Simple
            ? "Schreibe die Inhalte in Einfacher Sprache neu: kurze Sätze, ein Gedanke pro Satz, bekannte Wörter, Fachwörter " +
              "kurz erklären. Bezeichnungen von Bedienelementen in „…“, eingegebene Werte und Tastenkürzel bleiben exakt erhalten."
            : $"Übersetze die Inhalte ins {lang.Name} (Sprachcode {lang.Code}). Bezeichnungen von Bedienelementen in „…“ bleiben im " +
              "Original, weil die Software sie so anzeigt; setze beim ersten Vorkommen in einem Text die Übersetzung in Klammern dahinter. " +
              "Eingegebene Werte, Tastenkürzel und „[…]“ bleiben unverändert. Verwende die Anführungszeichen der Zielsprache.";
        // The role sets familiar or polite address from style.Informal, both for Simple German and
        // for the target language.
        string role = RoleText(lang.Simple
            ? "Schreibe in Einfacher Sprache und " + (style.Informal ? "in der Du-Form" : "in der Sie-Form") + "."
            : $"Schreibe klares, sachliches {lang.Name} in der {(style.Informal ? "vertrauten" : "höflichen")} Anrede der Zielsprache, ohne Werbesprache.");
        // Chapter indices i refer to this time order. The copy's chapters are sorted the same way
        // before titles are applied.
        var steps = p.Steps.OrderBy(s => s.Number).ToList();
        var chapters = p.Chapters.OrderBy(c => c.Time).ToList();
        // Keyed by step number. Answers from any batch land here and are applied to the copy
        // afterwards.
        var stepText = new Dictionary<int, (string Text, string Spoken)>();
        string? title = null, intro = null;
        var chapterTitles = new Dictionary<int, string>();
        // Starts as the original questions. An entry is replaced only when its translated answer
        // passes the checks below.
        var quiz = p.Quiz.ToList();
        var narration = new Dictionary<int, string>();
        const int Batch = 25;

        // Titel, Einleitung, Kapitel, Sprechtext und Quiz gehen mit dem ersten Abschnitt
        // mit; ohne Schritte läuft die Schleife genau einmal.
        for (int start = 0; start == 0 || start < steps.Count; start += Batch)
        {
            // Cancellation is checked before each batch request.
            ct.ThrowIfCancellationRequested();
            var part = steps.Skip(start).Take(Batch).ToList();
            status?.Report(steps.Count <= Batch ? "Anleitung wird übersetzt …" : $"Schritte {start + 1}–{start + part.Count} von {steps.Count} …");
            var data = new JsonObject
            {
                ["schritte"] = new JsonArray(part.Select(s =>
                {
                    // Per step, only the redacted text and spoken text go out. Element names and
                    // inputs are not part of the payload.
                    var o = new JsonObject { ["n"] = s.Number, ["text"] = Safe(s.Description) };
                    if (!string.IsNullOrWhiteSpace(s.Spoken)) o["gesagt"] = Safe(s.Spoken);
                    return (JsonNode)o;
                }).ToArray()),
            };
            // Title, intro, chapters, narration and quiz are sent only in the first batch.
            if (start == 0)
            {
                data["titel"] = Safe(p.Title);
                if (!string.IsNullOrWhiteSpace(p.Intro)) data["einleitung"] = Safe(p.Intro);
                data["kapitel"] = new JsonArray(chapters.Select((c, i) => (JsonNode)new JsonObject { ["i"] = i, ["text"] = Safe(c.Title) }).ToArray());
                if (p.Narration.Count > 0) data["sprechtext"] = new JsonArray(p.Narration.Select((s, i) => (JsonNode)new JsonObject { ["i"] = i, ["text"] = Safe(s.Text) }).ToArray());
                if (p.Quiz.Count > 0) data["quiz"] = new JsonArray(p.Quiz.Select((q, i) => (JsonNode)new JsonObject
                {
                    ["i"] = i, ["frage"] = Safe(q.Question), ["antworten"] = new JsonArray(q.Options.Select(o => (JsonNode)Safe(o)).ToArray()), ["erklaerung"] = Safe(q.Explanation),
                }).ToArray());
            }
            var task = how + "\nGib dieselbe Struktur mit denselben Schlüsseln und Nummern zurück; lass nichts weg.\n" +
                JsonOnly + "\n{\"titel\":\"…\",\"einleitung\":\"…\",\"kapitel\":[{\"i\":0,\"text\":\"…\"}],\"schritte\":[{\"n\":1,\"text\":\"…\",\"gesagt\":\"…\"}],\"sprechtext\":[{\"i\":0,\"text\":\"…\"}],\"quiz\":[{\"i\":0,\"frage\":\"…\",\"antworten\":[\"…\"],\"erklaerung\":\"…\"}]}";
            // 16000 tokens, because the first batch can carry the whole project besides its steps.
            var json = await AskJsonAsync(task, data, ct, 16000, role);
            // Step answers are not checked against batch membership, and a later duplicate number
            // overwrites an earlier one.
            foreach (var item in json?["schritte"] as JsonArray ?? [])
                if (AiJson.Int(item?["n"]) is int n)
                    stepText[n] = (Clean(AiJson.Str(item?["text"]), 500), Clean(AiJson.Str(item?["gesagt"]), 800));
            if (start == 0)
            {
                // Title and intro are cut to 100 and 1000 characters. Empty results are ignored
                // when applied.
                title = Clean(AiJson.Str(json?["titel"]), 100);
                intro = Clean(AiJson.Str(json?["einleitung"]), 1000);
                foreach (var item in json?["kapitel"] as JsonArray ?? [])
                    if (AiJson.Int(item?["i"]) is int i) chapterTitles[i] = Clean(AiJson.Str(item?["text"]), 80);
                // Only non-empty narration texts are kept, keyed by their index in p.Narration.
                foreach (var item in json?["sprechtext"] as JsonArray ?? [])
                    if (AiJson.Int(item?["i"]) is int i && Clean(AiJson.Str(item?["text"]), 1500) is { Length: > 0 } t)
                        narration[i] = t;
                foreach (var item in json?["quiz"] as JsonArray ?? [])
                {
                    // The index must fall inside the original quiz.
                    if (AiJson.Int(item?["i"]) is not int i || i < 0 || i >= p.Quiz.Count) continue;
                    var source = p.Quiz[i];
                    // Questions with any protected part (question, option or explanation) keep
                    // their original wording.
                    if (source.Options.Append(source.Question).Append(source.Explanation ?? "").Any(Sensitive)) continue;
                    var options = (item?["antworten"] as JsonArray ?? []).Select(a => Clean(AiJson.Str(a), 200)).ToList();
                    // The number of answers must match the original, so the stored index of the
                    // correct answer still points at the right option.
                    if (options.Count != source.Options.Count) continue;
                    quiz[i] = source with
                    {
                        Question = Clean(AiJson.Str(item?["frage"]), 300) is { Length: > 0 } q ? q : source.Question,
                        Options = options,
                        Explanation = Clean(AiJson.Str(item?["erklaerung"]), 300) is { Length: > 0 } x ? x : source.Explanation,
                    };
                }
            }
            // Without steps, the pass that carried title, chapters and quiz is the only one.
            if (steps.Count == 0) break;
        }

        var transcript = p.Transcript.ToList();
        // Subtitles are translated in batches of 60, with indices counted over the whole
        // transcript.
        const int TranscriptBatch = 60;
        for (int start = 0; start < transcript.Count; start += TranscriptBatch)
        {
            ct.ThrowIfCancellationRequested();
            // Example: 130 segments give batches 0–59, 60–119 and 120–129.
            var idx = Enumerable.Range(start, Math.Min(TranscriptBatch, transcript.Count - start)).ToList();
            status?.Report($"Untertitel {start + 1}–{start + idx.Count} von {transcript.Count} …");
            var data = new JsonObject
            {
                ["saetze"] = new JsonArray(idx.Select(i => (JsonNode)new JsonObject { ["i"] = i, ["text"] = Safe(transcript[i].Text) }).ToArray()),
            };
            var task = how + " Es sind Untertitel: kurz und sprechnah bleiben.\n" +
                "Gib dieselbe Struktur mit denselben Schlüsseln und Nummern zurück; lass nichts weg.\n" +
                JsonOnly + "\n{\"saetze\":[{\"i\":0,\"text\":\"…\"}]}";
            var json = await AskJsonAsync(task, data, ct, 12000, role);
            foreach (var item in json?["saetze"] as JsonArray ?? [])
                if (AiJson.Int(item?["i"]) is int i && idx.Contains(i) && !Sensitive(transcript[i].Text)
                    && Clean(AiJson.Str(item?["text"]), 600) is { Length: > 0 } t)
                    transcript[i] = transcript[i] with { Text = t };
        }

        // Beschriftungen der Web-Anleitung; in Einfacher Sprache bleiben die deutschen.
        Dictionary<string, string>? ui = null;
        // Simple German keeps the German web labels, so ui stays null.
        if (!lang.Simple)
        {
            status?.Report("Beschriftungen werden übersetzt …");
            var data = new JsonObject
            {
                ["texte"] = new JsonObject(GuideText.German.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value))),
            };
            // Placeholders such as {0} must come back unchanged, because the web guide fills them
            // in.
            var json = await AskJsonAsync("Übersetze diese Beschriftungen einer Web-Anleitung ins " + lang.Name + ". Platzhalter wie {0}, " +
                "{1}, {2} vollständig und unverändert übernehmen. „subtitleLabel“ ist der Name der Zielsprache in der Zielsprache (z. B. „English“). Emojis beibehalten.\n" +
                "Gib dieselbe Struktur mit denselben Schlüsseln und Nummern zurück; lass nichts weg.\n" +
                JsonOnly + "\n{\"texte\":{\"schluessel\":\"…\"}}", data, ct, 4000, role);
            // Only keys that exist in GuideText.German and have a non-empty value are kept.
            if (json?["texte"] is JsonObject o)
                ui = o.Where(kv => GuideText.German.ContainsKey(kv.Key) && AiJson.Str(kv.Value) is { Length: > 0 })
                    .ToDictionary(kv => kv.Key, kv => AiJson.Str(kv.Value));
        }

        // Die übersetzte Fassung wird als eigener Ordner angelegt; das Original bleibt unberührt.
        status?.Report("Übersetzte Fassung wird angelegt …");
        // The copy runs on the thread pool. The token only prevents a start that has not happened
        // yet; a copy already running continues.
        var copy = await Task.Run(() => CopyProject(p, lang.Name), ct);
        copy.Language = lang.Code;
        copy.UiText = ui;
        // The title is applied only when the translation is non-empty and the original is not
        // protected.
        if (!string.IsNullOrWhiteSpace(title) && !Sensitive(p.Title)) copy.Title = title;
        if (!string.IsNullOrWhiteSpace(intro) && !Sensitive(p.Intro ?? "")) copy.Intro = intro;
        // Changes are made on the copy's steps, matched by number. Locked steps keep their texts.
        foreach (var s in copy.Steps)
            if (stepText.TryGetValue(s.Number, out var t) && !Locked(s))
            {
                if (!string.IsNullOrWhiteSpace(t.Text)) s.Description = t.Text;
                // Spoken text is replaced only when the step already had some.
                if (!string.IsNullOrWhiteSpace(t.Spoken) && !string.IsNullOrWhiteSpace(s.Spoken)) s.Spoken = t.Spoken;
            }
        // Sorting by time gives the same ordering the indices were sent in.
        var newChapters = copy.Chapters.OrderBy(c => c.Time).ToList();
        foreach (var (i, text) in chapterTitles)
            if (i < newChapters.Count && text.Length > 0 && !Sensitive(newChapters[i].Title)) newChapters[i].Title = text;
        copy.Chapters = newChapters;
        copy.Transcript = transcript;
        // Only replaced when the original had questions, so an empty quiz stays as loaded.
        if (quiz.Count > 0) copy.Quiz = quiz;
        if (copy.NarrationApplied) NarrationService.Remove(copy); // stimmt mit dem neuen Text nicht überein
        for (int i = 0; i < copy.Narration.Count; i++)
            if (narration.TryGetValue(i, out var t) && !Sensitive(copy.Narration[i].Text)) copy.Narration[i].Text = t;
        if (!lang.Simple) copy.NarrationVoice = null; // die Vorlesestimme ist sprachabhängig
        // The copy is saved and then exported as a whole.
        copy.Save();
        GuideExporter.ExportAll(copy);
        return copy;
    }

    /// <summary>Legt eine Kopie der Aufnahme im Nachbarordner an (ohne Bearbeitungsdateien).</summary>
    private static RecordingProject CopyProject(RecordingProject p, string suffix)
    {
        // The new folder is created next to the original, so p.Folder must have a parent
        // directory.
        string root = Path.GetDirectoryName(p.Folder)!;
        string name = Path.GetFileName(p.Folder) + " (" + suffix + ")";
        string target = Path.Combine(root, name);
        // A number is added until the name is free. Example: if "Kurs (Englisch)" exists, "Kurs
        // (Englisch) 2" is tried next, then 3.
        for (int n = 2; Directory.Exists(target); n++) target = Path.Combine(root, $"{name} {n}");
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(p.Folder))
            if (!Path.GetFileName(file).StartsWith('_')) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        // Of the subfolders, only "schritte" is copied, recursively, keeping its relative paths.
        var images = Path.Combine(p.Folder, "schritte");
        if (Directory.Exists(images))
            foreach (var file in Directory.GetFiles(images, "*", SearchOption.AllDirectories))
            {
                string dest = Path.Combine(target, Path.GetRelativePath(p.Folder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(file, dest);
            }
        // The copy is loaded fresh from the new folder, so later changes touch only the copy.
        return RecordingProject.Load(target);
    }
}

using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Schreibt nach jedem Speichern, was im Aufnahmeordner neben dem Video liegt: die Anleitung
/// (<c>anleitung.html</c>), die Mitmach-Anleitung (<c>mitmachen.html</c>), Untertitel
/// (<c>untertitel.srt</c>, <c>untertitel.vtt</c>) und das Transkript (<c>transkript.txt</c>).
/// </summary>
public static class GuideExporter
{
    public const string InteractiveName = "mitmachen.html";
    public const string SrtName = "untertitel.srt";
    public const string VttName = "untertitel.vtt";
    public const string TranscriptName = "transkript.txt";

    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>Das Talvovio-Zeichen als data:-Adresse für Kopfzeilen.</summary>
    public static readonly string Logo = "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(
        "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 64 64\"><defs><linearGradient id=\"g\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"1\">" +
        "<stop offset=\"0\" stop-color=\"#5B5BD6\"/><stop offset=\"1\" stop-color=\"#F0701F\"/></linearGradient></defs>" +
        "<rect width=\"64\" height=\"64\" rx=\"14\" fill=\"url(#g)\"/><path d=\"M25 19v26l21-13z\" fill=\"#fff\"/></svg>"));

    public static void ExportAll(RecordingProject p)
    {
        if (p.GuideEnabled)
        {
            File.WriteAllText(p.GuidePath, GuideHtml(p), Utf8);
            if (p.Steps.Count > 0)
                File.WriteAllText(Path.Combine(p.Folder, InteractiveName), InteractiveHtml(p), Utf8);
        }
        if (p.Transcript.Count > 0)
        {
            var cues = p.Transcript.OrderBy(t => t.Start).ToList();
            File.WriteAllText(Path.Combine(p.Folder, SrtName),
                string.Concat(cues.Select((c, i) => $"{i + 1}\n{Stamp(c.Start, ',')} --> {Stamp(c.End, ',')}\n{c.Text}\n\n")), Utf8);
            File.WriteAllText(Path.Combine(p.Folder, VttName), Vtt(p), Utf8);
            File.WriteAllText(Path.Combine(p.Folder, TranscriptName),
                string.Concat(cues.Select(c => $"[{TimeFormat.Short(c.Start)}] {c.Text}\n")), Utf8);
        }
    }

    private static string Vtt(RecordingProject p) =>
        "WEBVTT\n\n" + string.Concat(p.Transcript.OrderBy(t => t.Start).Select(c => $"{Stamp(c.Start, '.')} --> {Stamp(c.End, '.')}\n{c.Text}\n\n"));

    private static string Stamp(TimeSpan t, char comma) =>
        $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}{comma}{t.Milliseconds:000}";

    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static string Seconds(TimeSpan t) => t.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Head(RecordingProject p, string css) => $@"<!DOCTYPE html>
<html lang=""{E(p.Language)}""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>{E(p.Title)}</title><link rel=""icon"" href=""{Logo}"">
<style>
body{{margin:0;font:15px/1.55 ""Segoe UI"",system-ui,sans-serif;color:#1c2024;background:#f4f5f8}}
h1{{margin:0;font-size:24px}}img{{max-width:100%;border:1px solid #e1e3ea;border-radius:8px}}
.btn{{display:inline-block;font:inherit;border:0;border-radius:8px;padding:9px 16px;cursor:pointer;background:#5b5bd6;color:#fff;font-weight:600;text-decoration:none}}
.btn.fox{{background:#f0701f}}.btn:disabled{{opacity:.4;cursor:default}}[hidden]{{display:none!important}}
{css}
</style></head>";

    private static string GuideHtml(RecordingProject p)
    {
        var chapters = p.Chapters.OrderBy(c => c.Time).ToList();
        var body = new StringBuilder();
        if (chapters.Count > 0)
            body.Append($"<h2>{E(GuideText.T(p, "chapters"))}</h2><ol class=\"chapters\">")
                .AppendJoin("", chapters.Select(c => $"<li><a href=\"#\" data-t=\"{Seconds(c.Time)}\">{c.TimeText}</a> {E(c.Title)}</li>"))
                .Append("</ol>");
        if (p.Steps.Count > 0)
        {
            body.Append($"<p><a class=\"btn fox\" href=\"{InteractiveName}\">▶ {E(GuideText.T(p, "tryIt"))}</a></p>");
            body.Append($"<h2>{E(GuideText.T(p, "stepByStep"))}</h2>");
            foreach (var (chapter, steps) in OfficeExporter.Chapters(p))
            {
                if (steps.Count == 0) continue;
                body.Append($"<section><h3>{E(chapter.Title)} <a href=\"#\" class=\"time\" data-t=\"{Seconds(chapter.Time)}\">{chapter.TimeText}</a></h3>");
                foreach (var s in steps)
                {
                    body.Append($"<div class=\"step\" id=\"schritt-{s.Number}\"><p><span class=\"n\">{s.Number}</span>{E(s.Description)}</p>");
                    if (!string.IsNullOrWhiteSpace(s.Spoken)) body.Append($"<p class=\"said\">„{E(s.Spoken)}“</p>");
                    if (s.ImageFile != null)
                        body.Append($"<img loading=\"lazy\" src=\"{E(s.ImageFile.Replace('\\', '/'))}\" alt=\"{E(GuideText.F(p, "step", s.Number))}\">");
                    body.Append("</div>");
                }
                body.Append("</section>");
            }
        }
        // Die Untertitel stehen in der Seite selbst: Browser laden zu einer file:-Seite keine Spur aus einer Datei daneben.
        string track = p.Transcript.Count > 0
            ? $"<track kind=\"subtitles\" src=\"data:text/vtt;base64,{Convert.ToBase64String(Utf8.GetBytes(Vtt(p)))}\" srclang=\"{E(p.Language)}\" label=\"{E(GuideText.T(p, "subtitleLabel"))}\" default>"
            : "";

        return Head(p, @".wrap{max-width:980px;margin:0 auto;padding:24px 18px 60px}
header{display:flex;align-items:center;gap:14px;margin-bottom:12px}header img{width:44px;border:0}
.meta{color:#60646c;font-size:13.5px}h2{font-size:18px;margin:28px 0 10px;color:#5b5bd6}h3{font-size:16px;margin:22px 0 8px}
video{width:100%;border-radius:12px;background:#000}.time{font-weight:400;font-size:13px;color:#60646c;margin-left:6px}
.step{background:#fff;border:1px solid #e1e3ea;border-radius:12px;padding:14px 16px;margin:10px 0}.step p{margin:0 0 8px}
.n{display:inline-block;min-width:24px;height:24px;border-radius:12px;background:#5b5bd6;color:#fff;text-align:center;font-weight:600;font-size:13px;line-height:24px;margin-right:8px}
.said{color:#60646c;font-style:italic}") + $@"<body><div class=""wrap"">
<header><img src=""{Logo}"" alt=""""><div><h1>{E(p.Title)}</h1><div class=""meta"">{E(OfficeExporter.Meta(p, true))}</div></div></header>
{(string.IsNullOrWhiteSpace(p.Intro) ? "" : "<p>" + E(p.Intro.Trim()).Replace("\n", "<br>") + "</p>")}
<video id=""video"" controls preload=""metadata"" src=""{E(p.VideoFile)}"">{track}</video>
{body}
</div>
<script>
const video = document.getElementById('video');
document.querySelectorAll('[data-t]').forEach(a => a.onclick = e => {{ e.preventDefault(); video.currentTime = +a.dataset.t; video.play(); video.scrollIntoView({{ behavior: 'smooth' }}); }});
</script></body></html>";
    }

    private static string InteractiveHtml(RecordingProject p)
    {
        var steps = p.Steps.OrderBy(s => s.Number)
            .Select(s => new { n = s.Number, text = s.Description, img = s.ImageFile?.Replace('\\', '/') });
        var texts = new[] { "stepOf", "back", "next", "finish", "allDone", "again" }.ToDictionary(k => k, k => GuideText.T(p, k));
        return Head(p, @"body{display:flex;flex-direction:column;height:100vh}
header{display:flex;justify-content:space-between;align-items:center;gap:12px;padding:12px 18px;background:#fff;border-bottom:1px solid #e1e3ea}
#count{color:#60646c}main{flex:1;overflow:auto;padding:16px 18px;text-align:center}
#text{font-size:18px;font-weight:600;max-width:900px;margin:0 auto 14px;text-align:left}
footer{display:flex;justify-content:space-between;padding:12px 18px;background:#fff;border-top:1px solid #e1e3ea}") + $@"<body>
<header><h1>{E(p.Title)}</h1><span id=""count""></span></header>
<main><p id=""text""></p><img id=""shot"" alt=""""></main>
<footer><button class=""btn"" id=""back""></button><button class=""btn fox"" id=""again"" hidden></button><button class=""btn"" id=""next""></button></footer>
<script>
const STEPS = {JsonSerializer.Serialize(steps)};
const TXT = {JsonSerializer.Serialize(texts)};
const fmt = (s, ...a) => s.replace(/\{{(\d)\}}/g, (_, n) => a[+n]);
const $ = id => document.getElementById(id);
let i = 0;
$('back').textContent = TXT.back; $('again').textContent = TXT.again;
function show() {{
  const s = STEPS[i];
  $('count').textContent = fmt(TXT.stepOf, i + 1, STEPS.length);
  $('text').textContent = s.n + '. ' + s.text;
  $('shot').hidden = !s.img; if (s.img) $('shot').src = s.img;
  $('back').disabled = i === 0;
  $('next').textContent = i === STEPS.length - 1 ? TXT.finish : TXT.next;
  $('next').hidden = false; $('again').hidden = true;
}}
function next() {{
  if (i < STEPS.length - 1) {{ i++; show(); return; }}
  $('text').textContent = TXT.allDone; $('shot').hidden = true; $('next').hidden = true; $('again').hidden = false;
}}
function back() {{ if (i > 0) {{ i--; show(); }} }}
$('next').onclick = next; $('back').onclick = () => {{ if ($('next').hidden) show(); else back(); }};
$('again').onclick = () => {{ i = 0; show(); }};
document.onkeydown = e => {{ if (e.key === 'ArrowRight') next(); if (e.key === 'ArrowLeft') back(); }};
show();
</script></body></html>";
    }
}

/*
 * Packs a recorded project into a SCORM 1.2 zip. Export copies the project's video, the
 * interactive guide and any step images that exist on disk into the archive, collecting their
 * archive paths. It then writes a generated index.html and an imsmanifest.xml that lists those
 * paths. IndexHtml builds one page with the video and the step list. When Quiz yields questions,
 * the page adds a multiple-choice test and reports its score and pass/fail status through the
 * SCORM 1.2 runtime API; without questions it reports completion instead.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json;
using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Erzeugt ein SCORM-1.2-Lernpaket: Video, Leitfaden, ein Abschlusstest (falls genug Fragen vorhanden sind),
/// Kursstruktur (imsmanifest.xml) — Fortschritt und Ergebnis werden an das Lernmanagementsystem gemeldet.
/// </summary>
public static class ScormExporter
{
    public static void Export(RecordingProject p, string zipPath)
    {
        // ZipArchiveMode.Create expects no file at the path, so an earlier export at the same path
        // is removed first.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        // Decides whether the page links to the interactive guide. AddFile below packs that file
        // under the same existence check, so the link and the packed file agree.
        bool interactive = File.Exists(Path.Combine(p.Folder, GuideExporter.InteractiveName));
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        // Archive paths for the manifest. index.html is listed up front because it is written only
        // after all copied files.
        var files = new List<string> { "index.html" };

        // Copies a project-relative file into the archive and skips it if it doesn't exist, so the
        // manifest lists only packed files. Backslashes become forward slashes, as zip entry names
        // and the page's URLs use '/'.
        void AddFile(string relative)
        {
            string source = Path.Combine(p.Folder, relative);
            if (File.Exists(source))
            {
                zip.CreateEntryFromFile(source, relative.Replace('\\', '/'), CompressionLevel.Optimal);
                files.Add(relative.Replace('\\', '/'));
            }
        }

        AddFile(p.VideoFile);
        AddFile(GuideExporter.InteractiveName);
        foreach (var s in p.Steps)
        {
            if (s.ImageFile != null) AddFile(s.ImageFile);
            if (s.CleanImageFile != null) AddFile(s.CleanImageFile);
        }

        // Both generated files come last because the manifest needs the complete list of copied
        // files.
        Write(zip, "index.html", IndexHtml(p, interactive));
        Write(zip, "imsmanifest.xml", Manifest(p, files));
    }

    private static void Write(ZipArchive zip, string name, string content)
    {
        // No byte order mark is written. Disposing the writer closes the entry, which has to
        // happen before the next entry is created in Create mode.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(content);
    }

    /// <summary>
    /// X escapes for XML, E for HTML; both turn null into an empty string.
    /// </summary>
    private static string X(string s) => SecurityElement.Escape(s) ?? "";
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// A fresh GUID makes the manifest identifier differ on every export. All files sit under one
    /// SCO resource launched through index.html, and the mastery score of 60 matches the page's
    /// pass threshold.
    /// </summary>
    private static string Manifest(RecordingProject p, List<string> files) => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<manifest identifier=""talvovio-{Guid.NewGuid():N}"" version=""1.0""
  xmlns=""http://www.imsproject.org/xsd/imscp_rootv1p1p2""
  xmlns:adlcp=""http://www.adlnet.org/xsd/adlcp_rootv1p2""
  xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
  xsi:schemaLocation=""http://www.imsproject.org/xsd/imscp_rootv1p1p2 imscp_rootv1p1p2.xsd http://www.imsglobal.org/xsd/imsmd_rootv1p2p1 imsmd_rootv1p2p1.xsd http://www.adlnet.org/xsd/adlcp_rootv1p2 adlcp_rootv1p2.xsd"">
  <metadata><schema>ADL SCORM</schema><schemaversion>1.2</schemaversion></metadata>
  <organizations default=""org1"">
    <organization identifier=""org1"">
      <title>{X(p.Title)}</title>
      <item identifier=""item1"" identifierref=""res1""><title>{X(p.Title)}</title><adlcp:masteryscore>60</adlcp:masteryscore></item>
    </organization>
  </organizations>
  <resources>
    <resource identifier=""res1"" type=""webcontent"" adlcp:scormtype=""sco"" href=""index.html"">
{string.Join("\n", files.Select(f => "      <file href=\"" + X(f) + "\"/>"))}
    </resource>
  </resources>
</manifest>";

    /// <summary>
    /// Fragenkatalog: gepflegte Fragen des Projekts, sonst automatisch aus der Schrittfolge erzeugt.
    /// </summary>
    private static List<object> Quiz(RecordingProject p)
    {
        // Curated questions win whenever any exist. Questions with fewer than two options, or with
        // an answer index outside the options, are dropped; if all are dropped the result is empty
        // rather than generated. The property names q, options, answer and why are the names the
        // page's script reads.
        if (p.Quiz.Count > 0)
            return p.Quiz.Where(q => q.Options.Count >= 2 && q.Answer >= 0 && q.Answer < q.Options.Count)
                        .Select(q => (object)new { q = q.Question, options = q.Options, answer = q.Answer, why = q.Explanation ?? "" })
                        .ToList();
        var steps = p.Steps.Where(s => !string.IsNullOrWhiteSpace(s.Description)).ToList();
        var list = new List<object>();
        // Generation needs at least four distinct non-blank descriptions; otherwise there is no
        // quiz.
        if (steps.Select(s => s.Description).Distinct().Count() < 4) return list;
        // The seed comes only from the step count and the title length, so the shuffles below
        // don't depend on the time of export.
        var rnd = new Random(steps.Count * 7919 + p.Title.Length);
        int count = Math.Min(5, steps.Count - 1);
        for (int q = 0; q < count; q++)
        {
            // Spreads up to five questions over indices 1 to Count-1, never 0, so steps[i - 1]
            // always exists. With 8 steps: count is 5, and i is 1, 2, 3, 5, 6.
            int i = 1 + (int)((steps.Count - 1) * ((double)q / count));
            string correct = steps[i].Description;
            // Decoys are up to three other descriptions. They exclude the correct one and the
            // previous step's description, which is already shown in the question.
            var decoys = steps.Select(s => s.Description).Where(d => d != correct && d != steps[i - 1].Description)
                              .Distinct().OrderBy(_ => rnd.Next()).Take(3).ToList();
            // A question with fewer than two decoys is skipped, so the list can hold fewer than
            // count entries.
            if (decoys.Count < 2) continue;
            // The correct description is shuffled in with the decoys, and its position becomes the
            // answer index.
            var options = decoys.Append(correct).OrderBy(_ => rnd.Next()).ToList();
            list.Add(new
            {
                q = GuideText.F(p, "nextStepAfter", steps[i - 1].Description),
                options,
                answer = options.IndexOf(correct),
                why = ""
            });
        }
        return list;
    }

    private static string IndexHtml(RecordingProject p, bool interactive)
    {
        var steps = string.Join("", p.Steps.Select(s =>
            $"<li><b>{s.Number}.</b> {E(s.Description)}{(s.ImageFile != null ? "<br><img loading=\"lazy\" src=\"" + E(s.ImageFile) + "\">" : "")}</li>"));
        string quizJson = JsonSerializer.Serialize(Quiz(p));
        // Takes the keys of the German text table as the key set and fills each with GuideText.T
        // for the project; this becomes the script's TXT object.
        string textsJson = JsonSerializer.Serialize(GuideText.German.Keys.ToDictionary(k => k, k => GuideText.T(p, k)));

        // Braces are doubled because this is an interpolated string. The script looks for the
        // SCORM API in up to ten parent frames, then in the opener. lms turns a missing API or a
        // thrown error into an empty string. Status changes to incomplete only from 'not
        // attempted'. Submitting marks the correct options, scores the rounded percentage (3 of 5
        // gives 60, a pass) and commits score and status.
        return $@"<!DOCTYPE html>
<html lang=""{E(p.Language)}""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>{E(p.Title)}</title>
<style>
body{{margin:0;font:15px/1.55 ""Segoe UI"",system-ui,sans-serif;color:#1c2024;background:#f4f5f8}}
.wrap{{max-width:980px;margin:0 auto;padding:24px 18px 60px}}
h1{{margin:0 0 4px;font-size:24px}}h2{{font-size:18px;margin:28px 0 10px;color:#5b5bd6}}
video{{width:100%;border-radius:12px;background:#000}}
.card{{background:#fff;border:1px solid #e1e3ea;border-radius:12px;padding:16px 18px;margin-top:14px}}
ol{{list-style:none;padding:0;margin:0}}li{{padding:10px 0;border-bottom:1px solid #eee}}li img{{max-width:100%;border:1px solid #e1e3ea;border-radius:8px;margin-top:8px}}
.btn{{display:inline-block;font:inherit;border:0;border-radius:8px;padding:9px 16px;cursor:pointer;background:#5b5bd6;color:#fff;font-weight:600;text-decoration:none}}
.btn.fox{{background:#f0701f}}
.q{{margin:14px 0}}.q p{{font-weight:600;margin:0 0 6px}}.q label{{display:block;padding:6px 10px;border:1px solid #e1e3ea;border-radius:8px;margin:5px 0;cursor:pointer;background:#fff}}
.q label.right{{border-color:#30a46c;background:#e9f9ee}}.q label.wrong{{border-color:#e5484d;background:#fdecec}}
#result{{font-weight:600;margin-top:12px}}
.why{{color:#60646c;font-size:13.5px;margin:6px 2px 0;display:none}}.why.on{{display:block}}
.intro{{margin:6px 0 14px}}
</style></head><body><div class=""wrap"">
<h1>{E(p.Title)}</h1>
{(string.IsNullOrWhiteSpace(p.Intro) ? "" : "<p class=\"intro\">" + E(p.Intro.Trim()).Replace("\n", "<br>") + "</p>")}
<video controls preload=""metadata"" src=""{E(p.VideoFile)}"" id=""video""></video>
{(interactive ? $"<p><a class=\"btn fox\" href=\"{GuideExporter.InteractiveName}\" target=\"_blank\">▶ {E(GuideText.T(p, "tryIt"))}</a></p>" : "")}
<h2>{E(GuideText.T(p, "stepByStep"))}</h2><div class=""card""><ol>{steps}</ol></div>
<div id=""quizBox""></div>
<p><button class=""btn"" id=""done"" style=""display:none"">{E(GuideText.T(p, "markDone"))}</button></p>
</div>
<script>
// --- SCORM 1.2 ---
function findAPI(w){{for(let i=0;w&&i<10;i++){{if(w.API)return w.API;if(w.parent===w)break;w=w.parent;}}return null}}
const API = findAPI(window) || (window.opener && findAPI(window.opener));
const lms = (f, ...a) => {{ try {{ return API ? API[f](...a) : ''; }} catch (e) {{ return ''; }} }};
lms('LMSInitialize', '');
if (lms('LMSGetValue', 'cmi.core.lesson_status') === 'not attempted') lms('LMSSetValue', 'cmi.core.lesson_status', 'incomplete');
lms('LMSCommit', '');
window.addEventListener('beforeunload', () => lms('LMSFinish', ''));

const QUIZ = {quizJson};
const TXT = {textsJson};
const fmt = (s, ...a) => s.replace(/\{{(\d)\}}/g, (_, n) => a[+n]);
const esc = s => String(s ?? '').replace(/[&<>]/g, c => ({{'&':'&amp;','<':'&lt;','>':'&gt;'}}[c]));
const box = document.getElementById('quizBox');
if (QUIZ.length) {{
  box.innerHTML = `<h2>${{esc(TXT.quiz)}}</h2><div class=""card"">` + QUIZ.map((q, i) =>
    `<div class=""q""><p>${{i + 1}}. ${{esc(q.q)}}</p>${{q.options.map((o, j) => `<label><input type=""radio"" name=""q${{i}}"" value=""${{j}}""> ${{esc(o)}}</label>`).join('')}}${{q.why ? `<p class=""why"" id=""why${{i}}"">${{esc(q.why)}}</p>` : ''}}</div>`
  ).join('') + `<button class=""btn"" id=""submit"">${{esc(TXT.evaluate)}}</button><div id=""result""></div></div>`;
  document.getElementById('submit').onclick = () => {{
    let right = 0;
    QUIZ.forEach((q, i) => {{
      const labels = document.querySelectorAll(`input[name=q${{i}}]`);
      labels.forEach(inp => {{ inp.parentElement.className = +inp.value === q.answer ? 'right' : (inp.checked ? 'wrong' : ''); }});
      const sel = document.querySelector(`input[name=q${{i}}]:checked`);
      if (sel && +sel.value === q.answer) right++;
      const why = document.getElementById('why' + i); if (why) why.classList.add('on');
    }});
    const pct = Math.round(right / QUIZ.length * 100), passed = pct >= 60;
    document.getElementById('result').textContent = fmt(TXT.result, right, QUIZ.length, pct) + ' – ' + (passed ? TXT.passed : TXT.failed);
    lms('LMSSetValue', 'cmi.core.score.raw', String(pct));
    lms('LMSSetValue', 'cmi.core.score.min', '0');
    lms('LMSSetValue', 'cmi.core.score.max', '100');
    lms('LMSSetValue', 'cmi.core.lesson_status', passed ? 'passed' : 'failed');
    lms('LMSCommit', '');
  }};
}} else {{
  // Ohne Quiz: erledigt, sobald das Video zu Ende geschaut oder der Knopf gedrückt wurde
  const done = document.getElementById('done');
  done.style.display = 'inline-block';
  const complete = () => {{ lms('LMSSetValue', 'cmi.core.lesson_status', 'completed'); lms('LMSCommit', ''); done.textContent = TXT.markedDone; }};
  done.onclick = complete;
  document.getElementById('video').addEventListener('ended', complete);
}}
</script></body></html>";
    }
}

/*
 * Writes the project as a temporary HTML page in its folder, prints that page to PDF with a
 * windowless Edge using a fresh profile folder, and polls the output until it looks finished. It
 * fails if Edge leaves no file behind and no Edge process with that profile remains. After 90
 * seconds the Edge process tree is killed. The HTML file and profile folder are deleted whatever
 * the outcome.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Druckt den Leitfaden als PDF über Microsoft Edge (ohne Fenster) —
/// jeder Schritt bleibt dabei möglichst auf einer Seite.
/// </summary>
public static class PdfExporter
{
    public static async Task ExportAsync(RecordingProject p, string pdfPath)
    {
        string edge = FindEdge() ?? throw new InvalidOperationException("Für den PDF-Export wird Microsoft Edge benötigt, wurde aber nicht gefunden.");
        string html = Path.Combine(p.Folder, "_druckfassung.html");
        // A new profile folder for each export keeps this run separate from other Edge sessions.
        // It also lets EdgeStillPrinting find this run's processes by their command line.
        string profile = Path.Combine(Path.GetTempPath(), "Talvovio-Edge-" + Guid.NewGuid().ToString("N"));

        File.WriteAllText(html, PrintHtml(p), Encoding.UTF8);
        try
        {
            // An old PDF at the target path would otherwise pass the finished-file check before
            // Edge writes anything.
            if (File.Exists(pdfPath)) File.Delete(pdfPath);
            var psi = new ProcessStartInfo(edge)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            psi.ArgumentList.Add("--headless=new");
            psi.ArgumentList.Add("--disable-gpu");
            psi.ArgumentList.Add("--no-first-run");
            psi.ArgumentList.Add("--no-pdf-header-footer");
            psi.ArgumentList.Add("--user-data-dir=" + profile);
            psi.ArgumentList.Add("--print-to-pdf=" + pdfPath);
            // The HTML sits in the project folder, so relative image paths in it resolve against
            // that folder.
            psi.ArgumentList.Add(new Uri(html).AbsoluteUri);

            using var proc = Process.Start(psi)!;
            // Standard error is drained in the background so a full pipe cannot stall Edge. It is
            // awaited only to add its text to the failure message.
            var errors = proc.StandardError.ReadToEndAsync();
            var deadline = DateTime.Now.AddSeconds(90);
            long lastSize = -1;
            while (DateTime.Now <= deadline)
            {
                await Task.Delay(400);
                if (File.Exists(pdfPath))
                {
                    long size = new FileInfo(pdfPath).Length;
                    // A file counts as finished when it is non-empty, has the same size on two
                    // polls 400 ms apart, and can be opened exclusively. For example, sizes 0,
                    // 52000, 52000 return on the third poll.
                    if (size > 0 && size == lastSize && IsUnlocked(pdfPath)) return;
                    lastSize = size;
                }
                else if (proc.HasExited && DateTime.Now > deadline.AddSeconds(-75) && !EdgeStillPrinting(profile))
                {
                    throw new InvalidOperationException("Edge hat keine PDF-Datei erzeugt. " + (await errors).Trim());
                }
            }
            // `Kill(true)` ends the whole process tree. Failures are ignored so the timeout
            // exception is still thrown.
            try { proc.Kill(true); } catch { }
            throw new TimeoutException("Der PDF-Druck hat zu lange gedauert.");
        }
        finally
        {
            try { File.Delete(html); } catch { }
            try { Directory.Delete(profile, true); } catch { }
        }
    }

    private static bool IsUnlocked(string path)
    {
        // `FileShare.None` raises an `IOException` while Edge still holds the file open.
        try { using var _ = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None); return true; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Prüft, ob noch ein Edge-Prozess mit dem eigenen Profilordner läuft.
    /// </summary>
    private static bool EdgeStillPrinting(string profile)
    {
        try
        {
            using var search = new System.Management.ManagementObjectSearcher(
                "SELECT CommandLine FROM Win32_Process WHERE Name = 'msedge.exe'");
            // Any error in the WMI query counts as still printing, so the loop waits until the
            // deadline instead of failing early.
            return search.Get().Cast<System.Management.ManagementObject>().Any(o =>
                (o["CommandLine"] as string)?.Contains(profile, StringComparison.OrdinalIgnoreCase) == true);
        }
        catch { return true; }
    }

    private static string? FindEdge()
    {
        // The default value of the App Paths key is tried in HKLM, then in HKCU. After that come
        // the two standard install folders.
        foreach (var root in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
        using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
        {
            if (key?.GetValue(null) is string path && File.Exists(path)) return path;
        }
        foreach (var sf in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            string path = Path.Combine(Environment.GetFolderPath(sf), @"Microsoft\Edge\Application\msedge.exe");
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Null becomes an empty string, so every inserted value is HTML-encoded text.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static string PrintHtml(RecordingProject p)
    {
        var body = new StringBuilder();
        foreach (var (ch, steps) in OfficeExporter.Chapters(p))
        {
            body.Append($"<h2>{E(ch.Title)}</h2>");
            foreach (var s in steps)
            {
                body.Append($"<div class=\"step\"><p><span class=\"n\">{s.Number}</span>{E(s.Description)}</p>");
                // The spoken text is written only when it is not blank.
                if (!string.IsNullOrWhiteSpace(s.Spoken)) body.Append($"<p class=\"said\">„{E(s.Spoken)}“</p>");
                if (s.ImageFile != null) body.Append($"<img src=\"{E(s.ImageFile)}\">");
                body.Append("</div>");
            }
        }
        // CSS braces are doubled because this is an interpolated string. `break-inside:avoid` on
        // `.step` and `break-after:avoid` on chapter headings keep each step together and keep
        // headings with the content that follows. The intro is encoded first, then its newlines
        // become `<br>`.
        return $@"<!DOCTYPE html>
<html lang=""{E(p.Language)}""><head><meta charset=""utf-8""><title>{E(p.Title)}</title>
<style>
@page{{size:A4;margin:16mm 15mm}}
body{{font:11pt/1.5 ""Segoe UI"",sans-serif;color:#1c2024}}
.head{{display:flex;align-items:center;gap:12px;border-bottom:3px solid #f0701f;padding-bottom:10px;margin-bottom:18px}}
.head img{{width:34px;height:34px}}
h1{{font-size:22pt;margin:0}}
.meta{{color:#60646c;font-size:9.5pt}}
.intro{{margin:0 0 14px}}
h2{{font-size:15pt;color:#5b5bd6;margin:22px 0 8px;break-after:avoid}}
.step{{break-inside:avoid;margin-bottom:14px}}
.step p{{margin:0 0 6px}}
.n{{display:inline-block;min-width:22px;height:22px;border-radius:11px;background:#5b5bd6;color:#fff;text-align:center;font-weight:600;font-size:9.5pt;line-height:22px;margin-right:8px}}
.said{{color:#60646c;font-style:italic;margin-left:30px!important}}
img{{max-width:100%;max-height:110mm;border:1px solid #e1e3ea;border-radius:6px;margin-left:30px;max-width:calc(100% - 30px)}}
</style></head><body>
<div class=""head""><img src=""{GuideExporter.Logo}""><div><h1>{E(p.Title)}</h1>
<div class=""meta"">{E(OfficeExporter.Meta(p, true))}</div></div></div>
{(string.IsNullOrWhiteSpace(p.Intro) ? "" : "<p class=\"intro\">" + E(p.Intro.Trim()).Replace("\n", "<br>") + "</p>")}
{body}
</body></html>";
    }
}

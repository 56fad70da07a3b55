using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace Talvovio.Services;

/// <summary>
/// Offline speech with the free open-source <a href="https://github.com/rhasspy/piper">Piper</a>
/// neural text-to-speech and its voices.
/// Nothing leaves the computer after installation: the voice and a ~22 MB helper program
/// are downloaded once. All sentences go to one piper.exe process as JSON lines on stdin, so
/// no shell or command line is built from the text; the audio comes back as WAV files in a
/// temp folder.
/// </summary>
public sealed class PiperTts : ITtsEngine
{
    public const string Engine = "piper";

    /// <summary>Piper 2023.11.14-2 (windows amd64), provided by the Piper project.</summary>
    public const string EngineUrl =
        "https://github.com/rhasspy/piper/releases/download/2023.11.14-2/piper_windows_amd64.zip";

    public const long EngineBytes = 22477236;

    private const string VoiceBase = "https://huggingface.co/rhasspy/piper-voices/resolve/v1.0.0/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>Where the engine and the voices live.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talvovio", "stimmen");

    private static string Exe => Path.Combine(Folder, Engine, "piper.exe");
    private static string ModelPath(PiperModel m) => Path.Combine(Folder, m.Id + ".onnx");

    public static bool EngineInstalled => File.Exists(Exe);

    public static bool IsInstalled(PiperModel m) =>
        File.Exists(ModelPath(m)) && File.Exists(ModelPath(m) + ".json");

    /// <summary>Bytes to fetch to make this voice usable.</summary>
    public static long MissingBytes(PiperModel m) =>
        (EngineInstalled ? 0 : EngineBytes) + (IsInstalled(m) ? 0 : m.Bytes + 5_000);

    public static PiperModel? Model(string id) => Models.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// Offline Piper voices of the given language. Voices that are not downloaded yet say
    /// what the first use will fetch.
    /// </summary>
    public static IEnumerable<TtsVoice> Voices(string language)
    {
        foreach (var m in Models.Where(m => m.Language == language))
        {
            // A voice counts as ready only when both the engine and its two model files are
            // present.
            bool have = IsInstalled(m) && EngineInstalled;
            yield return new TtsVoice(Engine, m.Id, m.Name,
                $"{m.Details} · offline" + (have ? "" : $" · einmalig {MissingBytes(m) / 1_000_000.0:0} MB laden"),
                m.Language, have ? 0 : MissingBytes(m));
        }
    }

    // ---------------------------------------------------------------- the download

    /// <summary>Downloads the helper program and the voice (a partly extracted engine folder
    /// is replaced).</summary>
    public static async Task DownloadAsync(PiperModel m, IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        // The total uses the 5_000 estimate, so the real byte count can exceed it. The ratio is
        // capped at 1, and Max(1, total) avoids dividing by zero when nothing is missing.
        long total = MissingBytes(m), doneBytes = 0;
        void Report(long n)
        {
            doneBytes += n;
            progress?.Report(Math.Min(1.0, doneBytes / (double)Math.Max(1L, total)));
        }

        if (!EngineInstalled)
        {
            var zip = Path.Combine(Folder, "piper.zip.download");
            await DownloadFileAsync(EngineUrl, zip, Report, ct);
            var unpacked = Path.Combine(Folder, "piper.entpacken");
            // A leftover from an interrupted extraction is removed first, because
            // ExtractToDirectory throws when a file already exists.
            if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
            ZipFile.ExtractToDirectory(zip, unpacked);
            // The archive keeps the program in a sub-folder; it is moved to its own engine folder.
            var found = Directory.GetFiles(unpacked, "piper.exe", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidDataException("piper.exe wurde im Download nicht gefunden.");
            var target = Path.Combine(Folder, Engine);
            // Directory.Move fails on an existing target. EngineInstalled checks only piper.exe,
            // so a partial engine folder can be present here.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            // The whole folder holding piper.exe is moved, so the files beside it stay with it.
            Directory.Move(Path.GetDirectoryName(found)!, target);
            // Cleanup is best-effort; a failure here does not fail the install.
            try { Directory.Delete(unpacked, true); } catch { }
            File.Delete(zip);
        }
        // Both files are written under .download names and renamed only after both downloads have
        // finished. IsInstalled checks the final names, so it never sees a half-written file. An
        // interrupted attempt simply downloads again and overwrites.
        if (!IsInstalled(m))
        {
            var onnx = VoiceBase + m.UrlPath + "/" + m.Id + ".onnx";
            // The .json settings first (tiny), then the voice itself.
            await DownloadFileAsync(onnx + ".json", ModelPath(m) + ".json.download", Report, ct);
            await DownloadFileAsync(onnx, ModelPath(m) + ".download", Report, ct);
            File.Move(ModelPath(m) + ".json.download", ModelPath(m) + ".json", overwrite: true);
            File.Move(ModelPath(m) + ".download", ModelPath(m), overwrite: true);
        }
    }

    private static async Task DownloadFileAsync(string url, string target, Action<long> report, CancellationToken ct)
    {
        // ResponseHeadersRead streams the body in chunks instead of buffering it, so progress can
        // be reported per chunk.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // File.Create truncates any leftover from an earlier attempt.
        await using var file = File.Create(target);
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), ct);
            report(read);
        }
    }

    // ---------------------------------------------------------------- the synthesis

    /// <summary>
    /// piper.exe links against the Visual C++ runtime (msvcp140 / vcruntime140), which is not
    /// on every machine. Copies that ship with the app are placed beside the engine, where
    /// Windows looks first.
    /// </summary>
    private static void EnsureRuntime()
    {
        var folder = Path.GetDirectoryName(Exe)!;
        foreach (var name in new[] { "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll" })
        {
            var source = Path.Combine(System.AppContext.BaseDirectory, name);
            var target = Path.Combine(folder, name);
            // An existing copy is never overwritten. A failed copy is ignored.
            if (File.Exists(source) && !File.Exists(target))
                try { File.Copy(source, target); } catch { }
        }
    }

    /// <summary>
    /// Speaks every sentence. One piper.exe process keeps the voice loaded for all sentences;
    /// each one is sent as a JSON line on standard input, so the text never reaches a shell,
    /// and comes back as a WAV file in a temp folder (the process is killed when cancelled).
    /// </summary>
    public async Task<List<Pcm>> SynthesizeAsync(IReadOnlyList<string> texts, TtsVoice voice,
        double rate, IProgress<int>? done, CancellationToken ct)
    {
        var m = Model(voice.Id) ?? throw new InvalidOperationException("Unbekannte Piper-Stimme.");
        if (!EngineInstalled || !IsInstalled(m))
            throw new InvalidOperationException($"Die Stimme „{m.Name}“ ist noch nicht geladen.");
        EnsureRuntime();

        // Speed: piper's length_scale stretches timing (smaller = faster); a power law above
        // 1.0 keeps the voice natural instead of chipmunk-like.
        double lengthScale = Math.Pow(Math.Clamp(rate, 0.5, 2.0), -1 / 1.5);
        // A fresh folder per call keeps concurrent syntheses from writing over each other's WAVs.
        var temp = Path.Combine(Path.GetTempPath(), "talvovio-piper-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var psi = new ProcessStartInfo(Exe)
            {
                WorkingDirectory = Path.GetDirectoryName(Exe),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new System.Text.UTF8Encoding(false),
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            psi.ArgumentList.Add("--model"); psi.ArgumentList.Add(ModelPath(m));
            psi.ArgumentList.Add("--json-input");
            psi.ArgumentList.Add("--length_scale");
            // The invariant culture always writes a dot, never a comma. Examples: rate 2.0 gives
            // 2^(-2/3) ≈ 0.63, rate 1 gives 1, rate 0.5 gives 1.587. Values outside 0.5–2.0 are
            // clamped first.
            psi.ArgumentList.Add(lengthScale.ToString("0.###", CultureInfo.InvariantCulture));
            // The gap between sentences normally comes from our Pcm.Trim; piper's own choice is
            // kept at a natural value.
            psi.ArgumentList.Add("--sentence_silence"); psi.ArgumentList.Add("0.25");

            using var proc = Process.Start(psi)
                ?? throw new InvalidOperationException("Piper konnte nicht gestartet werden.");
            // Kill(true) ends the whole process tree. WaitForExitAsync(ct) then throws on
            // cancellation.
            using var reg = ct.Register(() => { try { proc.Kill(true); } catch { } });

            // Piper reports each finished sentence on stdout; errors go to stderr. Reading the
            // two concurrently prevents the classic full-pipe deadlock.
            var errors = proc.StandardError.ReadToEndAsync();
            int finished = 0;
            var outputs = Task.Run(async () =>
            {
                string? line;
                while ((line = await proc.StandardOutput.ReadLineAsync()) != null)
                    if (line.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                        done?.Report(++finished);
            });

            var files = new List<string>(texts.Count);
            for (int i = 0; i < texts.Count; i++)
            {
                // Files are named and collected by index, so results keep the input order whatever
                // order piper finishes in.
                var file = Path.Combine(temp, $"{i:0000}.wav");
                files.Add(file);
                var request = JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["text"] = OneLine(texts[i]),
                    ["output_file"] = file
                });
                await proc.StandardInput.WriteLineAsync(request);
            }
            // Without closing stdin, piper keeps waiting for more lines and the wait below never
            // returns.
            proc.StandardInput.Close(); // ends the session; piper writes the WAVs and exits
            await proc.WaitForExitAsync(ct);
            // Awaiting the reader ensures every progress report has been made before returning.
            await outputs;
            // A missing WAV counts as a failure even when the exit code is 0.
            if (proc.ExitCode != 0 || files.Any(f => !File.Exists(f)))
            {
                string reason = (await errors).Trim();
                throw new InvalidOperationException("Piper konnte den Text nicht sprechen. " + Shorten(reason));
            }
            return files.Select(f => Pcm.FromWav(File.ReadAllBytes(f)).Trim(300)).ToList();
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    // ---------------------------------------------------------------- the known voices

    // Catalogue of the offered Piper voices with their download sizes.
    public static readonly PiperModel[] Models =
    {
        new("de_DE-thorsten-high", "Thorsten (natürlich)", "männlich · sehr natürlich · Lizenz CC0",
            "de", "de/de_DE/thorsten/high", 113_895_201),
        new("de_DE-thorsten-medium", "Thorsten (kompakt)", "männlich · natürlich, kleinerer Download · Lizenz CC0",
            "de", "de/de_DE/thorsten/medium", 63_201_294),
        new("de_DE-karlsson-low", "Karlsson", "männlich · einfache Qualität · Lizenz M-AILABS (frei, auch kommerziell)",
            "de", "de/de_DE/karlsson/low", 63_104_526),
        new("de_DE-ramona-low", "Ramona", "weiblich · einfache Qualität · Lizenz M-AILABS (frei, auch kommerziell)",
            "de", "de/de_DE/ramona/low", 63_104_526),
        new("de_DE-kerstin-low", "Kerstin", "weiblich · einfache Qualität · Lizenz CC0",
            "de", "de/de_DE/kerstin/low", 63_104_526),
        new("de_DE-eva_k-x_low", "Eva", "weiblich · einfache Qualität, kleiner Download · Lizenz M-AILABS (frei, auch kommerziell)",
            "de", "de/de_DE/eva_k/x_low", 20_628_813),
        new("en_GB-cori-high", "Cori (natural, UK)", "weiblich · britisches Englisch · gemeinfrei",
            "en", "en/en_GB/cori/high", 114_219_352),
        new("en_US-kristin-medium", "Kristin (natural, US)", "weiblich · amerikanisches Englisch · gemeinfrei",
            "en", "en/en_US/kristin/medium", 63_531_379)
    };

    private static string OneLine(string s)
    {
        // Collapses all whitespace, line breaks included, to single spaces.
        return string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Only the last 300 characters are kept.
    /// </summary>
    private static string Shorten(string s) => s.Length <= 300 ? s : s[^300..];
}

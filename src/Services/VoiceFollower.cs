using System.Runtime.InteropServices;
using global::Windows.Globalization;
using global::Windows.Media;
using global::Windows.Media.Audio;
using global::Windows.Media.Capture;
using global::Windows.Media.Render;
using global::Windows.Media.SpeechRecognition;
using WinRT;

namespace Talvovio.Services;

/// <summary>
/// Hört beim Teleprompter mit: fortlaufendes deutsches Diktat der Windows-Spracherkennung
/// (<see cref="Heard"/> mit jeder Hypothese) und die Lautstärke des Mikrofons (<see cref="Level"/>, 0–100).
/// Die Diktat-Erkennung nimmt keine Wortliste als Hinweis an; das Drehbuch folgt deshalb nur den Hypothesen.
/// </summary>
public sealed class VoiceFollower : IDisposable
{
    private const int SpeechPrivacyNotAccepted = unchecked((int)0x80045509);

    [ComImport, Guid("5B0D3235-4DBA-4D44-865E-8F1D0E4FD04D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMemoryBufferByteAccess
    {
        void GetBuffer(out nint buffer, out uint capacity);
    }

    private readonly SpeechRecognizer recognizer;
    private AudioGraph? graph;
    private volatile bool disposed;

    public event Action<string>? Heard;
    public event Action<int>? Level;

    private VoiceFollower(SpeechRecognizer recognizer) => this.recognizer = recognizer;

    /// <summary>Startet die Erkennung; <c>null</c> mit einem kurzen Grund, wenn sie nicht verfügbar oder nicht erlaubt ist.</summary>
    public static VoiceFollower? TryStart(ScriptDocument doc, out string? reason)
    {
        SpeechRecognizer? recognizer = null;
        try
        {
            var german = SpeechRecognizer.SupportedTopicLanguages.FirstOrDefault(l => l.LanguageTag.StartsWith("de", StringComparison.OrdinalIgnoreCase));
            if (german == null) { reason = "keine deutsche Spracherkennung installiert"; return null; }
            recognizer = new SpeechRecognizer(new Language(german.LanguageTag));
            recognizer.Constraints.Add(new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.Dictation, "Drehbuch"));
            var compiled = recognizer.CompileConstraintsAsync().AsTask().GetAwaiter().GetResult();
            if (compiled.Status != SpeechRecognitionResultStatus.Success)
            {
                recognizer.Dispose();
                reason = "Spracherkennung nicht bereit";
                return null;
            }
            var follower = new VoiceFollower(recognizer);
            recognizer.HypothesisGenerated += (_, e) => follower.Heard?.Invoke(e.Hypothesis.Text);
            var session = recognizer.ContinuousRecognitionSession;
            session.AutoStopSilenceTimeout = TimeSpan.FromHours(4);
            session.ResultGenerated += (_, e) => follower.Heard?.Invoke(e.Result.Text);
            // Nach einer Pause oder einem Abbruch der Sitzung weiter zuhören.
            session.Completed += (_, _) => { if (!follower.disposed) _ = session.StartAsync(); };
            session.StartAsync().AsTask().GetAwaiter().GetResult();
            follower.StartLevel();
            reason = null;
            return follower;
        }
        catch (Exception ex)
        {
            recognizer?.Dispose();
            reason = ex is UnauthorizedAccessException ? "Mikrofon nicht erlaubt"
                : ex.HResult == SpeechPrivacyNotAccepted ? "Online-Spracherkennung in Windows ausgeschaltet"
                : "Spracherkennung nicht verfügbar";
            return null;
        }
    }

    /// <summary>Misst die Lautstärke des Standardmikrofons; ohne sie läuft die Erkennung trotzdem.</summary>
    private void StartLevel()
    {
        try
        {
            var created = AudioGraph.CreateAsync(new AudioGraphSettings(AudioRenderCategory.Speech)).AsTask().GetAwaiter().GetResult();
            if (created.Status != AudioGraphCreationStatus.Success) return;
            var input = created.Graph.CreateDeviceInputNodeAsync(MediaCategory.Speech).AsTask().GetAwaiter().GetResult();
            if (input.Status != AudioDeviceNodeCreationStatus.Success) { created.Graph.Dispose(); return; }
            var output = created.Graph.CreateFrameOutputNode();
            input.DeviceInputNode.AddOutgoingConnection(output);
            created.Graph.QuantumStarted += (_, _) => MeasureLevel(output);
            graph = created.Graph;
            graph.Start();
        }
        catch (Exception) { graph = null; }
    }

    private void MeasureLevel(AudioFrameOutputNode output)
    {
        using var frame = output.GetFrame();
        using var buffer = frame.LockBuffer(AudioBufferAccessMode.Read);
        using var reference = buffer.CreateReference();
        reference.As<IMemoryBufferByteAccess>().GetBuffer(out nint data, out uint capacity);
        var samples = new float[Math.Min(buffer.Length, capacity) / sizeof(float)];
        if (samples.Length == 0) return;
        Marshal.Copy(data, samples, 0, samples.Length);
        double rms = Math.Sqrt(samples.Average(s => (double)s * s));
        // -60 dB und leiser → 0, 0 dB → 100
        Level?.Invoke((int)Math.Clamp((20 * Math.Log10(rms + 1e-9) + 60) / 60 * 100, 0, 100));
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        graph?.Stop();
        graph?.Dispose();
        try { _ = recognizer.ContinuousRecognitionSession.CancelAsync(); } catch { }
        recognizer.Dispose();
    }
}

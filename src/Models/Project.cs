/*
 * Holds the recording data model, which is stored as JSON next to the recording's media, plus a
 * change-notification base class for objects bound to the UI. RecordingProject is written to and
 * read from a single file in its folder using shared serializer options. The folder is never
 * written into the JSON; it is restored from the path passed to Load, and derived paths such as
 * VideoPath depend on it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talvovio.Models
{
    public enum SourceKind { Display, Window, Region }
    public enum StepKind { Click, RightClick, DoubleClick, Typing, Shortcut }

    /// <summary>Basis für Objekte, deren Änderungen die Oberfläche mitbekommt.</summary>
    public abstract class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged only when the default equality comparer sees
        /// a difference, and returns whether a change happened. CallerMemberName fills in the
        /// property name, so a property setter can call it without a name argument.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name!);
            return true;
        }

        protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public sealed record TranscriptSegment(TimeSpan Start, TimeSpan End, string Text);

    public sealed record QuizQuestion(string Question, List<string> Options, int Answer, string? Explanation);

    /// <summary>Ein Zeitraum im Video, z. B. ein verworfenes Stück.</summary>
    public sealed record TimeRange(TimeSpan Start, TimeSpan End)
    {
        /// <summary>
        /// The length is negative when End lies before Start, because nothing here orders the two.
        /// </summary>
        public TimeSpan Length => End - Start;
    }

    /// <summary>
    /// Eine Aufnahme mit allem, was dazugehört. Liegt als <c>projekt.json</c> im Aufnahmeordner,
    /// neben Video, Schrittbildern (<c>schritte/</c>) und Exporten.
    /// </summary>
    public sealed class RecordingProject
    {
        public const string FileName = "projekt.json";

        /// <summary>
        /// Save and Load share these options, so both sides agree. The output is indented,
        /// non-ASCII characters such as umlauts are written unescaped, and enums are stored by name
        /// rather than number. Reordering enum members therefore does not change how saved values
        /// are read.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() },
        };

        /// <summary>
        /// Not serialized. Load sets it from the folder it read from, so a moved recording folder
        /// still resolves its files.
        /// </summary>
        [JsonIgnore] public string Folder { get; set; } = "";
        public string Title { get; set; } = "";
        public string? Intro { get; set; }
        public DateTime Created { get; set; } = DateTime.Now;
        public TimeSpan Duration { get; set; }
        public bool HasAudio { get; set; }
        public bool GuideEnabled { get; set; } = true;
        public string Language { get; set; } = "de";
        public string VideoFile { get; set; } = "video.mp4";
        [JsonIgnore] public string VideoPath => Path.Combine(Folder, VideoFile);
        [JsonIgnore] public string GuidePath => Path.Combine(Folder, "anleitung.html");

        public List<GuideStep> Steps { get; set; } = [];
        public List<ChapterMark> Chapters { get; set; } = [];
        public List<TranscriptSegment> Transcript { get; set; } = [];
        public List<QuizQuestion> Quiz { get; set; } = [];

        public List<NarrationSegment> Narration { get; set; } = [];
        public bool NarrationApplied { get; set; }
        /// <summary>Schlüssel der Vorlesestimme (<c>TtsVoice.Key</c>).</summary>
        public string? NarrationVoice { get; set; }
        public double NarrationRate { get; set; } = 1.0;
        public double NarrationOriginalVolume { get; set; } = 0.25;

        /// <summary>Beim Abschluss herausgeschnittene Stücke (Neuaufnahmen).</summary>
        public List<TimeRange> RemovedRanges { get; set; } = [];
        public string? BrandingName { get; set; }
        /// <summary>Übersetzte Beschriftungen der Web-Anleitung; <c>null</c> = Deutsch.</summary>
        public Dictionary<string, string>? UiText { get; set; }

        /// <summary>
        /// Creates the folder if needed, then overwrites the project file in a single write.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, FileName), JsonSerializer.Serialize(this, Json));
        }

        public static RecordingProject Load(string folder)
        {
            // Throws InvalidDataException when the file holds the JSON literal null. A missing
            // file or malformed JSON fails in the framework calls instead.
            var p = JsonSerializer.Deserialize<RecordingProject>(File.ReadAllText(Path.Combine(folder, FileName)), Json)
                ?? throw new InvalidDataException("Die Projektdatei ist leer.");
            p.Folder = folder;
            return p;
        }
    }
}

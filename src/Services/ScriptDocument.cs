using System.Text.RegularExpressions;

namespace Talvovio.Services;

/// <summary>Ein Wort des Drehbuchs: Lage im Text seines Absatzes, Absatznummer und das Wort selbst.</summary>
public sealed record ScriptToken(int Start, int Length, int Block, string Word);

/// <summary>Ein Absatz oder eine Kapitelüberschrift des Drehbuchs mit seinen Wörtern.</summary>
public sealed record ScriptBlock(int Index, string Text, bool IsHeading, int FirstToken, int TokenCount);

/// <summary>
/// Das Drehbuch für den Teleprompter: jede nicht leere Zeile ein Absatz, Zeilen mit „# “ sind
/// Kapitelüberschriften; die Wörter aller Absätze sind durchgehend nummeriert.
/// </summary>
public sealed class ScriptDocument
{
    internal static readonly Regex Word = new(@"[\p{L}\p{N}]+(?:['’-][\p{L}\p{N}]+)*", RegexOptions.Compiled);

    public IReadOnlyList<ScriptToken> Tokens { get; }
    public IReadOnlyList<ScriptBlock> Blocks { get; }

    public ScriptDocument(string? script)
    {
        var tokens = new List<ScriptToken>();
        var blocks = new List<ScriptBlock>();
        foreach (var line in (script ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            bool heading = line.StartsWith("# ", StringComparison.Ordinal);
            string text = heading ? line[2..].Trim() : line;
            int first = tokens.Count;
            tokens.AddRange(Word.Matches(text).Select(m => new ScriptToken(m.Index, m.Length, blocks.Count, m.Value)));
            blocks.Add(new ScriptBlock(blocks.Count, text, heading, first, tokens.Count - first));
        }
        Tokens = tokens;
        Blocks = blocks;
    }
}

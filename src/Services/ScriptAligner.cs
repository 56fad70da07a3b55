using System.Text;

namespace Talvovio.Services;

/// <summary>
/// Folgt dem Sprecher durch das Drehbuch: die letzten gehörten Wörter werden mit den Wörtern
/// kurz vor und hinter der aktuellen Stelle verglichen. Die Stelle rückt nur bei einer
/// sicheren Übereinstimmung vor und nie zurück.
/// </summary>
public sealed class ScriptAligner
{
    private const int Tail = 4;      // so viele zuletzt gehörte Wörter werden verglichen
    private const int Ahead = 40;    // so weit voraus wird gesucht

    private readonly string[] words;

    public ScriptAligner(IReadOnlyList<ScriptToken> tokens) => words = tokens.Select(t => Normalize(t.Word)).ToArray();

    /// <summary>Das Wort nach dem zuletzt erkannten.</summary>
    public int Position { get; private set; }

    public void JumpTo(int token) => Position = Math.Clamp(token, 0, words.Length);

    /// <summary>Nimmt die jüngste Hypothese der Spracherkennung; true, wenn die Stelle vorgerückt ist.</summary>
    public bool Update(string heard)
    {
        var said = ScriptDocument.Word.Matches(heard).Select(m => Normalize(m.Value)).TakeLast(Tail).ToArray();
        if (said.Length == 0) return false;

        int best = -1, bestScore = 0;
        for (int end = Position; end < Math.Min(words.Length, Position + Ahead); end++)
        {
            int score = Score(said, end);
            // Ein einzelnes Wort zählt nur unmittelbar voraus, ein weiter Sprung braucht drei Treffer.
            int needed = said.Length == 1 ? (end - Position <= 2 ? 1 : int.MaxValue) : end - Position > 8 ? 3 : 2;
            if (score >= needed && score > bestScore) (best, bestScore) = (end, score);
        }
        if (best < 0) return false;
        Position = best + 1;
        return true;
    }

    /// <summary>
    /// Wie viele der gehörten Wörter, rückwärts vom letzten, in ihrer Reihenfolge vor dem Wort
    /// <paramref name="end"/> stehen. Das letzte muss passen; ein falsch gehörtes Wort wird
    /// übersprungen, ebenso ein nicht gehörtes Wort im Drehbuch.
    /// </summary>
    private int Score(string[] said, int end)
    {
        if (said[^1] != words[end]) return 0;
        int score = 1, t = end - 1;
        for (int i = said.Length - 2; i >= 0 && t >= 0; i--)
        {
            int k = words[t] == said[i] ? t : t > 0 && words[t - 1] == said[i] ? t - 1 : -1;
            if (k < 0) continue;
            score++;
            t = k - 1;
        }
        return score;
    }

    /// <summary>Klein, ohne Satzzeichen, Umlaute wie ae/oe/ue/ss geschrieben.</summary>
    private static string Normalize(string word)
    {
        var sb = new StringBuilder(word.Length);
        foreach (char c in word.ToLowerInvariant())
        {
            switch (c)
            {
                case 'ä': sb.Append("ae"); break;
                case 'ö': sb.Append("oe"); break;
                case 'ü': sb.Append("ue"); break;
                case 'ß': sb.Append("ss"); break;
                default: if (char.IsLetterOrDigit(c)) sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}

using System.Text.RegularExpressions;

namespace Talvovio.Services;

/// <summary>
/// Was nicht aus der Hand gegeben wird: die in den Einstellungen genannten Begriffe (eine pro
/// Zeile oder durch Komma bzw. Semikolon getrennt) und E-Mail-Adressen.
/// </summary>
public sealed class PrivacyRules
{
    private static readonly Regex Email = new(@"[\w.%+-]+@[\w-]+(\.[\w-]+)+", RegexOptions.Compiled);
    private readonly Regex? terms;

    public PrivacyRules(string? terms)
    {
        var list = (terms ?? "").Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (list.Length > 0)
            this.terms = new Regex(@"(?<!\w)(" + string.Join("|", list.OrderByDescending(t => t.Length).Select(Regex.Escape)) + @")(?!\w)",
                RegexOptions.IgnoreCase);
    }

    /// <summary>Ersetzt geschützte Begriffe durch „[…]“ und E-Mail-Adressen durch „die E-Mail-Adresse“.</summary>
    public string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var safe = Email.Replace(text, "die E-Mail-Adresse");
        return terms?.Replace(safe, "[…]") ?? safe;
    }
}

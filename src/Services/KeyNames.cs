using Talvovio.Native;

namespace Talvovio.Services;

/// <summary>Deutsche Tastennamen, wie sie in der Anleitung und der Tasteneinblendung stehen.</summary>
public static class KeyNames
{
    /// <summary>Zum Beispiel „Strg + Umschalt + S“.</summary>
    public static string Combo(KeyEvent k)
    {
        var parts = new List<string>();
        if (k.Ctrl) parts.Add("Strg");
        if (k.Shift) parts.Add("Umschalt");
        if (k.Alt) parts.Add("Alt");
        if (k.Win) parts.Add("Win");
        parts.Add(Name(k.Vk));
        return string.Join(" + ", parts);
    }

    /// <summary>Tastenkürzel und Sondertasten sind der Einblendung wert, einfaches Tippen nicht.</summary>
    public static bool IsOverlayWorthy(KeyEvent k) =>
        k.HasCommandModifier || k.Vk is 0x09 or 0x0D or 0x1B or (>= 0x21 and <= 0x28) or 0x2D or 0x2E or (>= 0x70 and <= 0x87);

    private static string Name(int vk) => vk switch
    {
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        (>= 0x30 and <= 0x39) or (>= 0x41 and <= 0x5A) => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => "Num " + (vk - 0x60),
        0x08 => "Rücktaste",
        0x09 => "Tab",
        0x0D => "Eingabe",
        0x1B => "Esc",
        0x20 => "Leertaste",
        0x21 => "Bild auf",
        0x22 => "Bild ab",
        0x23 => "Ende",
        0x24 => "Pos1",
        0x25 => "Pfeil links",
        0x26 => "Pfeil oben",
        0x27 => "Pfeil rechts",
        0x28 => "Pfeil unten",
        0x2C => "Druck",
        0x2D => "Einfg",
        0x2E => "Entf",
        0xBB => "+",
        0xBC => ",",
        0xBD => "-",
        0xBE => ".",
        _ => $"Taste {vk:X2}",
    };
}

/// <summary>Das Tastenkürzel für den manuellen Zoom, in der Form von <see cref="KeyNames.Combo"/>.</summary>
public static class ZoomHotkeys
{
    public static string Label(string? hotkey) => string.IsNullOrWhiteSpace(hotkey) ? "Aus" : hotkey.Trim();

    /// <summary>Taste und alle Umschalttasten stimmen genau überein.</summary>
    public static bool Matches(string? hotkey, KeyEvent k) =>
        Label(hotkey) != "Aus" && string.Equals(Plain(hotkey!), Plain(KeyNames.Combo(k)), StringComparison.OrdinalIgnoreCase);

    private static string Plain(string combo) => string.Concat(combo.Where(c => !char.IsWhiteSpace(c)));
}

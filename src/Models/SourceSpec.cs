using Talvovio.Native;

namespace Talvovio.Models;

/// <summary>Was aufgenommen wird: ein Bildschirm, ein Fenster oder ein Bereich.</summary>
public sealed class SourceSpec
{
    public SourceKind Kind { get; set; }
    /// <summary>Gerätename des Bildschirms, z. B. <c>\\.\DISPLAY1</c>.</summary>
    public string? DisplayDevice { get; set; }
    public nint WindowHandle { get; set; }
    public string? WindowTitle { get; set; }
    /// <summary>Bereich in physischen Bildschirmpixeln.</summary>
    public PxRect? Region { get; set; }
    public string? RegionDevice { get; set; }
}

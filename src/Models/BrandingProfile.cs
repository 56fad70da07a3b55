namespace Talvovio.Models;

/// <summary>Ein Markenprofil: Rahmen, Logo, Fußzeile, Vor- und Abspann.</summary>
public sealed class BrandingProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Branding";
    public string Color1 { get; set; } = "#5B5BD6";
    public string Color2 { get; set; } = "#F0701F";

    /// <summary>None, Small, Medium oder Large.</summary>
    public string FrameSize { get; set; } = "Medium";
    /// <summary>TopRight, TopLeft, BottomRight oder BottomLeft.</summary>
    public string LogoCorner { get; set; } = "TopRight";
    public string? LogoPath { get; set; }
    public bool Watermark { get; set; }
    /// <summary>Deckkraft des Logos, 0 bis 1.</summary>
    public double LogoOpacity { get; set; } = 1.0;

    public bool Footer { get; set; }
    public string Copyright { get; set; } = "";
    public string Author { get; set; } = "";
    public bool CreatedWithTalvovio { get; set; } = true;

    public bool Intro { get; set; }
    public string IntroSubtitle { get; set; } = "";
    public int IntroSeconds { get; set; } = 3;
    public bool Outro { get; set; }
    public string OutroTitle { get; set; } = "";
    public string OutroContact { get; set; } = "";
    public int OutroSeconds { get; set; } = 5;

    /// <summary>Kopie unter neuem Namen und mit eigener Id.</summary>
    public BrandingProfile Clone(string name)
    {
        var copy = (BrandingProfile)MemberwiseClone();
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Name = name;
        return copy;
    }
}

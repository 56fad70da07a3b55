using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Speaks to the AI in the user's own phrasing — address form and depth taken
/// from the settings (Sie as the neutral default, Du when chosen).
/// </summary>
public sealed record AiStyle(bool Detailed = true, bool Informal = false)
{
    public static AiStyle From(AppSettings s) =>
        new(Detailed: s.AiDetail != "Short", Informal: s.AiAddress == "Du");
}

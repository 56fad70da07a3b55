/*
 * Holds fixed author and website strings plus the app version, read once from the informational
 * version attribute, else the three-part assembly version, else empty, with any '+' suffix cut
 * off.
 */
using System.Reflection;

namespace Talvovio.Services;

public static class AppInfo
{
    public const string Author = "Max Beispiel";
    public const string Website = "https://www.beispiel.example";
    public const string WebsiteLabel = "www.beispiel.example";

    /// <summary>Version aus dem Assembly, z. B. <c>2.9.0</c> (ohne Git-Revisions-Anhang).</summary>
    public static string Version { get; } = ((Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion)
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
            ?? "")
        .Split('+')[0];
}

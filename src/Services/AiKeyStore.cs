using System.Security.Cryptography;
using System.Text;

namespace Talvovio.Services;

/// <summary>API-Schlüssel für die KI-Sprachausgabe (bring your own key).</summary>
/// <remarks>
/// Der Schlüssel wird *pro Benutzer* verschlüsselt (DPAPI) abgelegt.
/// </remarks>
public static class AiKeyStore
{
    /// <summary>Zusätzlicher Schlüssel, damit der Blob nur unter Talvovio entschlüsselt werden kann.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Talvovio-KI-Schluessel");

    /// <summary>Verschlüsselt den Schlüssel (Base64) für die Ablage in der Konfiguration.</summary>
    public static string Protect(string key)
    {
        byte[] data = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(key.Trim()), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    /// <summary>Entschlüsselt den abgelegten Blob; <c>null</c>, wenn nicht lesbar.</summary>
    public static string? Unprotect(string? blob)
    {
        if (string.IsNullOrEmpty(blob)) return null;
        try
        {
            byte[] data = ProtectedData.Unprotect(
                Convert.FromBase64String(blob), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>Ein Fehler bei der KI-Anbindung (Schlüssel fehlt, HTTP-Fehler, defekte Antwort).</summary>
public sealed class AiException : Exception
{
    /// <summary>Legt eine Ausnahme mit einer für Anwender lesbaren Meldung an.</summary>
    public AiException(string message) : base(message)
    {
    }
}

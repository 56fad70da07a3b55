namespace Talvovio.Services;

/// <summary>Eine Vorlesestimme; <see cref="Key"/> (Sprachausgabe und Id) wird im Projekt gespeichert.</summary>
public sealed record TtsVoice(string Engine, string Id, string Name, string Details, string Language, long DownloadBytes)
{
    public string Key => Engine + ":" + Id;
}

/// <summary>Eine Piper-Stimme zum Herunterladen.</summary>
public sealed record PiperModel(string Id, string Name, string Details, string Language, string UrlPath, long Bytes);

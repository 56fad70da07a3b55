using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>A language that upload metadata can be written in; shown by its name.</summary>
public sealed record TargetLanguage(string Code, string Name, bool Simple = false)
{
    public override string ToString() => Name;
}

/// <summary>A proposed title, intro and chapter list for an upload.</summary>
public sealed record MetaSuggestion(string Title, string Intro, List<ChapterMark> Chapters);

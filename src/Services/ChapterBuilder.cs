using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>Die Kapitel einer fertigen Aufnahme: die gesetzten Marken oder, ohne Marken, eins je Programm.</summary>
public static class ChapterBuilder
{
    public static List<ChapterMark> Build(List<ChapterMark> marks, List<GuideStep> steps)
    {
        var chapters = marks.OrderBy(m => m.Time).ToList();
        if (chapters.Count == 0)
        {
            // Ein Kapitel je Folge von Schritten im selben Programm.
            foreach (var s in steps.OrderBy(s => s.Time))
                if (!string.IsNullOrWhiteSpace(s.AppName) && s.AppName != chapters.LastOrDefault()?.Title)
                    chapters.Add(new ChapterMark { Time = chapters.Count == 0 ? TimeSpan.Zero : s.Time, Title = s.AppName, IsAuto = true });
        }
        // Eine Marke gleich zu Beginn (wie die erste Überschrift des Drehbuchs) eröffnet die Aufnahme.
        if (chapters.Count > 0 && chapters[0].Time < TimeSpan.FromSeconds(1.5)) chapters[0].Time = TimeSpan.Zero;
        if (chapters.Count == 0 || chapters[0].Time > TimeSpan.Zero)
            chapters.Insert(0, new ChapterMark { Time = TimeSpan.Zero, Title = "Einleitung", IsAuto = true });
        return chapters;
    }
}

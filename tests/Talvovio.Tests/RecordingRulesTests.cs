using Talvovio.Models;
using Talvovio.Native;
using Talvovio.Services;

namespace Talvovio.Tests;

public sealed class RecordingRulesTests
{
    private static TimeSpan S(double s) => TimeSpan.FromSeconds(s);

    [Fact]
    public void MapShiftsTimesBehindCutsAndDropsTimesInsideThem()
    {
        var cuts = new List<TimeRange> { new(S(20), S(25)), new(S(5), S(10)), new(S(10), S(12)) };   // any order, touching
        Assert.Equal(S(4), VideoCutter.Map(S(4), cuts));
        Assert.Null(VideoCutter.Map(S(5), cuts));
        Assert.Null(VideoCutter.Map(S(10), cuts));
        Assert.Null(VideoCutter.Map(S(11.9), cuts));
        Assert.Equal(S(5), VideoCutter.Map(S(12), cuts));
        Assert.Equal(S(11), VideoCutter.Map(S(18), cuts));
        Assert.Equal(S(13), VideoCutter.Map(S(25), cuts));
        Assert.Equal(S(30), VideoCutter.Map(S(30), []));
    }

    [Fact]
    public void ChaptersKeepTheMarksAndOpenWithAnIntroduction()
    {
        var marks = new List<ChapterMark> { new() { Time = S(40), Title = "Speichern" }, new() { Time = S(12), Title = "Anlegen" } };
        var chapters = ChapterBuilder.Build(marks, [new GuideStep { AppName = "Excel" }]);
        Assert.Equal([(0.0, "Einleitung", true), (12.0, "Anlegen", false), (40.0, "Speichern", false)],
            chapters.Select(c => (c.Time.TotalSeconds, c.Title, c.IsAuto)));
        Assert.Same(marks[1], chapters[1]);

        var atZero = ChapterBuilder.Build([new ChapterMark { Time = TimeSpan.Zero, Title = "Los" }], []);
        Assert.Equal("Los", Assert.Single(atZero).Title);

        // the script's first heading fires a moment after the start and opens the recording itself
        var heading = ChapterBuilder.Build([new ChapterMark { Time = S(0.4), Title = "Anmelden" }, new ChapterMark { Time = S(30), Title = "Speichern" }], []);
        Assert.Equal([(0.0, "Anmelden"), (30.0, "Speichern")], heading.Select(c => (c.Time.TotalSeconds, c.Title)));
    }

    [Fact]
    public void WithoutMarksEachProgramRunBecomesAChapter()
    {
        GuideStep Step(double t, string? app) => new() { Time = S(t), AppName = app };
        var chapters = ChapterBuilder.Build([], [Step(8, "Outlook"), Step(3, "Explorer"), Step(9, null), Step(15, "Outlook"), Step(20, "Explorer")]);
        Assert.Equal([(0.0, "Explorer"), (8.0, "Outlook"), (20.0, "Explorer")], chapters.Select(c => (c.Time.TotalSeconds, c.Title)));
        Assert.All(chapters, c => Assert.True(c.IsAuto));

        Assert.Equal([(0.0, "Einleitung")], ChapterBuilder.Build([], []).Select(c => (c.Time.TotalSeconds, c.Title)));
    }

    [Fact]
    public void KeyNamesSpellCombinationsAndTellThemFromTyping()
    {
        Assert.Equal("Strg + Umschalt + S", KeyNames.Combo(new KeyEvent(0x53, true, true, false, false)));
        Assert.Equal("Alt + F4", KeyNames.Combo(new KeyEvent(0x73, false, false, true, false)));
        Assert.Equal("Win + Pfeil links", KeyNames.Combo(new KeyEvent(0x25, false, false, false, true)));
        Assert.Equal("Entf", KeyNames.Combo(new KeyEvent(0x2E, false, false, false, false)));

        Assert.True(KeyNames.IsOverlayWorthy(new KeyEvent(0x43, true, false, false, false)));    // Strg + C
        Assert.True(KeyNames.IsOverlayWorthy(new KeyEvent(0x0D, false, false, false, false)));   // Eingabe
        Assert.True(KeyNames.IsOverlayWorthy(new KeyEvent(0x09, false, true, false, false)));    // Umschalt + Tab
        Assert.False(KeyNames.IsOverlayWorthy(new KeyEvent(0x41, false, false, false, false)));  // a
        Assert.False(KeyNames.IsOverlayWorthy(new KeyEvent(0x41, false, true, false, false)));   // A
    }

    [Fact]
    public void ZoomHotkeyMatchesOnlyTheExactCombination()
    {
        const string hotkey = "Strg + Umschalt + Z";
        Assert.True(ZoomHotkeys.Matches(hotkey, new KeyEvent(0x5A, true, true, false, false)));
        Assert.True(ZoomHotkeys.Matches("strg+umschalt+z", new KeyEvent(0x5A, true, true, false, false)));
        Assert.False(ZoomHotkeys.Matches(hotkey, new KeyEvent(0x5A, true, false, false, false)));   // Umschalt missing
        Assert.False(ZoomHotkeys.Matches(hotkey, new KeyEvent(0x5A, true, true, true, false)));     // Alt extra
        Assert.False(ZoomHotkeys.Matches(hotkey, new KeyEvent(0x59, true, true, false, false)));    // other key
        Assert.False(ZoomHotkeys.Matches(null, new KeyEvent(0x5A, true, true, false, false)));
        Assert.Equal("Aus", ZoomHotkeys.Label(" "));
        Assert.Equal(hotkey, ZoomHotkeys.Label(hotkey));
    }
}

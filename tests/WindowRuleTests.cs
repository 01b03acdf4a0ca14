/*
 * Checks four behaviours through their public results: how an entry's highlight level depends on
 * odds, past class and loss margin; how race titles fall back when a race has no name of its own;
 * how weekend and meeting-window dates are picked; and how many cells the pedigree layout makes
 * and where it puts them.
 */
using JraVanRaceCardViewer.Models;
using JraVanRaceCardViewer.Services;

namespace JraVanRaceCardViewer.Tests;

public class WindowRuleTests
{
    /// <summary>
    /// Every entry built here has exactly one past run, a second-place finish, so each case varies
    /// only the current class, the odds, the past class and the margin.
    /// </summary>
    private static RaceCardEntry Entry(string raceClass, decimal odds, string pastClass, double margin)
        => new() { RaceClassName = raceClass, WinOdds = odds, PastRuns = [new PastPerformance { ClassName = pastClass, FinishPosition = 2, MarginSeconds = margin }] };

    [Fact]
    public void HighlightNeedsACloseLossAtTheSameOrAHigherClass()
    {
        Assert.Equal(1, Entry("2勝クラス", 100.0m, "3勝クラス", 1.0).HighlightLevel);
        // "1000万下" is expected to count as the same level as "2勝クラス", so equal class is enough for
        // a highlight.
        Assert.Equal(2, Entry("2勝クラス", 100.1m, "1000万下", 0.2).HighlightLevel);
        Assert.Equal(0, Entry("2勝クラス", 69.9m, "3勝クラス", 0.2).HighlightLevel);
        Assert.Equal(0, Entry("2勝クラス", 150m, "1勝クラス", 0.2).HighlightLevel);
        Assert.Equal(0, Entry("2勝クラス", 150m, "3勝クラス", 1.1).HighlightLevel);
        Assert.Equal(2, Entry("オープン", 150m, "ＧⅢ", 0.0).HighlightLevel);
        Assert.Equal(0, Entry("ＧⅠ", 150m, "リステッド", 0.0).HighlightLevel);
    }

    [Fact]
    public void RaceTitlesFallBackToAgeAndClass()
    {
        // A race name that is only the race number is treated as no name, so the title becomes age
        // condition plus class.
        var unnamed = new RaceSummary { RaceNumber = 11, RaceName = "11R", AgeCondition = "3歳以上", ClassName = "2勝", CourseType = "芝", Distance = 1600 };
        var named = new RaceSummary { RaceNumber = 11, RaceName = "安田記念", ClassName = "重賞", CourseType = "芝", Distance = 1600 };

        Assert.Equal("3歳以上2勝", unnamed.RaceTitle);
        Assert.Equal("11R 芝1600m 3歳以上2勝", unnamed.RaceSelectText);
        Assert.Equal("11R 芝1600m 安田記念 重賞", named.RaceSelectText);
        Assert.Equal("11R", new RaceSummary { RaceNumber = 11 }.RaceSelectText);
    }

    [Fact]
    public void RaceDateResolverFindsTheWeekends()
    {
        var wednesday = new DateOnly(2024, 6, 5);
        Assert.Equal((new DateOnly(2024, 6, 1), new DateOnly(2024, 6, 2)), RaceDateResolver.GetWeekendOf(wednesday));
        // From Wednesday 5 June the window is 8–9 June. From Saturday 8 June it shrinks to Sunday
        // 9 alone.
        Assert.Equal((new DateOnly(2024, 6, 8), new DateOnly(2024, 6, 9)), RaceDateResolver.GetLatestMeetingWindow(wednesday));
        Assert.Equal((new DateOnly(2024, 6, 9), new DateOnly(2024, 6, 9)), RaceDateResolver.GetLatestMeetingWindow(new DateOnly(2024, 6, 8)));
        // Both ends are included, so 5 to 7 June gives 3 dates.
        Assert.Equal(3, RaceDateResolver.EachDate(wednesday, wednesday.AddDays(2)).Count());
        Assert.Empty(RaceDateResolver.EachDate(wednesday, wednesday.AddDays(-1)));
    }

    [Fact]
    public void PedigreeLayoutGivesEveryAncestorItsRows()
    {
        var five = PedigreeLayout.Build(false);
        // Five generations give 2+4+8+16+32 = 62 cells. A first-generation cell spans 16 of 32
        // rows.
        Assert.Equal(62, five.Count);
        Assert.Equal(new PedigreeLayout.Cell("P", 0, 0, 16), five[0]);
        Assert.Equal(new PedigreeLayout.Cell("M", 0, 16, 16), five[1]);
        Assert.Equal(new PedigreeLayout.Cell("MMMMM", 4, 31, 1), five[^1]);

        var nine = PedigreeLayout.Build(true);
        // The expected total is 254 cells plus 3×128 more, and the header count must equal the
        // highest column plus one.
        Assert.Equal(254 + 3 * 128, nine.Count);
        Assert.Equal(new PedigreeLayout.Cell("MMMMMMMMP", 9, 127, 1), nine[^1]);
        Assert.Equal(PedigreeLayout.Headers(true).Count, nine.Max(x => x.Column) + 1);
    }
}

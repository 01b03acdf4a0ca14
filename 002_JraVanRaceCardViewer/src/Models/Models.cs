/*
 * Models for a race card display: RaceCardEntry holds one horse's entry data plus values set from
 * outside (scores, marks, tooltips, highlight thresholds), and RaceSummary holds one race's header
 * data. Nearly every computed property is worked out again on each read from the settable fields,
 * so a new value shows on the next read. The richest logic is the odds highlight, which combines
 * WinOdds, the green and yellow thresholds, RaceClassName and PastRuns. It only lights up when a
 * past run had a close loss in a class ranked at least as high as today's, using a keyword rank
 * taken from normalized class text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JraVanRaceCardViewer.Models;

/// <summary>
/// One horse's row on the race card, with display-ready text, color strings and flags built from
/// its raw and score fields.
/// </summary>
public sealed class RaceCardEntry
{
    public string RaceKey { get; init; } = "";
    public string HorseId { get; init; } = "";
    public string HorseName { get; init; } = "";

    public int GateNumber { get; init; }
    public int HorseNumber { get; init; }
    /// <summary>
    /// Zero or negative numbers give empty text, so an unset default of 0 shows as a blank cell.
    /// </summary>
    public string GateNumberText => GateNumber <= 0 ? "" : GateNumber.ToString();
    public string HorseNumberText => HorseNumber <= 0 ? "" : HorseNumber.ToString();

    /// <summary>
    /// Gives a color string for gates 1 to 8; any other value, including the unset 0, gives
    /// "Transparent".
    /// </summary>
    public string GateBackground => GateNumber switch
    {
        1 => "#FFFFFF",
        2 => "#202020",
        3 => "#D71920",
        4 => "#1F5AA6",
        5 => "#FFE45C",
        6 => "#25964B",
        7 => "#F58220",
        8 => "#F4A3C4",
        _ => "Transparent"
    };
    /// <summary>
    /// The pattern "and" binds tighter than "or", so this reads as (2 to 4) or 6: gates 2, 3, 4 and
    /// 6 get "#FFFFFF", every other value gets "#000000".
    /// </summary>
    public string GateForeground => GateNumber is >= 2 and <= 4 or 6 ? "#FFFFFF" : "#000000";

    /// <summary>馬名のツールチップに優先して表示する文字列。</summary>
    public string PopupTagToolTip { get; set; } = "";

    // より詳しい参加馬情報
    public string StableName { get; init; } = "";
    public string TrainerName { get; init; } = "";
    public string JockeyName { get; init; } = "";
    public string Sex { get; init; } = "";
    public int Age { get; init; }
    public decimal CarriedWeight { get; init; }

    // 血統
    public string SireName { get; set; } = "";
    public string DamSireName { get; set; } = "";
    public string DamDamSireName { get; set; } = "";
    public string SireCheckBackground { get; set; } = "Transparent";
    public string SireCheckForeground { get; set; } = "#000000";
    public string SireCheckToolTip { get; set; } = "";
    public string DamSireCheckBackground { get; set; } = "Transparent";
    public string DamSireCheckForeground { get; set; } = "#000000";
    public string DamSireCheckToolTip { get; set; } = "";
    public string DamDamSireCheckBackground { get; set; } = "Transparent";
    public string DamDamSireCheckForeground { get; set; } = "#000000";
    public string DamDamSireCheckToolTip { get; set; } = "";

    public string RaceClassName { get; set; } = "";

    // オッズ強調の基準
    public decimal OddsHighlightThreshold { get; set; } = 100;
    /// <summary>
    /// HighlightLevel reads these two thresholds. With the defaults 70/100, odds of 85 or exactly
    /// 100 give level 1, 100.1 gives level 2, and 60 gives 0.
    /// </summary>
    public decimal OddsHighlightGreenThreshold { get; set; } = 70;
    public decimal OddsHighlightYellowThreshold { get; set; } = 100;
    public decimal? WinOdds { get; set; }
    public int? FinishPosition { get; init; }
    public int? Popularity { get; init; }
    public bool Blinker { get; init; }
    public double? MarginSeconds { get; init; }
    public bool HasResult => FinishPosition is not null;
    public string FinishText => FinishPosition is null ? "" : $"{FinishPosition}着";
    public string PopularityText => Popularity is null ? "" : $"{Popularity}人気";
    public string FinishBackground => FinishPosition switch
    {
        1 => "#FFF4C2",
        2 => "#E6E6E6",
        3 => "#F0DCC8",
        _ => "Transparent"
    };
    /// <summary>
    /// The three-section format gives zero its own "0.0" section; for example 1.2 shows "1.2", -0.5
    /// shows "-0.5" and null shows "".
    /// </summary>
    public string MarginText => MarginSeconds is null ? "" : MarginSeconds.Value.ToString("0.0;-0.0;0.0");

    // スコア
    public decimal TotalScore { get; set; }
    public bool Scored { get; set; }
    public string ScoreSummary { get; set; } = "";
    public string ScoreToolTip { get; set; } = "";
    public bool HasScoreToolTip => ScoreToolTip.Length > 0;
    /// <summary>
    /// The format forces a plus sign on positive values: 2.3 shows "+2.3", -1 shows "-1.0", 0 shows
    /// "0.0", and the text is blank while Scored is false.
    /// </summary>
    public string ScoreText => Scored ? TotalScore.ToString("+0.0;-0.0;0.0") : "";
    // スコアの方向と大きさに応じた背景色
    public string ScoreBackground => !Scored || TotalScore == 0m ? "Transparent"
        : TotalScore is <= -3.0m ? "#9FC5E8"   // -3.0 以下
        : TotalScore is <= -1.5m ? "#CFE2F3"   // -1.5 以下
        : TotalScore is > 0m and < 1.5m ? "#FFF7E6" // プラスが小さい
        : TotalScore is >= 3.0m ? "#F6B26B"    // +3.0 以上
        : TotalScore is >= 1.5m ? "#FCE5CD"    // +1.5 以上
        : "#EAF3FB";                      // マイナスが小さい
    public decimal PeriodScore { get; set; }
    public bool HasPeriod { get; set; }
    public string PeriodSummary { get; set; } = "";
    public string PeriodText => HasPeriod ? PeriodScore.ToString("+0.0;-0.0;0.0") : "";

    // 主軸モデルの数値
    public decimal? PrimaryScore { get; set; }
    public string PrimaryMark { get; set; } = "";
    /// <summary>
    /// The score is printed with one decimal inside the label, for example 12.34 gives "主軸モデル
    /// 12.3…".
    /// </summary>
    public string PrimaryToolTip => PrimaryScore is null
        ? ""
        : $"主軸モデル {PrimaryScore.Value:0.0}（適性の点とは別。足さない）";
    public bool HasPrimaryToolTip => PrimaryScore is not null;

    // 脚質（推定位置）
    public double? StyleValue { get; set; }
    public string StyleText { get; set; } = "";
    public string StyleToolTip { get; set; } = "";
    public bool HasStyleToolTip => StyleToolTip.Length > 0;

    // 過去走
    public List<PastPerformance> PastRuns { get; init; } = [];
    /// <summary>
    /// Past1 to Past5 show the ShortText of the first five PastRuns through GetPast, and show an
    /// empty string when the horse has fewer runs.
    /// </summary>
    public string Past1 => GetPast(0);
    public string Past2 => GetPast(1);
    public string Past3 => GetPast(2);
    public string Past4 => GetPast(3);
    public string Past5 => GetPast(4);
    public List<PastPerformance> PriorRuns { get; init; } = [];
    public double? NigeProbability { get; set; }

    // 注意馬
    public string AttentionText { get; set; } = "";
    public string AttentionToolTip { get; set; } = "";
    public bool HasAttention => AttentionText.Length > 0;

    // 適性
    public decimal AptitudeScore { get; set; }
    public bool HasAptitude { get; set; }
    public string AptitudeScoreText => HasAptitude ? AptitudeScore.ToString("+0.0;-0.0;0.0") : "";
    /// <summary>
    /// Example mapping: 3.0 gives 3, 2.0 gives 2, 0.5 gives 1, exactly -1.5 gives -2 because that
    /// test is &lt;=, -1.0 gives -1, and 0 or an unset aptitude gives 0.
    /// </summary>
    public int AptitudeLevel => !HasAptitude ? 0
        : AptitudeScore >= 3.0m ? 3
        : AptitudeScore >= 1.5m ? 2
        : AptitudeScore > 0m ? 1
        : AptitudeScore <= -1.5m ? -2
        : AptitudeScore < 0m ? -1
        : 0;
    public string AptitudeSummary { get; set; } = "";
    public string AptitudeToolTip { get; set; } = "";
    /// <summary>
    /// MemoCount is declared further down. A count of zero or less keeps the plain header.
    /// </summary>
    public string MemoMenuHeader => MemoCount <= 0 ? "メモを開く" : $"メモを開く ({MemoCount}件)";
    /// <summary>
    /// A non-blank PopupTagToolTip always wins. Otherwise, with memos, the tooltip is the horse
    /// name and the memo count on two lines, and with no memos it is empty, which turns
    /// HasHorseNameToolTip off.
    /// </summary>
    public string HorseNameToolTip =>
        !string.IsNullOrWhiteSpace(PopupTagToolTip)
            ? PopupTagToolTip
            : MemoCount <= 0
                ? ""
                : $"{HorseName}\nメモ: {MemoCount}件";
    public bool HasHorseNameToolTip => !string.IsNullOrWhiteSpace(HorseNameToolTip);
    public int MemoCount { get; set; }

    public int PopupTagCount { get; set; }
    public bool HasPopupTags => PopupTagCount > 0;

    public string PopupTagIndicator => HasPopupTags ? "[T]" : "";
    /// <summary>
    /// This is gated on Scored alone, so an unset PeriodScore simply adds 0 to GrandScore.
    /// </summary>
    public string GrandScoreText => Scored ? GrandScore.ToString("+0.0;-0.0;0.0") : "";
    /// <summary>
    /// Uses the same bands as ScoreBackground but applied to GrandScore. For example TotalScore 1.0
    /// plus PeriodScore 0.8 gives 1.8, which lands in the +1.5 band.
    /// </summary>
    public string GrandBackground => !Scored || GrandScore == 0m ? "Transparent"
        : GrandScore is <= -3.0m ? "#9FC5E8"
        : GrandScore is <= -1.5m ? "#CFE2F3"
        : GrandScore is > 0m and < 1.5m ? "#FFF7E6"
        : GrandScore is >= 3.0m ? "#F6B26B"
        : GrandScore is >= 1.5m ? "#FCE5CD"
        : "#EAF3FB";

    // 条件別成績
    public decimal? BabaScore { get; set; }
    public decimal? CourseScore { get; set; }
    public decimal? GrowthScore { get; set; }
    public decimal? PrevScore { get; set; }
    /// <summary>
    /// These go through FormatScore, so a null score shows as empty text rather than "0.0".
    /// </summary>
    public string BabaScoreText => FormatScore(BabaScore);
    public string CourseScoreText => FormatScore(CourseScore);
    public string GrowthScoreText => FormatScore(GrowthScore);
    public string PrevScoreText => FormatScore(PrevScore);
    public string BabaToolTip { get; set; } = "";
    public string CourseToolTip { get; set; } = "";
    public string GrowthToolTip { get; set; } = "";
    public string PrevToolTip { get; set; } = "";
    public bool HasBabaToolTip => BabaToolTip.Length > 0;
    public bool HasCourseToolTip => CourseToolTip.Length > 0;
    public bool HasGrowthToolTip => GrowthToolTip.Length > 0;
    public bool HasPrevToolTip => PrevToolTip.Length > 0;

    public bool HasViewPoints => ViewPoints > 0;

    public int ViewScore { get; set; }
    public string ViewText { get; set; } = "";
    public string ViewToolTip { get; set; } = "";
    public bool HasViewToolTip => ViewToolTip.Length > 0;
    public int ViewPoints { get; set; }

    /// <summary>
    /// The sum is worked out on every read, so changing either part updates GrandScoreText and
    /// GrandBackground.
    /// </summary>
    public decimal GrandScore => TotalScore + PeriodScore;
    private static string FormatScore(decimal? v) => v is null ? "" : v.Value.ToString("+0.0;-0.0;0.0");
    // 同クラス以上での接戦負けがあるか
    public bool HasCloseLossAtSameOrHigherClass => HasQualifiedPastRun();
    /// <summary>
    /// Both odds and a qualifying past run are needed. The yellow test comes first, so odds above
    /// the yellow threshold return 2 before the green test is reached.
    /// </summary>
    public int HighlightLevel
    {
        get
        {
            if (WinOdds is null || !HasCloseLossAtSameOrHigherClass)
                return 0;
            if (WinOdds.Value > OddsHighlightYellowThreshold) return 2;
            if (WinOdds.Value >= OddsHighlightGreenThreshold) return 1;
            return 0;
        }
    }
    public bool IsGreenHighlight => HighlightLevel == 1;
    public bool IsYellowHighlight => HighlightLevel == 2;
    public bool IsHighlightCandidate => HighlightLevel > 0;

    /// <summary>
    /// Guards against short lists so that Past1 to Past5 can bind safely to any number of runs.
    /// </summary>
    private string GetPast(int index)
    {
        if (PastRuns.Count <= index) return "";
        return PastRuns[index].ShortText;
    }

    /// <summary>
    /// A current class with rank 0 (blank or unrecognized) disables the check. Otherwise a past run
    /// counts when its IsCloseLossWithin(1.0) holds and its class rank is at least today's. For
    /// example, with today at 2勝 (30), a close loss at 3勝 (40) qualifies but one at 1勝 (20) does
    /// not.
    /// </summary>
    private bool HasQualifiedPastRun()
    {
        var currentRank = ClassRank(RaceClassName);
        if (currentRank <= 0) return false;

        return PastRuns.Any(x =>
            x.IsCloseLossWithin(1.0) &&
            ClassRank(x.ClassName) >= currentRank);
    }
    /// <summary>
    /// クラス比較は厳密序列を狙わず、「重賞 >= OP・L >= 3勝 >= 2勝 >= 1勝 >= 未勝利」という
    /// 実務上の判定軸を優先する。
    /// </summary>
    private static int ClassRank(string className)
    {
        // A blank name ranks 0, which HasQualifiedPastRun reads as "cannot compare".
        if (string.IsNullOrWhiteSpace(className)) return 0;

        // Normalizing first lets full-width or differently cased input match the ASCII keywords
        // below.
        var text = NormalizeClassText(className);

        // The first matching group wins, so a name holding several keywords gets the highest rank
        // tested. "GI" also matches inside "GII" and "GIII", which is harmless because they all
        // share rank 60.
        if (text.Contains("重賞", StringComparison.Ordinal)
            || text.Contains("G1", StringComparison.Ordinal)
            || text.Contains("GI", StringComparison.Ordinal)
            || text.Contains("G2", StringComparison.Ordinal)
            || text.Contains("GII", StringComparison.Ordinal)
            || text.Contains("G3", StringComparison.Ordinal)
            || text.Contains("GIII", StringComparison.Ordinal))
        {
            return 60;
        }

        // The dot in "L･OP" is the same form NormalizeClassText produces. The EndsWith test
        // catches names that end in a bare "OP" without the other keywords.
        if (text.Contains("L･OP", StringComparison.Ordinal)
            || text.Contains("LOP", StringComparison.Ordinal)
            || text.Contains("LISTED", StringComparison.Ordinal)
            || text.Contains("リステッド", StringComparison.Ordinal)
            || text.Contains("オープン", StringComparison.Ordinal)
            || text.Contains("OPEN", StringComparison.Ordinal)
            || text.EndsWith("OP", StringComparison.Ordinal))
        {
            return 50;
        }

        // Either label maps to the same rank.
        if (text.Contains("3勝", StringComparison.Ordinal)
            || text.Contains("1600万", StringComparison.Ordinal))
        {
            return 40;
        }

        if (text.Contains("2勝", StringComparison.Ordinal)
            || text.Contains("1000万", StringComparison.Ordinal))
        {
            return 30;
        }

        if (text.Contains("1勝", StringComparison.Ordinal)
            || text.Contains("500万", StringComparison.Ordinal))
        {
            return 20;
        }

        if (text.Contains("未勝利", StringComparison.Ordinal)
            || text.Contains("新馬", StringComparison.Ordinal))
        {
            return 10;
        }

        // Unrecognized text ranks 0. A past run with such a class can never qualify, because any
        // recognized current class ranks at least 10.
        return 0;
    }

    /// <summary>
    /// NFKC folds full-width letters and digits to ASCII and expands compatibility numerals, for
    /// example "Ｇ１" becomes "G1" and "GⅢ" becomes "GIII". Uppercasing lets "Open" match "OPEN",
    /// both kinds of space are removed, and the middle dot is mapped to the half-width form used in
    /// the keyword list.
    /// </summary>
    private static string NormalizeClassText(string className)
    {
        return className
            .Normalize(System.Text.NormalizationForm.FormKC)
            .ToUpperInvariant()
            .Replace(" ", "", StringComparison.Ordinal)
            .Replace("　", "", StringComparison.Ordinal)
            .Replace("・", "･", StringComparison.Ordinal);
    }
}
/// <summary>
/// Header data for one race, with the title, track condition and selection-list text built from it.
/// </summary>
public sealed class RaceSummary
{
    public string RaceKey { get; init; } = "";
    public DateOnly RaceDate { get; init; }
    public string TrackName { get; init; } = "";
    public int RaceNumber { get; init; }
    public int Distance { get; init; }
    public int Starters { get; init; }

    public string RaceName { get; init; } = "";
    public string CourseType { get; init; } = "";
    public string ClassName { get; init; } = "";
    public string AgeCondition { get; init; } = "";
    public string TurfCondition { get; init; } = "";
    public string DirtCondition { get; init; } = "";

    public int TrackTypeCode { get; init; }

    /// <summary>
    /// Chooses the condition that matches the course type; any other type uses the turf condition
    /// unless it is empty.
    /// </summary>
    public string TrackCondition => CourseType switch
    {
        "ダ" => DirtCondition,
        "芝" => TurfCondition,
        _ => TurfCondition.Length <= 0 ? DirtCondition : TurfCondition
    };

    /// <summary>
    /// A name that is blank or only the "5R"-style placeholder falls back to age condition plus
    /// class. For example RaceNumber 5, RaceName "5R", AgeCondition "3歳" and ClassName "未勝利" give
    /// "3歳未勝利". If that is also blank, the trimmed name is returned as-is.
    /// </summary>
    public string RaceTitle
    {
        get
        {
            var name = RaceName.Trim();
            if (name.Length > 0 && name != $"{RaceNumber}R")
                return name;

            var fallback = $"{AgeCondition}{ClassName}".Trim();
            return fallback.Length > 0 ? fallback : name;
        }
    }

    /// <summary>
    /// Trim only removes the outer spaces, so empty middle fields leave double spaces inside the
    /// string.
    /// </summary>
    public string DisplayName =>
        $"{RaceDate:yyyy/MM/dd} {TrackName}{RaceNumber}R {RaceName} {CourseType}{Distance}m {ClassName}"
        .Trim();

    /// <summary>
    /// Example: 11, "芝", 2000, "X記念", "G1" gives "11R 芝2000m X記念 G1". Without a real name, the
    /// RaceTitle fallback already holds the class, so the class is left out, and a leftover "11R"
    /// title is cleared to avoid "11R 11R".
    /// </summary>
    public string RaceSelectText
    {
        get
        {
            var course = string.IsNullOrWhiteSpace(CourseType) || Distance <= 0
                ? ""
                : $"{CourseType}{Distance}m";
            var rawName = RaceName.Trim();
            var hasName = rawName.Length > 0 && rawName != $"{RaceNumber}R";
            var name = hasName ? rawName : RaceTitle;
            if (name == $"{RaceNumber}R")
                name = "";

            var parts = new[] { $"{RaceNumber}R", course, name, hasName ? ClassName : "" };
            return string.Join(" ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }
}

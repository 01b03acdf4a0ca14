/*
 * Loads course-aptitude rules from CSV files whose names carry the venue and surface, keeps them
 * in memory for lookup, and writes one venue-and-surface file back on request. Load walks the file
 * list from RulePaths, splits each line with SplitCsv, converts it with TryParse and the column
 * parsers, and then replaces the rule list, file count, error list and signature together.
 * ReloadIfChanged compares a fresh Signature with the one stored by the last Load, so it reloads
 * only when a file was added, removed, touched or resized. Save rebuilds a file in the same column
 * order TryParse reads and calls Load, so later lookups see the new rules at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using JraVanRaceCardViewer.Models;

namespace JraVanRaceCardViewer.Services;

/// <summary>
/// 会場 × コース種別ごとの適性ルールCSVを読み込んで保持する、アプリ内の定義台帳。
///
/// ■ どこに置くか
///   指定フォルダの **直下** にある *.csv と、その下の「期間限定」フォルダにある *.csv だけを読み込みます。
///   ほかの配下フォルダは読みません。
///
/// ■ 1ファイル = 会場 × コース種別
///   ファイル名は「会場_コース種別.csv」（例: 中山_芝.csv）。会場もコース種別も
///   中身では持ちません（ファイル名が源）。会場やコース種別に「すべて」と書くと
///   その条件を無視します。
/// </summary>
public sealed class CourseAptitudeCatalog
{
    /// <summary>
    /// Wildcard word: as a venue, surface, distance, age or list value it means no condition, and
    /// Find treats a rule venue or surface equal to it as matching anything.
    /// </summary>
    private const string Any = "すべて";

    private readonly string _directory;
    private readonly Action<string> _log;

    /// <summary>期間限定のルール（開始日か終了日のある行）だけを置くサブフォルダ名。</summary>
    public const string PeriodFolderName = "期間限定";

    /// <summary>距離として受け付ける範囲（打ち間違いを防ぐため）。</summary>
    private const int MinPlausibleDistance = 800;
    private const int MaxPlausibleDistance = 4600;

    /// <summary>年齢として受け付ける範囲。</summary>
    private const int MinPlausibleAge = 2;
    private const int MaxPlausibleAge = 15;

    private static readonly string[] SurfaceNames = { "芝", "ダート", "障害", "すべて" };

    /// <summary>
    /// Replaced by a new list on each Load, never changed in place, so a list obtained earlier
    /// through All keeps the rules from that earlier load.
    /// </summary>
    private List<CourseAptitudeRule> _rules = new();
    /// <summary>
    /// Starts empty, so the first ReloadIfChanged call loads whenever at least one rule file
    /// exists; an empty or missing folder also gives an empty signature and so matches it.
    /// </summary>
    private string _loadedSignature = "";

    /// <summary>読み込んだ定義ファイルを解釈できなかった行の理由（先頭20件は履歴にも流す）。</summary>
    public IReadOnlyList<string> Errors { get; private set; } = Array.Empty<string>();

    /// <param name="directory">適性ルールCSVがあるフォルダ。</param>
    /// <param name="log">読み込みの要約・未解釈行をここへ流します（シーンの履歴に並ぶ）。</param>
    public CourseAptitudeCatalog(string directory, Action<string>? log = null)
    {
        _directory = directory;
        // A null log becomes a no-op delegate, so Load can call _log without checking for null.
        _log = log ?? (_ => { });
    }

    /// <summary>読み込むフォルダ。</summary>
    public string Directory => _directory;
    public int RuleCount => _rules.Count;

    /// <summary>期間限定（開始日か終了日のある）ルールの数。</summary>
    public int PeriodRuleCount => _rules.Count(x => x.IsPeriodLimited);
    /// <summary>
    /// Counts only files whose name passed the venue and surface check, even if none of their lines
    /// became rules.
    /// </summary>
    public int FileCount { get; private set; }

    /// <summary>読み込んだルールをまとめて取り出す。</summary>
    public IReadOnlyList<CourseAptitudeRule> All => _rules;

    /// <summary>
    /// 会場・コース種別・距離に当てはまるルールを返す。会場やコース種別が「すべて」のルールも含む。
    /// </summary>
    public IReadOnlyList<CourseAptitudeRule> Find(string venue, string surface, int distance)
    {
        // Rule venues come from trimmed file names and surfaces are normalized in Load, so both
        // inputs go through the same steps before the ordinal comparison; a blank or unknown
        // surface normalizes to 芝.
        var v = venue.Trim();
        var s = NormalizeSurface(surface);
        return _rules.Where(r =>
            (r.Venue == Any || r.Venue == v) &&
            (r.Surface == Any || r.Surface == s) &&
            r.MatchesDistance(distance)).ToList();
    }

    /// <summary>
    /// その会場・コース種別のファイルに書かれたルールを、距離・血の順で返す（「すべて」のルールは含めない）。
    /// </summary>
    public IReadOnlyList<CourseAptitudeRule> AllFor(string venue, string surface)
    {
        var v = venue.Trim();
        var s = NormalizeSurface(surface);
        // Only exact venue and surface matches, so rules from a すべて file are left out; DistanceMin
        // 0 means no lower bound, so those rules sort first.
        return
            _rules.Where(r => r.Venue == v && r.Surface == s)
            .OrderBy(r => r.DistanceMin)
            .ThenBy(r => r.Blood, StringComparer.Ordinal)
            .ToList();
    }

    public bool ReloadIfChanged()
    {
        // Building the signature lists the files and reads their metadata, but it opens no file
        // contents, so calling this often costs far less than Load.
        var sig = Signature();
        if (sig == _loadedSignature)
        {
            return false;
        }
        Load();
        return true;
    }

    /// <summary>直下の *.csv に、期間限定フォルダの *.csv を足したもの（パス順）。</summary>
    private IEnumerable<string> RulePaths()
    {
        // A missing folder gives no paths rather than an exception, so Signature and Load both see
        // an empty set.
        if (!System.IO.Directory.Exists(_directory))
        {
            return Enumerable.Empty<string>();
        }

        var periodic = Path.Combine(_directory, PeriodFolderName);
        // Only the two folders' top levels are searched; sorting by full ordinal path makes the
        // signature string stable from one call to the next, whatever order the file system
        // returns.
        return System.IO.Directory.EnumerateFiles(_directory, "*.csv")
            .Concat(System.IO.Directory.Exists(periodic)
                ? System.IO.Directory.EnumerateFiles(periodic, "*.csv")
                : Enumerable.Empty<string>())
            .OrderBy(x => x, StringComparer.Ordinal);
    }

    /// <summary>
    /// One line per file of path, last-write ticks and length; editing, adding, removing or
    /// resizing any rule file changes the string.
    /// </summary>
    private string Signature()
    {
        var sb = new StringBuilder();
        foreach (var path in RulePaths())
        {
            try
            {
                var info = new FileInfo(path);
                // A file that vanishes or becomes unreadable between listing and FileInfo still
                // leaves a marker line, so its presence is still reflected in the signature.
                sb.Append(path).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append('|').Append(info.Length).Append('\n');
            }
            catch (IOException)
            {
                // 情報を取れないファイルは印だけ残す。
                sb.Append(path).Append("|?\n");
            }
        }
        return sb.ToString();
    }

    /// <summary>直下と期間限定フォルダの *.csv をすべて読み込む。</summary>
    public void Load()
    {
        var rules = new List<CourseAptitudeRule>();
        var errors = new List<string>();
        var files = 0;
        // Taken before the files are read, so an edit made during loading leaves the stored
        // signature older than the files and the next ReloadIfChanged loads again.
        var signature = Signature();

        // Even with no folder the state is reset to empty and the signature stored, so stale rules
        // from an earlier load do not survive.
        if (!System.IO.Directory.Exists(_directory))
        {
            _log($"適性定義フォルダがありません: {_directory}");
            _rules = rules;
            FileCount = files;
            Errors = errors;
            _loadedSignature = signature;
            return;
        }

        // ToList fixes the file set before the loop, so files appearing while lines are being read
        // are not picked up partway.
        foreach (var path in RulePaths().ToList())
        {
            var stem = Path.GetFileNameWithoutExtension(path);
            // 「中山_芝」「阪神_ダート」というファイル名が、会場とコース種別の唯一の置き場所。
            var underscore = stem.LastIndexOf('_');
            // LastIndexOf lets a venue contain underscores; an underscore at position 0 or none at
            // all means no venue, e.g. _芝.csv or 中山芝.csv is rejected.
            if (underscore <= 0)
            {
                errors.Add($"{Path.GetFileName(path)}: ファイル名は「会場_コース種別.csv」の形にしてください");
                continue;
            }
            // True only when the file's own folder is named 期間限定, which within RulePaths means the
            // subfolder.
            var periodic = string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), PeriodFolderName, StringComparison.Ordinal);

            var venue = stem[..underscore].Trim();
            var surfaceWord = stem[(underscore + 1)..];
            // File names must use the full words from SurfaceNames; short forms such as 中山_ダ.csv
            // are rejected here even though NormalizeSurface would accept ダ.
            if (!SurfaceNames.Contains(surfaceWord, StringComparer.Ordinal))
            {
                errors.Add($"{Path.GetFileName(path)}: コース種別は 芝 / ダート / 障害 / すべて のいずれかです");
                continue;
            }
            var surface = NormalizeSurface(surfaceWord);

            files++;
            var lineNo = 0;
            foreach (var raw in File.ReadLines(path, Encoding.UTF8))
            {
                lineNo++;
                // The BOM is stripped because Save writes UTF-8 with a BOM; lines starting with 距離
                // are skipped as the header row Save writes.
                var line = raw.TrimStart('\uFEFF').Trim();
                if (line.Length == 0 || line.StartsWith('#') ||
                    line.StartsWith("距離", StringComparison.Ordinal))
                {
                    continue;
                }
                // Line numbers count every physical line, including skipped comments and blanks,
                // so they match the line number shown in an editor.
                var parsed = TryParse(SplitCsv(line), venue, surface, Path.GetFileName(path), lineNo, errors);
                if (parsed != null)
                {
                    // Rows in the 期間限定 folder must carry a start or end date; a date that fails
                    // ParseDate becomes null, so such a row is rejected here too.
                    if (periodic && !parsed.IsPeriodLimited) { errors.Add($"{PeriodFolderName}/{Path.GetFileName(path)}:{lineNo} " + "期間限定フォルダの行には開始日か終了日が要ります"); continue; }
                    rules.Add(parsed);
                }
            }
        }

        // All four pieces of state are assigned together only after every file is read, so a
        // reader never sees rules from one load with errors from another.
        _rules = rules;
        FileCount = files;
        Errors = errors;
        _loadedSignature = signature;
        _log($"適性定義: {files}ファイル / {rules.Count}ルール" +
             (errors.Count > 0 ? $" / 読めなかった行 {errors.Count}" : ""));
        // Only the first 20 errors go to the log, while Errors keeps them all.
        foreach (var e in errors.Take(20))
        {
            _log($"  {e}");
        }
    }

    /// <summary>
    /// 1行を <see cref="CourseAptitudeRule"/> に変換する。解釈できない行には
    /// 理由を添えて null を返す（履歴に並び、ファイルを開いて直す手がかりになります）。
    /// </summary>
    private static CourseAptitudeRule? TryParse(
        IReadOnlyList<string> c, string venue, string surface, string file, int lineNo, List<string> errors)
    {
        // 距離・血・点は必須。ほかは空でよく、空なら条件を付けない。
        // 会場・コース種別は行には書かない（ファイル名から来る）。SplitCsv が11列まで空で補うので、
        // それより後ろの列は件数を見てから読む。
        var (distMin, distMax, distOk) = ParseDistance(c[0].Trim());
        // Column order follows the header Save writes: 0 distance, 1 blood, 2 position, 3
        // generation, 4 count, 5 both sides, 6 score, 7 note, 8 going, 9 sex, 10 age, 11 extra
        // conditions, 12 class, 13 start, 14 end, 15 previous race.
        if (!distOk)
        {
            errors.Add($"{file} {lineNo}行目: 距離「{c[0]}」が解釈できません。" +
                "書き方は 1400 / 2200以上 / 1600以下 / 1200-1600 / すべて。" +
                $"数値は{MinPlausibleDistance}〜{MaxPlausibleDistance}の範囲で、範囲指定は小さい方を先に書いてください" +
                "（1800-200 のような打ち間違いを防ぐため、降順は受け付けません）");
            return null;
        }

        var blood = c[1].Trim();
        if (blood.Length == 0)
        {
            errors.Add($"{file} {lineNo}行目: 血が空です");
            return null;
        }
        var (position, path) = ParsePosition(c[2].Trim());
        if (position == null)
        {
            errors.Add($"{file} {lineNo}行目: 位置「{c[2]}」が解釈できません" +
                "（父 / 母父 / 父系 / 母父系 / 父方 / 母方 / どこでも / クロス / 母母父 等）");
            return null;
        }

        // 「代」は 5 か 9。空や解釈できない値なら5代見る。
        var scope = 5;
        // Any other value, e.g. 7 or text, falls back to 5 silently instead of rejecting the line.
        if (c[3].Trim().Length > 0 && int.TryParse(c[3].Trim(), out var generation) &&
            (generation == 5 || generation == 9))
        {
            scope = generation;
        }
        // Values below 2 or unparsable fall back to 2 without an error.
        var minCount = 2;
        if (c[4].Trim().Length > 0 && int.TryParse(c[4].Trim(), out var n) && n >= 2)
        {
            minCount = n;
        }
        // Lowercasing means TRUE and Yes are also accepted; anything else, including blank, is
        // false.
        var bothSides = c[5].Trim().ToLowerInvariant() is "true" or "1" or "yes" or "○";

        // Invariant culture with NumberStyles.Number accepts a leading sign, so +3 and -1.5 parse;
        // zero is rejected as a rule that would add nothing.
        if (!decimal.TryParse(c[6].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var score) || score == 0)
        {
            errors.Add($"{file} {lineNo}行目: 点は0以外の数値にしてください（{c[6]}）");
            return null;
        }
        var branchErrors = new List<string>();
        // Branch errors are reported but do not reject the line; the rule still loads with
        // whatever AptitudeBranch.Parse returned.
        var branches = AptitudeBranch.Parse(c.Count > 11 ? c[11] : "", branchErrors);
        foreach (var branchError in branchErrors)
        {
            errors.Add($"{file} {lineNo}行目: {branchError}");
        }
        // 年齢（10列目）。範囲外や降順は打ち間違いとして弾く。
        var (ageMin, ageMax, ageOk) = ParseAge(c.Count > 10 ? c[10].Trim() : "");
        // SplitCsv pads to 11 fields, so c[10] exists here even when the line had fewer columns.
        if (!ageOk)
        {
            errors.Add($"{file} {lineNo}行目: 年齢「{c[10]}」が解釈できません。" +
                $"書き方は 3歳以上 / 2歳 / 3-5 など。数値は{MinPlausibleAge}〜{MaxPlausibleAge}で、" +
                "範囲は小さい方を先に書いてください");
            return null;
        }

        // Unknown previous-race words reject the whole line, unlike unparsable dates, which
        // silently become null.
        var prevChange = SplitList(c.Count > 15 ? c[15] : "");
        var unknownPrevChange = prevChange.Where(x => !CourseAptitudeRule.PrevChangeWords.Contains(x)).ToList();
        if (unknownPrevChange.Count > 0)
        {
            errors.Add($"{file} {lineNo}行目: 前走「{string.Join("/", unknownPrevChange)}」が解釈できません。書き方は 障→ダ / 芝→ダ / 延長 / 短縮");
            return null;
        }

        // Venue and surface come from the file name, not the row; SourceFile and SourceLine keep
        // the origin for error messages.
        return new CourseAptitudeRule
        {
            Venue = venue, Surface = surface,
            DistanceMin = distMin, DistanceMax = distMax,
            Branches = branches,
            // 馬場の「道悪」「渋」などは、ここで実際の馬場状態に広げる
            Baba = SplitList(c.Count > 8 ? c[8] : "", ExpandBaba),
            Sex = SplitList(c.Count > 9 ? c[9] : ""),
            Classes = SplitList(c.Count > 12 ? c[12] : ""),
            ValidFrom = c.Count > 13 ? ParseDate(c[13]) : null,
            ValidTo = c.Count > 14 ? ParseDate(c[14]) : null,
            PrevChange = prevChange,
            AgeMin = ageMin, AgeMax = ageMax,
            Blood = blood, Position = position.Value, ExactPath = path, Scope = scope, MinCount = minCount,
            BothSides = bothSides, Score = score, Note = c.Count > 7 ? c[7].Trim() : "",
            SourceFile = file, SourceLine = lineNo,
        };
    }

    /// <summary>
    /// 「1200-1600」「1600以上」「1200以下」「すべて」「1200」を下限・上限に変える（0 は制限なし）。
    /// 範囲は小さい方を先に書き、数値は800〜4600mの間だけ受ける。
    /// </summary>
    public static (int Min, int Max, bool Ok) ParseDistance(string text)
    {
        // Every m or full-width ｍ is removed and each wave dash or long vowel mark becomes a
        // hyphen, so 1200ｍ〜1600ｍ turns into 1200-1600.
        var t = (text ?? "")
            .Replace("m", "").Replace("ｍ", "")
            .Replace("〜", "-").Replace("～", "-").Replace("ー", "-")
            .Trim();
        // Zero in Min or Max means that side is unbounded, so (0, 0) matches any distance.
        if (t.Length == 0 || t == Any)
        {
            return (0, 0, true);
        }
        if (t.EndsWith("以上", StringComparison.Ordinal))
        {
            // t[..^2] drops the two-character suffix, e.g. 2200以上 gives (2200, 0).
            return int.TryParse(t[..^2].Trim(), out var v) && Plausible(v)
                ? (v, 0, true)
                : (0, 0, false);
        }
        if (t.EndsWith("以下", StringComparison.Ordinal))
        {
            return int.TryParse(t[..^2].Trim(), out var v) && Plausible(v)
                ? (0, v, true)
                : (0, 0, false);
        }
        var dash = t.IndexOf('-');
        // A dash at index 0 is not a range: -1200 falls through to the single-value parse and
        // fails the 800 lower bound.
        if (dash > 0)
        {
            if (!int.TryParse(t[..dash].Trim(), out var lo) || !int.TryParse(t[(dash + 1)..].Trim(), out var hi))
            {
                return (0, 0, false);
            }
            // Both ends must be in range and ascending; 1800-200 fails on 200, and 1600-1200 fails
            // the order check.
            return Plausible(lo) && Plausible(hi) && lo <= hi ? (lo, hi, true) : (0, 0, false);
        }
        // A single distance becomes an equal minimum and maximum, e.g. 1400 gives (1400, 1400).
        return int.TryParse(t, out var one) && Plausible(one)
            ? (one, one, true)
            : (0, 0, false);
    }

    private static bool Plausible(int distance) => distance is >= MinPlausibleDistance and <= MaxPlausibleDistance;

    /// <summary>
    /// 年齢欄の書き方を下限・上限に。「3歳以上」「2歳以下」「3-5」「4」「すべて」。
    /// 打ち間違いを防ぐため、範囲は小さい方を先に書き、数値は2〜15歳の間だけ受ける。
    /// </summary>
    public static (int Min, int Max, bool Ok) ParseAge(string text)
    {
        // Same shape as ParseDistance with 歳 and 才 removed, so 3歳以上 becomes 3以上 and yields (3, 0).
        var t = (text ?? "")
            .Replace("歳", "").Replace("才", "")
            .Replace("〜", "-").Replace("～", "-").Replace("ー", "-")
            .Trim();
        if (t.Length == 0 || t == Any)
        {
            return (0, 0, true);
        }
        if (t.EndsWith("以上", StringComparison.Ordinal))
        {
            return int.TryParse(t[..^2].Trim(), out var v) && PlausibleAge(v)
                ? (v, 0, true) : (0, 0, false);
        }

        if (t.EndsWith("以下", StringComparison.Ordinal))
        {
            return int.TryParse(t[..^2].Trim(), out var v) && PlausibleAge(v)
                ? (0, v, true) : (0, 0, false);
        }

        // As with distances, a leading dash is not a range and the negative number then fails
        // PlausibleAge.
        var dash = t.IndexOf('-');
        if (dash > 0)
        {
            if (!int.TryParse(t[..dash].Trim(), out var lo) || !int.TryParse(t[(dash + 1)..].Trim(), out var hi))
            {
                return (0, 0, false);
            }
            return PlausibleAge(lo) && PlausibleAge(hi) && lo <= hi ? (lo, hi, true) : (0, 0, false);
        }

        return int.TryParse(t, out var one) && PlausibleAge(one)
            ? (one, one, true) : (0, 0, false);
    }

    private static bool PlausibleAge(int age) => age is >= MinPlausibleAge and <= MaxPlausibleAge;

    /// <summary>有効期間（開始日・終了日）の日付。「2026-08-01」など。解釈できなければ null。</summary>
    private static DateOnly? ParseDate(string text) =>
        DateOnly.TryParse((text ?? "").Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;

    /// <summary>「/」「・」「|」区切りの一覧を分ける。空や「すべて」は条件なし（空の一覧）。</summary>
    private static IReadOnlyList<string> SplitList(string text, Func<string, IEnumerable<string>>? expand = null)
    {
        // Blank or すべて yields an empty list, which the rule treats as no condition on that field.
        var t = (text ?? "").Trim();
        if (t.Length == 0 || t == Any)
        {
            return Array.Empty<string>();
        }
        // Each item goes through expand before duplicates are dropped, e.g. 道悪/重 becomes 稍重, 重,
        // 不良, 重 and then 稍重, 重, 不良.
        return TextSplit.SplitTrimmed(t, new[] { '/', '・', '|' }, true)
            .SelectMany(x => expand?.Invoke(x) ?? new[] { x })
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>馬場の指定を実際の馬場状態に広げる。「道悪」「渋」は稍重・重・不良、「稍」は稍重、「不」は不良。</summary>
    private static IEnumerable<string> ExpandBaba(string value) => value switch
    {
        "道悪" or "渋" => new[] { "稍重", "重", "不良" },
        "稍" => new[] { "稍重" },
        "不" => new[] { "不良" },
        _ => new[] { value },
    };

    /// <summary>
    /// 「位置」の書き方を解釈する。戻り値は (種類, 具体的な経路) —
    /// 種類が null のときは解釈できなかった。
    /// </summary>
    private static (AptitudePositionKind? Position, string Path) ParsePosition(string text) => text switch
    {
        "父" => (AptitudePositionKind.Sire, "P"),
        "母父" => (AptitudePositionKind.DamSire, "MP"),
        "父方" => (AptitudePositionKind.PaternalSide, ""),
        "母方" => (AptitudePositionKind.MaternalSide, ""),
        "父系" or "父直系" => (AptitudePositionKind.SireLine, ""),
        "母父系" => (AptitudePositionKind.MaternalSireLine, ""),
        "牝系" => (AptitudePositionKind.FemaleLine, ""),
        "牝系の中に入る直系" or "牝系の中にはいる直系" or "牝系の父系" or "牝系の直系" => (AptitudePositionKind.FemaleLineSireLine, ""),
        "4血統位置" => (AptitudePositionKind.FourSlots, ""),
        "どこでも" or "" => (AptitudePositionKind.Anywhere, ""),
        "クロス" => (AptitudePositionKind.Cross, ""),
        // 「母母父」のような父・母の並びは具体的な位置として受ける
        _ when text.Length >= 2 && text.All(ch => ch == '父' || ch == '母') =>
            (AptitudePositionKind.ExactPath, string.Concat(text.Select(ch => ch == '父' ? 'P' : 'M'))),
        _ => (null, ""),
    };

    /// <summary>
    /// 会場・コース種別のルールをファイルに書き直し、読み込み直す。ファイル先頭の # コメント行は残す。
    /// </summary>
    public void Save(string venue, string surface, IEnumerable<CourseAptitudeRule> rules)
    {
        // Always writes into the top-level folder through FilePathFor, never into the 期間限定
        // subfolder, even for rules with dates.
        System.IO.Directory.CreateDirectory(_directory);
        var path = FilePathFor(venue, surface);

        // ファイル先頭の # コメント行は再保存でも消さない。
        var comments = new List<string>();
        // Only the leading block of # lines is kept; blank lines in that block are skipped and not
        // written back, and reading stops at the first other non-blank line.
        if (File.Exists(path))
        {
            foreach (var raw in File.ReadLines(path, Encoding.UTF8))
            {
                var line = raw.TrimStart('\uFEFF');
                if (line.StartsWith('#'))
                {
                    comments.Add(line);
                }
                else if (line.Trim().Length > 0)
                {
                    break;
                }
            }
        }

        var sb = new StringBuilder();
        foreach (var comment in comments)
        {
            sb.AppendLine(comment);
        }
        // The header starts with 距離, which Load skips, and its column order matches the indexes
        // TryParse reads.
        sb.AppendLine("距離,血,位置,代,本数,両側,点,メモ,馬場,性,年齢,追加条件,クラス,開始日,終了日,前走");

        // Same order as AllFor, so a file saved from that list keeps its row order.
        foreach (var rule in rules.OrderBy(x => x.DistanceMin).ThenBy(x => x.Blood, StringComparer.Ordinal))
        {
            // Scope is written for every position except sire, dam sire and exact path, which take
            // no generation limit, and count and both-sides only for Cross, so values held in other
            // columns are dropped on save and come back as the defaults.
            var scope = rule.Position is AptitudePositionKind.Sire or AptitudePositionKind.DamSire or AptitudePositionKind.ExactPath
                ? ""
                : rule.Scope.ToString(CultureInfo.InvariantCulture);
            var count = rule.Position == AptitudePositionKind.Cross
                ? rule.MinCount.ToString(CultureInfo.InvariantCulture)
                : "";
            var bothSides = rule.Position == AptitudePositionKind.Cross && rule.BothSides ? "true" : "";
            // Age is rebuilt into a form ParseAge reads back: equal bounds give 3歳, both bounds
            // 3-5, only a minimum 3歳以上, only a maximum 2歳以下, none blank.
            var age = rule.AgeMin > 0 && rule.AgeMax > 0
                ? rule.AgeMin == rule.AgeMax
                    ? $"{rule.AgeMin}歳" : $"{rule.AgeMin}-{rule.AgeMax}"
                : rule.AgeMin > 0 ? $"{rule.AgeMin}歳以上" : rule.AgeMax > 0 ? $"{rule.AgeMax}歳以下" : "";
            // The three count and flag columns and the score are not passed through Escape; the
            // score gets an explicit plus sign when positive, e.g. 2.5 is written as +2.5.
            sb.AppendLine(string.Join(",",
                Escape(rule.DistanceLabel.Replace("〜", "-")),
                Escape(rule.Blood),
                Escape(PositionText(rule)),
                scope,
                count,
                bothSides,
                (rule.Score > 0 ? "+" : "") + rule.Score.ToString(CultureInfo.InvariantCulture),
                Escape(rule.Note),
                Escape(string.Join("/", rule.Baba)),
                Escape(string.Join("/", rule.Sex)),
                Escape(age),
                Escape(AptitudeBranch.ToStorage(rule.Branches)),
                Escape(string.Join("/", rule.Classes)),
                Escape(rule.ValidFrom?.ToString("yyyy-MM-dd") ?? ""),
                Escape(rule.ValidTo?.ToString("yyyy-MM-dd") ?? ""),
                Escape(string.Join("/", rule.PrevChange))));
        }

        // Written with a BOM, which Load strips; the whole file is replaced, so rules not passed
        // in are dropped from it.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        // Reloading refreshes the signature too, so the next ReloadIfChanged does not reload the
        // file just written.
        Load();
    }

    /// <summary>競馬場とコース種別に対応する定義ファイルのパス。</summary>
    public string FilePathFor(string venue, string surface)
    {
        // Maps the normalized short form back to the full file-name word, e.g. ダ becomes ダート; an
        // unknown surface falls to 芝, matching NormalizeSurface.
        var surfaceName = NormalizeSurface(surface) switch
        {
            "ダ" => "ダート",
            "障" => "障害",
            Any => Any,
            _ => "芝",
        };
        return Path.Combine(_directory, $"{venue.Trim()}_{surfaceName}.csv");
    }

    /// <summary>位置列に書く表記（<see cref="ParsePosition"/> で読み戻せる形）。</summary>
    private static string PositionText(CourseAptitudeRule r) => r.Position switch
    {
        AptitudePositionKind.Sire => "父",
        AptitudePositionKind.DamSire => "母父",
        AptitudePositionKind.PaternalSide => "父方",
        AptitudePositionKind.MaternalSide => "母方",
        AptitudePositionKind.SireLine => "父系",
        AptitudePositionKind.MaternalSireLine => "母父系",
        AptitudePositionKind.FemaleLineSireLine => "牝系の中に入る直系",
        AptitudePositionKind.FemaleLine => "牝系",
        AptitudePositionKind.FourSlots => "4血統位置",
        AptitudePositionKind.Cross => "クロス",
        AptitudePositionKind.ExactPath => CourseAptitudeRule.PathToName(r.ExactPath),
        _ => "どこでも",
    };

    /// <summary>CSVの1項目として書く。改行は空白にし、カンマか引用符を含むときは引用符で囲む。</summary>
    private static string Escape(string value)
    {
        // Null and empty both become an empty field.
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        var onelineContent = value.Replace("\r", " ").Replace("\n", " ");
        // Line breaks become spaces so each rule stays on one line; a value with a comma or quote
        // is wrapped and its quotes doubled, e.g. a"b becomes "a""b".
        return onelineContent.Contains('"') || onelineContent.Contains(',')
            ? "\"" + onelineContent.Replace("\"", "\"\"") + "\""
            : onelineContent;
    }

    /// <summary>
    /// 1行を項目に分ける。引用符で囲んだ中のカンマはそのまま、「""」は引用符1つとして扱う。
    /// 列が11に満たない場合は空の列で補う（足りない列は条件なしになる）。
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        // A quote outside quoted mode switches it on wherever it appears in a field, and the quote
        // itself is not kept.
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote adds one literal quote and skips the second;
                    // a single quote ends quoted mode.
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(ch);
                }
            }
            else if (ch == '"')
            {
                inQuotes = true;
            }
            else if (ch == ',')
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }
        // The last field is added after the loop, so a line ending in a comma yields a trailing
        // empty field.
        fields.Add(current.ToString());
        // Padding to 11 lets TryParse read indexes 0 to 10 without checks; columns past that are
        // kept as written and read only after a count check.
        while (fields.Count < 11)
        {
            fields.Add("");
        }
        return fields;
    }

    /// <summary>コース種別を 芝 / ダ / 障 / すべて に正規化する。</summary>
    private static string NormalizeSurface(string value) => value.Trim() switch
    {
        "ダート" or "ダ" => "ダ",
        "障害" or "障" => "障",
        Any => Any,
        _ => "芝",
    };
}

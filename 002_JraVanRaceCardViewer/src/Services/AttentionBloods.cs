/*
 * Keeps a user list of watched bloodlines, saves it as JSON under local app data, and tests each
 * race's runners against it. Each Item holds one or more Conds plus an optional venue, surface and
 * date Period, and its Conds are checked with CourseAptitudeService. Load and Save move the list
 * between the file and the Items collection. AddSearch and AddCopy add entries and merge them with
 * entries that touch in time. Apply, HighlightPaths and Grouped only read Items: they feed the
 * race card, the pedigree tab and the grouped list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using JraVanRaceCardViewer.Models;

namespace JraVanRaceCardViewer.Services;

/// <summary>注目血統（馬名のすぐ下に小さく赤で出すもの）の保存とレース単位の当たり判定。
/// 「イスラボニータ」のように名前だけの登録（旧仕様）も読み込める。
/// 1件は「コース（場・芝ダ）・いつから〜いつまで・注目の条件（複数。それぞれ位置を選ぶ）」。</summary>
public sealed class AttentionBloods
{
    /// <summary>条件（名前と位置）1行。Exclude は「ただしこれは除く」。OtherSpellings は同じ馬の別表記（ラストタイクーン等）。</summary>
    public sealed record Cond(string Name, AptitudePositionKind Kind, string ExactPath,
        int Scope, int MinCount, bool BothSides, bool Exclude,
        IReadOnlyList<string> OtherSpellings)
    {
        /// <summary>
        /// ExactPath conditions are named from their path. Other kinds use the matching option
        /// label, or the enum name when no option is found.
        /// </summary>
        public string PositionLabel => Kind == AptitudePositionKind.ExactPath
            ? CourseAptitudeRule.PathToName(ExactPath)
            : BloodPositionOption.All.FirstOrDefault(x => x.Kind == Kind)?.Label ?? Kind.ToString();

        public string Label
        {
            get
            {
                // Sire, DamSire and ExactPath name a single slot, so they carry no generation
                // suffix. Every other kind shows its Scope, for example "・5代".
                var scope = Kind is AptitudePositionKind.Sire or AptitudePositionKind.DamSire or AptitudePositionKind.ExactPath
                    ? "" : $"・{Scope}代";
                var body = Kind == AptitudePositionKind.Cross
                    ? $"クロス{Scope}代{MinCount}本{(BothSides ? "・両側" : "")}"
                    : $"{PositionLabel}{scope}";
                // Gives text like "除く Name（body）" for an exclusion. Item.Label and the merge check
                // in AddConds compare these strings, so changing the format changes which items
                // count as duplicates.
                return (Exclude ? "除く " : "") + $"{Name}（{body}）";
            }
        }

        /// <summary>条件1つをルールにして照合に使う（除く条件は「入っていないこと」の照合に流用する）。</summary>
        public CourseAptitudeRule ToRule() => new()
        {
            Venue = "すべて",
            Surface = "すべて",
            Blood = Name,
            Position = Kind,
            ExactPath = ExactPath,
            Scope = Scope,
            MinCount = MinCount,
            BothSides = BothSides,
            Score = 1m
        };
    }

    public readonly record struct Period(DateOnly From, DateOnly To)
    {
        /// <summary>
        /// Both ends are inclusive, so a one-day period has From equal to To.
        /// </summary>
        public bool Contains(DateOnly d) => From <= d && d <= To;
        /// <summary>重なるか隣り合えば1つにまとめられる（金曜＋月曜もある）。</summary>
        public bool Touches(Period o) => From.AddDays(-1) <= o.To && o.From <= To.AddDays(1);
        /// <summary>
        /// Gives the smallest period that covers both. Sat–Sun joined with Mon–Mon gives Sat–Mon.
        /// </summary>
        public Period Union(Period o) => new(From < o.From ? From : o.From, To > o.To ? To : o.To);
        // 4/25（金）〜5/31（日）。
        public string Text => From == To ? Day(From) : Day(From) + "〜" + Day(To);
        // 窓に出る短い形（土日なら「5/30〜5/31」、1日だけなら「12/8」）。
        public string ShortText => From == To ? $"{From.Month}/{From.Day}" : $"{From.Month}/{From.Day}〜{To.Month}/{To.Day}";
        /// <summary>
        /// DayOfWeek counts from Sunday as 0, which matches the order of the weekday characters in
        /// the string.
        /// </summary>
        private static string Day(DateOnly d) => $"{d.Month}/{d.Day}（{"日月火水木金土"[(int)d.DayOfWeek]}）";
    }

    /// <summary>
    /// Only IsChecked raises PropertyChanged. Period can be set by AddConds without any
    /// notification, and the other properties are init-only.
    /// </summary>
    public sealed class Item : INotifyPropertyChanged
    {
        /// <summary>条件（1つ以上）。除外以外の条件が全部当たれば注目する（かつ）。除外でない最初のものを「主」とする</summary>
        public IReadOnlyList<Cond> Conds { get; init; } = Array.Empty<Cond>();
        public string Venue { get; init; } = "";
        public string Surface { get; init; } = "";
        /// <summary>注目する期間</summary>
        public Period Period { get; set; }

        /// <summary>一覧に出す条件の文（場・芝ダ・馬・位置）</summary>
        public string Label => Where + string.Join(" ", Conds.Select((c, i) => i == 0 || c.Exclude ? c.Label : "かつ " + c.Label));
        /// <summary>
        /// Stays empty when both venue and surface are blank, so an unrestricted item's Label
        /// starts straight with its conditions.
        /// </summary>
        private string Where
        {
            get
            {
                // A surface code that is not 芝, ダ or 障 is shown as blank, the same as no
                // restriction.
                var s = Surface switch { "芝" => "芝", "ダ" => "ダート", "障" => "障害", _ => "" };
                var parts = new[] { Venue, s }.Where(x => x.Length > 0).ToList();
                return parts.Count == 0 ? "" : $"［{string.Join("・", parts)}］";
            }
        }

        /// <summary>レースの場・芝ダ・日付と合うか。</summary>
        public bool AppliesTo(string venue, string surface, DateOnly date)
            => Period.Contains(date)
               && (Venue.Length == 0 || Venue == venue)
               && (Surface.Length == 0 || (surface ?? "").StartsWith(Surface, StringComparison.Ordinal));

        /// <summary>
        /// The last day of the period still counts as current. The item is over only from the next
        /// day.
        /// </summary>
        public bool IsOver(DateOnly today) => Period.To < today;

        /// <summary>グループ表示用の見出し（コース）：場・芝ダ問わず／全場・芝／阪神（芝ダ問わず）</summary>
        public string WhereHeader
        {
            get
            {
                var s = Surface switch { "芝" => "芝", "ダ" => "ダート", "障" => "障害", _ => "" };
                // A blank Venue or Surface means any. The header wording depends on which of the
                // two is set.
                if (Venue.Length == 0 && s.Length == 0) return "場・芝ダ問わず";
                if (Venue.Length == 0) return $"全場・{s}";
                return s.Length == 0 ? $"{Venue}（芝ダ問わず）" : $"{Venue}・{s}";
            }
        }

        /// <summary>
        /// FindIndex returns -1 when every condition is an exclusion, and Math.Max turns that into
        /// 0, so indexing stays in range.
        /// </summary>
        private int MainIndex => Math.Max(0, Conds.ToList().FindIndex(c => !c.Exclude));

        /// <summary>グループの並び順（場→芝ダ）</summary>
        public string WhereOrder
        {
            get
            {
                var s = Array.IndexOf(SurfaceOrder, Surface);
                // Venue-specific items get "0" and all-venue items get "1", so specific venues
                // sort first under ordinal comparison. A blank or unknown surface gets index 3,
                // after 芝, ダ and 障.
                return $"{(Venue.Length == 0 ? 1 : 0)}|{Venue}|{(s < 0 ? SurfaceOrder.Length : s)}";
            }
        }

        /// <summary>グループ表示用の見出し（位置・代数。クロスなら本数要件）</summary>
        public string PositionHeader
        {
            get
            {
                if (Conds.Count == 0) return "";
                // Headers and sort keys come from the main condition only. Extra "かつ" and "除く"
                // conditions do not change grouping.
                var cond = Conds[MainIndex];
                if (cond.Kind == AptitudePositionKind.Cross)
                    return $"クロス{cond.Scope}代{cond.MinCount}本{(cond.BothSides ? "・両側" : "")}";
                var needsScope = cond.Kind is not (AptitudePositionKind.Sire or AptitudePositionKind.DamSire or AptitudePositionKind.ExactPath);
                return cond.PositionLabel + (needsScope ? $"・{cond.Scope}代" : "");
            }
        }

        /// <summary>グループの並び順（父→母父→父3代→母3代…クロス）</summary>
        public string PositionOrder
        {
            get
            {
                if (Conds.Count == 0) return "";
                var cond = Conds[MainIndex];
                var k = Array.IndexOf(KindOrder, cond.Kind);
                // Two-digit zero padding keeps the ordinal string order equal to numeric order.
                // Items sort by their place in KindOrder (unknown kinds become 99), then shorter
                // paths, then the path text, then the generation count.
                return $"{(k < 0 ? 99 : k):00}|{cond.ExactPath.Length:00}|{cond.ExactPath}|{cond.Scope:00}";
            }
        }

        /// <summary>窓の欄に出る文（主の馬名に、ほかの条件を「かつ」「除く」付きで足す）</summary>
        public string ShortText
        {
            get
            {
                if (Conds.Count == 0) return "";
                var main = MainIndex;
                // Shows only the main condition's name. Every other condition is added with its
                // full Label, prefixed "かつ" unless it is an exclusion.
                return Conds[main].Name + string.Concat(Conds.Select((c, i) => new { c, i })
                    .Where(x => x.i != main)
                    .Select(x => " " + (x.c.Exclude ? x.c.Label : "かつ " + x.c.Label)));
            }
        }

        private bool _isChecked = true;
        /// <summary>行の先頭のチェック。外すと一覧には残すが、注目血統としては使わない</summary>
        public bool IsChecked
        {
            get => _isChecked;
            // Raises the event on every set, even when the value does not change.
            set { _isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>グループの中の1件（見出しは位置ごとの先頭にだけ付ける）。</summary>
    public sealed record Cell(string Header, string Text, Item Item, string PeriodNote, bool IsOver)
    {
        public bool HasHeader => Header.Length > 0;
        public bool HasPeriodNote => PeriodNote.Length > 0;
        /// <summary>
        /// The period is always shown here, even when PeriodNote is empty because the period equals
        /// the usual one.
        /// </summary>
        public string ToolTip => $"{Item.Label}\n期間 {Item.Period.Text}{(IsOver ? "（終わった注目）" : "")}\n右クリック: 上の「チェックで入れる期間」でも入れる";
    }
    public sealed record Group(string Header, IReadOnlyList<Cell> Cells);

    /// <summary>保存ファイルの中身。</summary>
    private sealed record Stored(string? Date, List<StoredItem> Items, int Version = 0);
    /// <summary>
    /// Name and empty Conds are for files that stored only a horse name. Load turns them into one
    /// Anywhere condition.
    /// </summary>
    private sealed record StoredItem(bool Checked, List<StoredCond>? Conds = null, string? Name = null,
        string? Venue = null, string? Surface = null, string? From = null, string? To = null);
    private sealed record StoredCond(string Name, string Kind, string? ExactPath, int Scope, int MinCount,
        bool BothSides, bool Exclude, List<string>? OtherSpellings);

    /// <summary>
    /// None means nothing was added. Added means a new item. Extended means an existing item was
    /// widened, merged or re-checked. Exists means an existing item already covered the request.
    /// </summary>
    public enum AddResult { None, Added, Extended, Exists }

    /// <summary>
    /// An observable collection, so a bound list updates when AddConds adds or removes items.
    /// </summary>
    public ObservableCollection<Item> Items { get; } = new();

    /// <summary>場・芝ダ→位置でまとめる。終わった注目は showOver のときだけ出し、いつもの期間と違うものには期間を添える。</summary>
    public static IReadOnlyList<Group> Grouped(IEnumerable<Item> items, DateOnly today, Period usual, bool showOver)
        => items.Select((it, i) => (it, i))
            .Where(x => showOver || !x.it.IsOver(today))
            .ToList()
            .GroupBy(x => x.it.WhereHeader)
            .OrderBy(g => g.Min(x => x.it.WhereOrder), StringComparer.Ordinal)
            .ThenBy(g => g.Min(x => x.i))
            .Select(g => new Group(g.Key, g
                .GroupBy(x => x.it.PositionHeader)
                .OrderBy(pg => pg.Min(x => x.it.PositionOrder), StringComparer.Ordinal)
                .ThenBy(pg => pg.Min(x => x.i))
                .SelectMany(pg => pg.OrderBy(x => x.it.Period.From).ThenBy(x => x.i)
                    .Select((x, n) => new Cell(n == 0 ? pg.Key + "：" : "", x.it.ShortText, x.it,
                        x.it.Period == usual ? "" : x.it.Period.ShortText, x.it.IsOver(today))))
                .ToList()))
            .ToList();

    /// <summary>いつも入れる期間（その週の土日。前の金曜・後の月曜にも開催があればそこまで）。</summary>
    public static Period DefaultPeriod(DateOnly today, IEnumerable<DateOnly>? raceDates = null)
    {
        // raceDates can be null. Dates from it only widen the period to Friday or Monday; they
        // never pick the week.
        var dates = new HashSet<DateOnly>(raceDates ?? Array.Empty<DateOnly>());
        // Weekdays move forward to the coming Saturday: Wednesday (3) gives (6-3+7)%7 = 3 days. A
        // Monday that has racing belongs to the weekend just past. Any other Monday gives
        // (6-1+7)%7 = 5, the next Saturday.
        var saturday = today.DayOfWeek switch
        {
            DayOfWeek.Saturday => today,
            DayOfWeek.Sunday => today.AddDays(-1),
            DayOfWeek.Monday when dates.Contains(today) => today.AddDays(-2),
            _ => today.AddDays((6 - (int)today.DayOfWeek + 7) % 7)
        };
        // Example: today is Sunday and the dates include the next Monday. Saturday is the day
        // before, from stays Saturday, and to becomes Monday, giving Sat–Mon.
        var from = dates.Contains(saturday.AddDays(-1)) ? saturday.AddDays(-1) : saturday;
        var to = dates.Contains(saturday.AddDays(2)) ? saturday.AddDays(2) : saturday.AddDays(1);
        return new Period(from, to);
    }

    /// <summary>
    /// One file per Windows user profile. Load and Save share this path.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JraVanRaceCardViewer", "attention_bloods.json");

    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// A null date means today. Only checked items whose period contains that date count.
    /// </summary>
    public bool AnyCheckedOn(DateOnly? date) => Items.Any(x => x.IsChecked && x.Period.Contains(date ?? Today));

    private static string Ymd(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts only the exact invariant yyyy-MM-dd form written by Ymd. Anything else, including
    /// null, gives null.
    /// </summary>
    private static DateOnly? ParseYmd(string? s) => DateOnly.TryParseExact(s, "yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt) ? dt : null;

    public static AttentionBloods Load(Action<string> log)
    {
        var f = new AttentionBloods();
        var path = FilePath;
        // A missing file gives an empty list without logging.
        if (!File.Exists(path)) return f;
        try
        {
            var st = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path, System.Text.Encoding.UTF8));
            if (st?.Items == null) return f;
            // Save writes Date as null, so today is used unless an older file stored a date.
            var today = ParseYmd(st.Date) ?? Today;
            // The fallback period for legacy items with no dates: the base day, widened to Sunday
            // when that day is a Saturday.
            var def = new Period(today, today.DayOfWeek == DayOfWeek.Saturday ? today.AddDays(1) : today);
            foreach (var s in st.Items)
            {
                // Values are normalised on read. An unknown Kind becomes Anywhere, a Scope other
                // than 5 or 9 becomes 9, and MinCount is raised to at least 2.
                var conds = (s.Conds ?? new()).Select(c => new Cond(
                    c.Name, Enum.TryParse<AptitudePositionKind>(c.Kind, out var k) ? k : AptitudePositionKind.Anywhere,
                    c.ExactPath ?? "",
                    c.Scope is 5 or 9 ? c.Scope : 9,
                    Math.Max(2, c.MinCount), c.BothSides,
                    Exclude: c.Exclude, OtherSpellings: (IReadOnlyList<string>?)c.OtherSpellings ?? Array.Empty<string>())).ToList();
                if (conds.Count == 0 && !string.IsNullOrWhiteSpace(s.Name))
                    conds.Add(new Cond(s.Name!, AptitudePositionKind.Anywhere, "", 9, 2, false, false, Array.Empty<string>()));  // 旧データ（馬名だけ）
                // Items with no conditions after conversion are dropped without a message.
                if (conds.Count == 0) continue;
                // A To earlier than From is clamped to From. If either date fails to parse, the
                // whole period falls back to def.
                var p = ParseYmd(s.From); var to = ParseYmd(s.To);
                f.Items.Add(new Item
                {
                    Conds = conds,
                    IsChecked = s.Checked, Venue = s.Venue ?? "", Surface = s.Surface ?? "",
                    // いつから・いつまでが空欄（旧データ）は、保存した日だけ（土曜なら日曜まで）にする。
                    Period = p != null && to != null ? new Period(p.Value, to.Value < p.Value ? p.Value : to.Value) : def
                });
            }
        }
        catch (Exception ex) { log("注目血統を読めませんでした: " + ex.Message); }
        return f;
    }

    public void Save(Action<string> log)
    {
        try
        {
            // Creates the app folder on first save. It does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Always writes Version 2, a null Date and a null legacy Name. Conditions and dates
            // are written in full, so the next Load takes the non-legacy path.
            var st = new Stored(null, Items.Select(x => new StoredItem(
                x.IsChecked,
                x.Conds.Select(c => new StoredCond(c.Name, c.Kind.ToString(), c.ExactPath, c.Scope, c.MinCount, c.BothSides, c.Exclude, c.OtherSpellings.ToList())).ToList(),
                null, x.Venue, x.Surface, Ymd(x.Period.From), Ymd(x.Period.To))).ToList(), 2);
            // Writes UTF-8 without a byte order mark. Load reads the file back as UTF-8.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(st), new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) { log("注目血統を保存できませんでした: " + ex.Message); }
    }

    /// <summary>産駒成績の血統検索の条件をそのまま注目血統にする。</summary>
    public (AddResult Result, Item? Item) AddSearch(IReadOnlyList<BloodSearchCondition> conditions, string venue, string surface, Period period)
    {
        // Blank names are dropped. The stable OrderBy on Exclude puts include conditions first and
        // keeps their order, so the first included search condition becomes the main one.
        var conds = conditions.Where(c => !string.IsNullOrWhiteSpace(c.Blood)).OrderBy(c => c.Exclude)
            .Select(c => new Cond(c.Blood.Trim(), c.Position, c.ExactPath, c.Scope, Math.Max(2, c.MinCount),
                c.BothSides, c.Exclude, c.OtherSpellings)).ToList();
        // Stops here when only exclusions remain, because nothing would be watched for.
        if (!conds.Any(c => !c.Exclude)) return (AddResult.None, null);  // 除く条件しかないなら、注目しようがない
        return AddConds(conds, venue, surface, period);
    }

    /// <summary>期間だけ変えて足す（「終わった注目を今の期間でもう1回足す」）。</summary>
    public (AddResult Result, Item? Item) AddCopy(Item source, Period period) => AddConds(source.Conds, source.Venue, source.Surface, period);

    private (AddResult Result, Item? Item) AddConds(IReadOnlyList<Cond> conds, string venue, string surface, Period period)
    {
        // Venue and surface are taken from the arguments. AddCopy passes the source item's values,
        // so only the period differs.
        var add = new Item { Conds = conds, Venue = venue ?? "", Surface = surface ?? "", Period = period };
        // 同じ条件・同じコースで期間が続いているものは1つにまとめる（金曜に決めた注目を、月曜に足したのと同じ）。
        var same = Items.Where(x => string.Equals(x.Label, add.Label, StringComparison.OrdinalIgnoreCase) && x.Period.Touches(period)).ToList();
        if (same.Count == 0)
        {
            Items.Add(add);
            return (AddResult.Added, add);
        }
        // The earliest-added matching item survives, keeping its place in the list and its
        // binding.
        var first = same[0];
        // Example: the existing item is Sat–Sun and the new period is Mon–Mon. They touch, so the
        // merged period is Sat–Mon and the result is Extended.
        var merged = same.Aggregate(period, (p, x) => p.Union(x.Period));
        // Other touching duplicates are removed after their periods have been folded into merged.
        foreach (var extra in same.Skip(1)) Items.Remove(extra);
        // Adding the same period again to a checked item changes nothing and returns Exists. An
        // unchecked match counts as a change, because it is re-checked below.
        var changed = same.Count > 1 || merged != first.Period || !first.IsChecked;
        first.Period = merged;
        first.IsChecked = true;
        return (changed ? AddResult.Extended : AddResult.Exists, first);
    }

    /// <summary>出馬表の各馬（馬名・祖先のPedigreeNode）に当たる注目血統を、馬名のすぐ下に赤字で出す。</summary>
    public void Apply(IReadOnlyList<RaceCardEntry> entries, IReadOnlyList<PedigreeNode?> roots,
        Func<string, IReadOnlyList<string>> spellings, string venue, string surface, DateOnly? date)
    {
        // The items in force are chosen once for the race, using venue, surface, date and the
        // check box. Each runner then reuses that list.
        var hit = Items.Where(x => x.IsChecked && x.AppliesTo(venue, surface, date ?? Today)).ToList();
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // Every entry is cleared first, so text from an earlier race or settings does not stay
            // on runners that no longer match.
            e.AttentionText = "";
            e.AttentionToolTip = "";
            // roots lines up with entries by index. A shorter list leaves the remaining runners
            // without a pedigree.
            var root = i < roots.Count ? roots[i] : null;
            if (root == null || hit.Count == 0) continue;
            var texts = new List<string>();
            var tips = new List<string>();
            foreach (var it in hit)
            {
                var m = Match(it, root, spellings);
                if (m == null) continue;
                texts.Add(m.Value.Summary);
                tips.Add(m.Value.Tip);
            }
            if (tips.Count == 0) continue;
            // 窓では名前だけ、出た位置は説明文で見る。×はそのまま付いてくる。
            e.AttentionText = string.Join(" ", texts.Distinct(StringComparer.Ordinal));
            e.AttentionToolTip = "注目血統（入っている場所。×は入っている本数）\n" + string.Join("\n", tips.Distinct(StringComparer.Ordinal));
        }
    }

    /// <summary>血統タブ用：root の木で、当たっている注目血統の条件が入っている位置（パス）ごとに、その注目血統の文を返す。
    /// 1つの位置にいくつも当たれば " / " でつなぐ。</summary>
    public IReadOnlyDictionary<string, string> HighlightPaths(PedigreeNode? root,
        Func<string, IReadOnlyList<string>> spellings, string venue, string surface, DateOnly? date)
    {
        var tabs = new Dictionary<string, string>(StringComparer.Ordinal);
        // Returns an empty map when there is no pedigree.
        if (root == null) return tabs;
        var hit = Items.Where(x => x.IsChecked && x.AppliesTo(venue, surface, date ?? Today)).ToList();
        foreach (var it in hit)
        {
            // Only items whose full condition set matches, exclusions included, get highlighted.
            // Their exclusion conditions add no paths.
            if (Match(it, root, spellings) == null) continue;
            foreach (var c in it.Conds.Where(x => !x.Exclude))
            {
                // Names are compared under the condition's own alternate spellings plus those from
                // the spellings callback, with duplicates removed.
                var spell = c.OtherSpellings.Concat(spellings(c.Name)).Distinct(StringComparer.Ordinal).ToList();
                foreach (var path in CourseAptitudeService.MatchPaths(root, c.ToRule(), spell))
                    tabs[path] = tabs.TryGetValue(path, out var prev) ? prev + " / " + it.Label : it.Label;
            }
        }
        return tabs;
    }

    /// <summary>
    /// Returns null unless every include condition has at least one path and no exclusion matches.
    /// The summary joins "Name" or "Name×count" with "＋". The tip adds the position names in
    /// brackets.
    /// </summary>
    private static (string Summary, string Tip)? Match(Item it, PedigreeNode root,
        Func<string, IReadOnlyList<string>> spellings)
    {
        var texts = new List<string>();
        var tips = new List<string>();
        foreach (var c in it.Conds)
        {
            var spell = c.OtherSpellings.Concat(spellings(c.Name)).Distinct(StringComparer.Ordinal).ToList();
            if (c.Exclude)
            {
                // Any single match of an exclusion rejects the whole item, whatever the other
                // conditions found.
                if (CourseAptitudeService.MatchOnly(root, c.ToRule(), spell) == null) continue;  // 1本でも当たれば除く
                return null;
            }
            var paths = CourseAptitudeService.MatchPaths(root, c.ToRule(), spell);
            if (paths.Count == 0) return null;  // 複数条件はかつ
            // 窓では、見つかった名前と何度出たかだけ（×はそのまま付いてくる）。出た位置は説明文。
            var they = string.Join("・", paths.OrderBy(p => p.Length).ThenBy(p => p, StringComparer.Ordinal)
                .Select(CourseAptitudeRule.PathToName));
            // Example: a name found at three paths shows as "Name×3". A single match has no
            // suffix.
            var n = paths.Count > 1 ? $"×{paths.Count}" : "";
            texts.Add(c.Name + n);
            tips.Add(c.Name + n + "（" + they + "）");
        }
        // An item made only of exclusions that none hit has no text, so it gives null instead of
        // an empty match.
        return texts.Count == 0 ? null : (string.Join("＋", texts), string.Join("＋", tips));
    }

    /// <summary>グループの並び順（芝ダ・位置）。</summary>
    private static readonly string[] SurfaceOrder = ["芝", "ダ", "障"];
    /// <summary>
    /// Sets the order of position groups used by PositionOrder. A kind missing from this list sorts
    /// after all of these.
    /// </summary>
    private static readonly AptitudePositionKind[] KindOrder =
        [AptitudePositionKind.Sire, AptitudePositionKind.DamSire, AptitudePositionKind.ExactPath,
         AptitudePositionKind.SireLine, AptitudePositionKind.MaternalSireLine, AptitudePositionKind.FemaleLineSireLine,
         AptitudePositionKind.FemaleLine, AptitudePositionKind.FourSlots, AptitudePositionKind.PaternalSide,
         AptitudePositionKind.MaternalSide, AptitudePositionKind.Anywhere, AptitudePositionKind.Cross];
}

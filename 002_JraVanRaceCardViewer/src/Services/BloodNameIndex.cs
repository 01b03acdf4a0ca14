/*
 * Builds a search index of horse names found in pedigrees and ranks typed queries against it. Both
 * factories read the katakana/English alias CSVs first, because the later katakana lookup
 * (KanaFor) depends on the alias tables. Build then counts, for each ancestor name, the roots
 * whose pedigree contains it. It groups names that share a normalized English name and keeps the
 * most frequent spelling as the entry. Suggest, TryResolve and OtherSpellingsOf then match on
 * Normalize keys, so width, case, hiragana/katakana and punctuation differences are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JraVanRaceCardViewer.Models;

namespace JraVanRaceCardViewer.Services;

/// <summary>
/// 血統に出てくる馬名の索引。
///
/// カタカナと欧字の対応は編集可能なファイルで持ち、どちらの表記で打っても引けるようにする。
/// 打った文言で始まるもの、なおかつ『頭数』の多い方を上位に並べます。
/// </summary>
public sealed class BloodNameIndex
{
    /// <summary>名前の一覧から索引を作る。件数の単位は呼ぶ側が渡す</summary>
    public static BloodNameIndex FromNames(
        IEnumerable<string> names,
        string aliasFilePath,
        string unit = "件")
    {
        // Only FromNames sets the unit; Build keeps the field default.
        var idx = new BloodNameIndex { _unit = unit };
        // Aliases must be loaded before KanaFor is called below, since KanaFor only reads
        // _enToKana.
        idx.LoadAliases(aliasFilePath);

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var raw in names)
        {
            var n = (raw ?? "").Trim();
            if (n.Length == 0) continue;
            // Each trimmed occurrence adds one, e.g. ["A", "A ", "B", null] gives A:2, B:1.
            counts[n] = counts.TryGetValue(n, out var c) ? c + 1 : 1;
        }
        foreach (var (name, count) in counts)
        {
            // These entries have no English name and no other spellings; kana comes only from the
            // alias table.
            idx._entries.Add(new Entry(name, "", idx.KanaFor(name, ""), count, Array.Empty<string>()));
        }
        // Higher count first, ties by ordinal name; this order also decides which entry the
        // first-match lookups in TryResolve and OtherSpellingsOf find.
        idx._entries.Sort((a, b) => b.Count == a.Count
            ? string.Compare(a.Name, b.Name, StringComparison.Ordinal)
            : b.Count.CompareTo(a.Count));
        return idx;
    }

    public const string UserAliasFileName = "blood_aliases_user.csv";

    /// <summary>
    /// プロフィールから 欧字(正規化) → カタカナ の対応を作る。
    /// 同じ欧字が重なるときは最初のものを使う。
    /// </summary>
    public static Dictionary<string, string> BuildKanaByEnglishName(
        IEnumerable<HorseProfile>? profiles)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (profiles is null) return map;

        foreach (var p in profiles)
        {
            var kana = p.HorseName;
            // A profile name counts as kana only if it holds at least one character in the
            // katakana range ァ..ヶ.
            if (string.IsNullOrWhiteSpace(kana) || !HasKatakana(kana)) continue;
            if (string.IsNullOrWhiteSpace(p.NameEn)) continue;
            var key = Normalize(p.NameEn);
            // The first profile for a normalized English key wins; later ones are ignored.
            if (key.Length > 0 && !map.ContainsKey(key)) map[key] = kana.Trim();
        }
        return map;
    }

    private static bool HasKatakana(string value)
        => value.Any(c => c >= '\u30A1' && c <= '\u30F6');

    /// <summary>
    /// 全血統(roots 全部)をたどり、出現頭数つきの索引を作る。
    /// </summary>
    public static BloodNameIndex Build(
        IReadOnlyCollection<PedigreeNode> roots,
        string aliasFilePath,
        IEnumerable<HorseProfile>? allProfiles = null,
        IProgress<LoadProgress>? progress = null,
        IReadOnlyDictionary<string, string>? kanaByEnglishName = null)
    {
        var idx = new BloodNameIndex();
        idx.LoadAliases(aliasFilePath);

        // 渡された対応表があれば作り直さない。
        IReadOnlyDictionary<string, string> kanaByEn;
        if (kanaByEnglishName is not null)
        {
            kanaByEn = kanaByEnglishName;
        }
        else
        {
            progress?.Report(new LoadProgress("名前の対応表を作成中", -1));
            kanaByEn = BuildKanaByEnglishName(allProfiles);
        }

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // 名前 → 最初に見つかったプロフィール
        var profileOf = new Dictionary<string, HorseProfile>(StringComparer.Ordinal);

        var seedIndex = 0;
        foreach (var seed in roots)
        {
            progress?.Report(LoadProgress.Of("血統をたどっています", seedIndex++, roots.Count));

            // The set is per root, so an ancestor counts once per root even when it appears on
            // both sides. A sire found in three roots' pedigrees gets 3.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Collect(seed, 0, seen, profileOf);   // 同じ個体が父と母の両方で出てきても1頭として数える
            foreach (var name in seen)
            {
                counts[name] = counts.TryGetValue(name, out var c) ? c + 1 : 1;
            }
        }

        // 同じ欧字表記の名前をまとめ、最も多く出てくる表記を代表にする
        var bestByMapKey = new Dictionary<string, List<(string Name, int Count, HorseProfile? Profile)>>(
            StringComparer.Ordinal);
        foreach (var (name, count) in counts)
        {
            profileOf.TryGetValue(name, out var p);
            // Group key is the normalized English name of the first profile seen for this name,
            // falling back to the normalized name itself.
            var mapKey = Normalize(p?.NameEn ?? "");
            if (mapKey.Length == 0) mapKey = Normalize(name);

            if (!bestByMapKey.TryGetValue(mapKey, out var list))
                bestByMapKey[mapKey] = list = new();
            list.Add((name, count, p));
        }

        foreach (var (mapKey, list) in bestByMapKey)
        {
            list.Sort((a, b) => b.Count.CompareTo(a.Count));
            // The highest-count spelling becomes the entry name; the rest become Others.
            var (rep, _, profile) = list[0];
            var others = list.Skip(1).Select(x => x.Name).ToList();
            // The entry count is the sum of the per-spelling counts.
            var total = list.Sum(x => x.Count);

            var nameEn = profile?.NameEn ?? "";
            // The English name is dropped when it only repeats the entry name, so it is not shown
            // as a subtitle.
            if (Normalize(nameEn) == Normalize(rep)) nameEn = "";

            var kana = idx.KanaFor(rep, nameEn);
            if (kana.Length == 0 && nameEn.Length == 0)
                kana = others.FirstOrDefault(HasKatakana) ?? "";

            // 対応表で見つからなければ、プロフィールの欧字→カタカナ対応で補い、別名として覚える
            if (kana.Length == 0)
            {
                var key = Normalize(string.IsNullOrEmpty(profile?.NameEn) ? rep : profile.NameEn);
                // The kana is not used when it normalizes to the entry name itself, because it
                // would add nothing.
                if (key.Length > 0 && kanaByEn.TryGetValue(key, out var mapped)
                    && Normalize(mapped) != Normalize(rep))
                {
                    kana = mapped;
                    // Registering the pair lets Suggest and TryResolve reach this entry through
                    // its katakana later.
                    idx.AddAlias(mapped, rep);
                }
            }

            idx._entries.Add(new Entry(rep, nameEn, kana, total, others));
        }

        idx._entries.Sort((a, b) => b.Count == a.Count
            ? string.Compare(a.Name, b.Name, StringComparison.Ordinal)
            : b.Count.CompareTo(a.Count));
        return idx;
    }

    private static void Collect(
        PedigreeNode? node, int depth, ISet<string> seen, IDictionary<string, HorseProfile> meta)
    {
        // The root is depth 0, so ancestors from depth 1 to 9 are collected.
        if (node is null || depth > 9) return;
        if (depth > 0)   // 本馬自身は数えない（全部の馬が 1 で並ぶだけになるため）
        {
            var name = node.Profile.DisplayName;
            if (!string.IsNullOrWhiteSpace(name))
            {
                seen.Add(name);
                // Only the first profile seen for a name is kept.
                if (!meta.ContainsKey(name))
                {
                    meta[name] = node.Profile;
                }
            }
        }

        Collect(node.Sire, depth + 1, seen, meta);
        Collect(node.Dam, depth + 1, seen, meta);
    }

    private string KanaFor(string name, string nameEn)
    {
        // The entry name is checked first, then its English name.
        if (_enToKana.TryGetValue(Normalize(name), out var kana)) return kana;
        if (nameEn.Length > 0 && _enToKana.TryGetValue(Normalize(nameEn), out var kanaEn)) return kanaEn;
        return "";
    }

    private readonly List<Entry> _entries = new();
    private readonly Dictionary<string, string> _kanaToEn = new(StringComparer.Ordinal);   // カタカナ → 公式表記(欧字)
    private readonly Dictionary<string, string> _enToKana = new(StringComparer.Ordinal);   // 欧字(正規化) → カタカナ(最初のもの)
    private readonly List<(string Kana, string En)> _aliasKeys = new();                    // 対応表の全組(候補検索用)
    /// <summary>
    /// Build keeps this unit; FromNames overwrites it.
    /// </summary>
    private string _unit = "頭";

    /// <summary>読めなかった対応表の行</summary>
    public IReadOnlyList<string> Errors { get; private set; } = Array.Empty<string>();

    public int NameCount => _entries.Count;
    public int AliasCount => _kanaToEn.Count;

    /// <summary>対応表の行は カタカナ,欧字 (例: ディープインパクト,Deep Impact)</summary>
    private void LoadAliases(string path)
    {
        var errors = new List<string>();

        // 基本の対応表と、同じフォルダにある利用者用の対応表の両方を読む。
        // 同じカタカナは、あとから読んだ利用者用の方が勝つ。
        LoadAliasFile(path, errors);
        // The user file is looked for even when the base file does not exist; LoadAliasFile skips
        // whichever file is missing.
        if (!string.IsNullOrWhiteSpace(path))
        {
            var dir = Path.GetDirectoryName(path);     // 同じフォルダにあるものとして組み立てる
            if (dir is not null)
                LoadAliasFile(Path.Combine(dir, UserAliasFileName), errors);
        }

        Errors = errors;
    }

    private void LoadAliasFile(string path, List<string> errors)
    {
        // A missing file is skipped without recording an error.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

        var fileName = Path.GetFileName(path);
        var lineNo = 0;
        foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
        {
            lineNo++;
            // The BOM and blank lines are skipped, as are comment lines and header lines that
            // start with カタカナ.
            var line = raw.TrimStart('\uFEFF').Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("カタカナ", StringComparison.Ordinal))
            {
                continue;
            }

            // This is a plain comma split: only the first two columns are used, and quoted commas
            // are not handled.
            var parts = line.Split(',');
            if (parts.Length < 2)
            {
                errors.Add($"{fileName} {lineNo}行目: 「カタカナ,欧字」の2列が要ります: {line}");
                continue;
            }

            var kana = parts[0].Trim();
            var en = parts[1].Trim();
            // A row with an empty column is dropped without recording an error.
            if (kana.Length == 0 || en.Length == 0) continue;
            AddAlias(kana, en);
        }
    }

    private void AddAlias(string kana, string en)
    {
        // A later row overwrites the English name for the same katakana. _enToKana, below, keeps
        // the first katakana, so a user row does not replace the kana for an English name the base
        // file already mapped.
        _kanaToEn[kana] = en;
        var enKey = Normalize(en);
        if (enKey.Length > 0 && !_enToKana.ContainsKey(enKey))
        {
            _enToKana[enKey] = kana;   // 最初に結びついたカタカナを優先する
        }

        // Every pair is kept, duplicates included, for substring search in Suggest.
        _aliasKeys.Add((Normalize(kana), enKey));
    }

    // =============================================================
    //   曖昧検索
    // =============================================================

    /// <summary>入力文字列から候補を出す</summary>
    public IReadOnlyList<Candidate> Suggest(string text, int max = 20)
    {
        var q = Normalize(text);
        if (q.Length == 0) return Array.Empty<Candidate>();

        // 対応表で、打った文字を含むカタカナに結びつく欧字を集める（別名検索）
        var extra = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (kanaKey, en) in _aliasKeys)
        {
            // Substring match on the katakana: typing ディープ collects the English keys of every
            // alias whose katakana contains it, and entries matching those keys get rank 3.
            if (kanaKey.Contains(q, StringComparison.Ordinal))
            {
                extra.Add(en);
            }
        }

        var ranked = new List<(int Rank, int Count, Candidate C)>();
        foreach (var e in _entries)
        {
            var rank = RankOf(e, q, extra);
            if (rank < 0) continue;

            // 補足は、欧字表記がなければカタカナ、あれば欧字を出す。
            var sub = e.Kana.Length > 0 && e.NameEn.Length == 0 ? e.Kana
                    : e.NameEn.Length > 0 ? e.NameEn
                    : "";

            ranked.Add((rank, e.Count, new Candidate(e.Name, sub, e.Count, _unit)));
        }

        return ranked
            .OrderBy(x => x.Rank)          // 先頭一致 → 別名で当たる → 含む
            .ThenByDescending(x => x.Count) // 頭数の多い順
            .ThenBy(x => x.C.Name, StringComparer.Ordinal)
            .Take(max)
            .Select(x => x.C)
            .ToList();
    }

    /// <summary>
    /// 索引にない名を、対応表を使って索引にある表記に直す。
    /// 直せたときだけ true（索引にある名はそのまま）。
    /// </summary>
    public bool TryResolve(string typed, out string resolved)
    {
        resolved = typed;
        var q = Normalize(typed);
        if (q.Length == 0) return false;

        // 索引にあるなら、そのまま使える
        if (_entries.Any(e => e.KeyName == q)) return false;

        // 表記ゆれの対応表にあるなら、公式の表記に直す
        foreach (var (kana, en) in _kanaToEn)
        {
            if (Normalize(kana) != q) continue;

            // The typed text must equal a katakana key after normalization; the first entry whose
            // name equals that alias's English wins.
            var hit = _entries.FirstOrDefault(e => e.KeyName == Normalize(en));
            if (hit is not null)
            {
                resolved = hit.Name;
                return true;
            }
        }

        return false;
    }

    /// <summary>その名前と同じ馬の他の表記</summary>
    public IReadOnlyList<string> OtherSpellingsOf(string name)
    {
        var q = Normalize(name);
        if (q.Length == 0) return Array.Empty<string>();

        foreach (var e in _entries)
        {
            // A query matching the entry name gets the other spellings directly.
            if (e.KeyName == q) return e.Others;
            // A query matching an other spelling gets the entry name plus the remaining spellings,
            // minus the query itself.
            if (e.KeyOthers.Contains(q)) return e.Others.Append(e.Name).Where(x => Normalize(x) != q).ToList();
        }

        return Array.Empty<string>();
    }

    private static int RankOf(Entry e, string q, ISet<string> extra)
    {
        // Ranks run 0–8: prefix of name, English, then kana; alias hit; substring of name,
        // English, then kana; prefix then substring of other spellings. -1 excludes the entry.
        if (e.KeyName.StartsWith(q, StringComparison.Ordinal)) return 0;
        if (e.KeyEn.Length > 0 && e.KeyEn.StartsWith(q, StringComparison.Ordinal)) return 1;
        if (e.KeyKana.Length > 0 && e.KeyKana.StartsWith(q, StringComparison.Ordinal)) return 2;

        if (extra.Count > 0)
        {
            if (extra.Contains(e.KeyName) || (e.KeyEn.Length > 0 && extra.Contains(e.KeyEn))) return 3;
        }

        if (e.KeyName.Contains(q, StringComparison.Ordinal)) return 4;
        if (e.KeyEn.Length > 0 && e.KeyEn.Contains(q, StringComparison.Ordinal)) return 5;
        if (e.KeyKana.Length > 0 && e.KeyKana.Contains(q, StringComparison.Ordinal)) return 6;

        if (e.KeyOthers.Any(x => x.StartsWith(q, StringComparison.Ordinal))) return 7;
        if (e.KeyOthers.Any(x => x.Contains(q, StringComparison.Ordinal))) return 8;

        return -1;
    }

    // =============================================================
    //   正規化（全角半角・記号・大文字小文字を吸収する）
    // =============================================================

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";

        var sb = new StringBuilder();
        // NFKC で全角半角を吸収してから、ひらがなをカタカナへ寄せる。
        var nfkc = value.Normalize(NormalizationForm.FormKC);
        for (var i = 0; i < nfkc.Length; i++)
        {
            var c = nfkc[i];
            // Non-letters and non-digits are removed, so "Deep Impact" becomes DEEPIMPACT.
            if (!char.IsLetterOrDigit(c)) continue;   // アポストロフィ ハイフン 空白を飛ばす

            // ひらがな → カタカナ
            var c2 = c is >= 'ぁ' and <= 'ゖ' ? (char)(c + 0x60) : c;
            sb.Append(char.ToUpperInvariant(c2));
        }

        return sb.ToString();
    }

    public sealed record Candidate(string Name, string SubText, int Count, string Unit = "頭")
    {
        /// <summary>コンボの一行（補足があるなら添える）</summary>
        public string Display
        {
            get
            {
                // With name Deep Impact, subtitle ディープインパクト, count 12 and unit 頭, this gives "Deep
                // Impact  — ディープインパクト  (12頭)". An empty unit leaves the count out.
                var count = string.IsNullOrEmpty(Unit) ? "" : string.Format("  ({0}{1})", Count, Unit);
                return string.IsNullOrEmpty(SubText) ? Name + count : Name + "  — " + SubText + count;
            }
        }
    }

    private sealed record Entry(string Name, string NameEn, string Kana, int Count, IReadOnlyList<string> Others)
    {
        /// <summary>
        /// The keys are normalized once when the entry is built, so searching does not normalize
        /// the entries again.
        /// </summary>
        public string KeyName { get; } = Normalize(Name);

        public string KeyEn { get; } = Normalize(NameEn);

        public string KeyKana { get; } = Normalize(Kana);

        public IReadOnlyList<string> KeyOthers { get; } = Others.Select(Normalize).ToList();
    }
}

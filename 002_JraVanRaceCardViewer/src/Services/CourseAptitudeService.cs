/*
 * Finds which pedigree rules for a race's venue, surface and distance apply to a horse, by
 * flattening its pedigree tree into path-keyed slots and comparing normalized ancestor names.
 * Evaluate picks the catalog rules, filters them by race context, date and previous changes,
 * expands each rule's blood name into a target set through attribute tags and alternative
 * spellings, then runs either the single-position matcher or the cross matcher and attaches the
 * first branch whose extra conditions hold. MatchOnly and MatchPaths run the same matchers for one
 * rule without tags, context filters or branches. Paths are strings of P (sire) and M (dam) steps
 * from the horse, so "MP" is the dam's sire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JraVanRaceCardViewer.Models;

namespace JraVanRaceCardViewer.Services;

/// <summary>
/// 血統条件（<see cref="CourseAptitudeRule"/>）を、出走馬の血統表へ当てる。
/// </summary>
public sealed class CourseAptitudeService
{
    /// <summary>
    /// Supplies the rules that Evaluate looks up by venue, surface and distance.
    /// </summary>
    public CourseAptitudeCatalog Catalog { get; }

    /// <summary>
    /// 血統名から、その別の綴りを返す。与えられなければ別綴りは考えない。
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>>? _spellings;
    /// <summary>
    /// Maps an attribute name to its member blood names; when null, every rule's blood name is
    /// taken literally.
    /// </summary>
    private readonly AttributeTagCatalog? _tags;

    public CourseAptitudeService(
        CourseAptitudeCatalog catalog,
        Func<string, IReadOnlyList<string>>? spellings = null,
        AttributeTagCatalog? tags = null)
    {
        Catalog = catalog;
        _spellings = spellings;
        _tags = tags;
    }

    /// <summary>
    /// When the tag catalog knows the name as an attribute, the attribute name itself is not a
    /// target; only its members and their spellings are, so an attribute with no members yields an
    /// empty set and callers treat the rule as unmatched.
    /// </summary>
    private HashSet<string> TargetsOf(string blood)
    {
        // 属性名なら、その属性に所属する血統すべてへ展開する。
        if (_tags is not null && _tags.TryGetMembers(blood, out IReadOnlyList<string> members)) {
            HashSet<string> targets = new(StringComparer.Ordinal);
            foreach (string name in members) targets.UnionWith(BuildTargets(name, _spellings?.Invoke(name)));
            return targets;
        }
        return BuildTargets(blood, _spellings?.Invoke(blood));
    }

    /// <summary>
    /// 出馬表に添える強調表示用のヒットを作る。<paramref name="root"/> が無い馬や距離が無いときは
    /// <see cref="CourseAptitudeResult.Empty"/>。
    /// </summary>
    public CourseAptitudeResult Evaluate(
        PedigreeNode? root,
        string? venue,
        string? surface,
        int distance,
        string? baba = null,
        string? sex = null,
        int age = 0,
        string? className = null,
        DateOnly? raceDate = null,
        ISet<string>? prevChanges = null)
    {
        if (root is null || distance <= 0) return CourseAptitudeResult.Empty;

        IReadOnlyList<CourseAptitudeRule> rules = Catalog.Find(venue, surface, distance);
        if (rules.Count == 0) return CourseAptitudeResult.Empty;

        // The tree is flattened once, so every rule and every branch condition below reuse the
        // same slots.
        List<PedigreeSlot> slots = Enumerate(root).ToList();
        List<CourseAptitudeMatch> found = new();
        foreach (CourseAptitudeRule rule in rules) {
            // A rule must pass the context, date and previous-change filters before any pedigree
            // work; failing any one drops it without a match.
            if (!rule.MatchesContext(baba, sex, age, className)) continue;
            if (!rule.MatchesDate(raceDate)) continue;
            if (!rule.MatchesPrev(prevChanges)) continue;
            HashSet<string> targets = TargetsOf(rule.Blood);
            if (targets.Count == 0) continue;
            CourseAptitudeMatch? hit = rule.Position == AptitudePositionKind.Cross
                ? MatchCross(rule, slots, targets)
                : MatchPosition(rule, slots, targets);
            // The branch is chosen only for rules that hit, against this same horse's slots; a
            // null Branch means no branch had all its conditions hold.
            if (hit is not null) found.Add(hit with { Branch = FirstBranch(rule, slots) });
        }
        // Matches keeps the catalog's rule order, with at most one match per rule.
        return new CourseAptitudeResult { HorseId = root.Profile.HorseId, Matches = found };
    }

    public static CourseAptitudeMatch? MatchOnly(PedigreeNode root, CourseAptitudeRule rule)
        => MatchOnly(root, rule, otherSpellings: null);

    /// <summary>
    /// Unlike Evaluate, no tag expansion, context filter or branch selection is applied;
    /// otherSpellings feed BuildTargets directly.
    /// </summary>
    public static CourseAptitudeMatch? MatchOnly(
        PedigreeNode root, CourseAptitudeRule rule, IEnumerable<string>? otherSpellings)
    {
        if (root is null) return null;

        HashSet<string> targets = BuildTargets(rule.Blood, otherSpellings);
        if (targets.Count == 0) return null;

        List<PedigreeSlot> slots = Enumerate(root).ToList();
        return rule.Position == AptitudePositionKind.Cross
            ? MatchCross(rule, slots, targets)
            : MatchPosition(rule, slots, targets);
    }

    private static HashSet<string> BuildTargets(string blood, IEnumerable<string>? otherSpellings)
    {
        // The blood name goes in even when it normalizes to empty, which is why the empty string
        // is removed afterwards; ordinal comparison suffices because NormalizeName has already
        // folded width and case.
        HashSet<string> targets = new(StringComparer.Ordinal) { NormalizeName(blood) };
        foreach (string alt in otherSpellings ?? Array.Empty<string>()) {
            string n = NormalizeName(alt);
            if (n.Length > 0) targets.Add(n);
        }
        targets.Remove(""); // 空文字は当たりを作らない。
        return targets;
    }

    /// <summary>追加条件がすべて成り立つ最初の枝（無ければ null）。</summary>
    private AptitudeBranch? FirstBranch(CourseAptitudeRule rule, List<PedigreeSlot> positions)
    {
        // Branches are tried in declared order, so an earlier branch wins when several hold; a
        // branch with no conditions always holds.
        foreach (AptitudeBranch branch in rule.Branches)
            if (ConditionsHold(branch.Conditions, positions)) return branch;
        return null;
    }

    /// <summary>
    /// 追加条件（<see cref="AptitudeExtraCondition"/>）を与えられた血筋配置で評価する。
    /// </summary>
    private bool ConditionsHold(
        IReadOnlyList<AptitudeExtraCondition> conditions, List<PedigreeSlot> positions)
    {
        // Every condition must pass: an include condition needs a hit and an exclude condition
        // needs no hit.
        foreach (AptitudeExtraCondition extra in conditions) {
            CourseAptitudeRule r = extra.ToRule();
            HashSet<string> targets = TargetsOf(r.Blood);
            // An empty target set fails the condition outright, even for an exclude condition that
            // would otherwise pass with no hit.
            if (targets.Count == 0) return false;
            CourseAptitudeMatch? hit = r.Position == AptitudePositionKind.Cross
                ? MatchCross(r, positions, targets)
                : MatchPosition(r, positions, targets);
            if (extra.Exclude ? hit is not null : hit is null) return false;
        }
        return true;
    }

    // ---- 一代指定 ----------------------------------------------------

    private static CourseAptitudeMatch? MatchPosition(
        CourseAptitudeRule rule, List<PedigreeSlot> slots)
        => MatchPosition(rule, slots, new HashSet<string>(StringComparer.Ordinal) { NormalizeName(rule.Blood) });

    /// <summary>
    /// Returns the first slot in walk order that is in scope, sits at the rule's position and bears
    /// a target name, reported with count 1. Walk order is depth-first with sire before dam, so for
    /// broad positions a deep paternal hit such as "PPPP" is returned ahead of a shallow maternal
    /// one such as "MP".
    /// </summary>
    private static CourseAptitudeMatch? MatchPosition(
        CourseAptitudeRule rule, List<PedigreeSlot> slots, ISet<string> targets)
    {
        if (targets.Count == 0) return null;

        foreach (PedigreeSlot slot in slots) {
            if (slot.Path.Length == 0) continue; // 本馬は父系・母系のどちらにも属さない。

            if (!IsWithinScope(rule, slot.Path.Length)) continue;
            if (!IsPositionMatch(rule, slot.Path)) continue;
            if (!targets.Contains(NormalizeName(slot.Node.Profile.HorseName))) continue;
            return new CourseAptitudeMatch(rule, slot.Path,
                CourseAptitudeRule.PathToName(slot.Path), slot.Node.Profile.DisplayName, 1);
        }
        return null;
    }

    /// <summary>
    /// 描画上の範囲。父・母父・位置を直に指定した条件は、範囲による切り捨てをしない。
    /// </summary>
    private static bool IsWithinScope(CourseAptitudeRule rule, int depth) => rule.Position switch {
        AptitudePositionKind.Sire
        or AptitudePositionKind.DamSire
        or AptitudePositionKind.ExactPath => true,
        _ => depth <= rule.Scope
    };

    /// <summary>
    /// The path is never empty here because callers skip the horse itself, so path[0] is safe.
    /// Example for FourSlots: "PPP", "MPP", "PMP" and "MMP" match, while "PPM" and "MMM" do not.
    /// </summary>
    private static bool IsPositionMatch(CourseAptitudeRule rule, string path) => rule.Position switch {
        AptitudePositionKind.Sire => path == "P",
        AptitudePositionKind.DamSire => path == "MP",
        AptitudePositionKind.ExactPath => path == rule.ExactPath,
        AptitudePositionKind.PaternalSide => path[0] == 'P',
        AptitudePositionKind.MaternalSide => path[0] == 'M',
        AptitudePositionKind.SireLine => path.All(c => c == 'P'),
        AptitudePositionKind.MaternalSireLine => IsMaternalSireLine(path),
        AptitudePositionKind.FemaleLineSireLine => IsFemaleLineSireLine(path),
        AptitudePositionKind.FemaleLine => path.All(c => c == 'M'),
        AptitudePositionKind.FourSlots =>
            path.All(c => c == 'P') || IsMaternalSireLine(path) || path == "PMP" || path == "MMP",
        AptitudePositionKind.Anywhere => true,
        _ => false
    };

    /// <summary>母父と、そこから父だけを辿った位置。</summary>
    private static bool IsMaternalSireLine(string path)
        => path.Length >= 2 && path[0] == 'M' && path[1..].All(c => c == 'P');

    /// <summary>母だけを辿った先から、父だけを辿った位置。</summary>
    private static bool IsFemaleLineSireLine(string path)
    {
        // Example: "MMP" gives firstSire 2, "MM" is all dams and "P" all sires, so it matches;
        // "MP" and "MPP" also match, while "P" (firstSire 0), "MM" (IndexOf -1) and "MPM" do not.
        int firstSire = path.IndexOf('P');
        return firstSire >= 1
            && path.Take(firstSire).All(c => c == 'M')
            && path.Skip(firstSire).All(c => c == 'P');
    }

    /// <summary>
    /// 条件に当たった血統表上の位置をすべて返す（当たりが無ければ空）。
    /// </summary>
    public static IReadOnlyList<string> MatchPaths(
        PedigreeNode? root, CourseAptitudeRule rule, IEnumerable<string>? otherSpellings)
    {
        if (root is null) return Array.Empty<string>();

        HashSet<string> targets = BuildTargets(rule.Blood, otherSpellings);
        if (targets.Count == 0) return Array.Empty<string>();

        List<PedigreeSlot> slots = Enumerate(root).ToList();
        // A cross rule's paths come from the comma-joined MatchedPath, so MinCount and BothSides
        // still apply; other rules return every qualifying slot, not only the first one
        // MatchPosition would report.
        if (rule.Position == AptitudePositionKind.Cross) {
            CourseAptitudeMatch? cross = MatchCross(rule, slots, targets);
            return cross is not null ? cross.MatchedPath.Split(',') : Array.Empty<string>();
        }

        return slots
            .Where(s => s.Path.Length > 0)
            .Where(s => IsWithinScope(rule, s.Path.Length))
            .Where(s => IsPositionMatch(rule, s.Path))
            .Where(s => targets.Contains(NormalizeName(s.Node.Profile.HorseName)))
            .Select(s => s.Path)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    // ---- 交差指定 ----------------------------------------------------

    private static CourseAptitudeMatch? MatchCross(
        CourseAptitudeRule rule, List<PedigreeSlot> slots)
        => MatchCross(rule, slots, new HashSet<string>(StringComparer.Ordinal) { NormalizeName(rule.Blood) });

    /// <summary>
    /// The rule's position kind is not consulted: every in-scope ancestor with a target name
    /// counts, so one name in several places counts each place. Example: hits at "PMP", "MPP" and
    /// "MMMP" with MinCount 2 and BothSides give count 3 and MatchedPath "PMP,MPP,MMMP".
    /// </summary>
    private static CourseAptitudeMatch? MatchCross(
        CourseAptitudeRule rule, List<PedigreeSlot> slots, ISet<string> targets)
    {
        if (targets.Count == 0) return null;

        List<string> matchedPaths = slots
            .Where(s => s.Path.Length > 0)
            .Where(s => IsWithinScope(rule, s.Path.Length))
            .Where(s => targets.Contains(NormalizeName(s.Node.Profile.HorseName)))
            .Select(s => s.Path)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // With MinCount of 0 or 1, a single occurrence is enough unless BothSides is also set; none
        // is never a match.
        if (matchedPaths.Count == 0 || matchedPaths.Count < rule.MinCount) return null;

        // 父方（P で始まる）と母方（M で始まる）の両方から1点ずつ必要。
        if (rule.BothSides
            && (!matchedPaths.Any(p => p[0] == 'P')
                || !matchedPaths.Any(p => p[0] == 'M'))) return null;

        // Only the four shallowest paths are named; OrderBy is stable, so equal-length paths keep
        // walk order, while MatchedPath and the count still cover every hit.
        string matchedName = string.Join("・", matchedPaths
            .OrderBy(x => x.Length)
            .Take(4)
            .Select(CourseAptitudeRule.PathToName));

        // The display name is the rule's blood name rather than one ancestor's, unlike the
        // single-position match.
        return new CourseAptitudeMatch(rule, string.Join(",", matchedPaths),
            matchedName, rule.Blood, matchedPaths.Count);
    }

    // ---- 走査 --------------------------------------------------------

    /// <summary>
    /// 本馬から 9 代先までの、血統表に載っている位置をすべて列挙する。
    /// </summary>
    private static IEnumerable<PedigreeSlot> Enumerate(PedigreeNode root)
    {
        List<PedigreeSlot> list = new();
        // The horse itself is the empty path at depth 0, so a complete tree yields 1023 slots
        // (2^10 - 1).
        Walk(root, "", list, depth: 0);
        return list;
    }

    private static void Walk(PedigreeNode? node, string path, ICollection<PedigreeSlot> results, int depth)
    {
        // A missing sire or dam ends that branch of the walk, so incomplete trees simply yield
        // fewer slots.
        if (node is null || depth > 9) return;
        results.Add(new PedigreeSlot(path, node));
        if (depth == 9) return; // これより先は辿らない。
        // The sire is walked before the dam, so every sire-side ancestor precedes every dam-side
        // one, which fixes which hit MatchPosition reports first.
        Walk(node.Sire, path + "P", results, depth + 1);
        Walk(node.Dam, path + "M", results, depth + 1);
    }

    private static string NormalizeName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";

        // NFKC folds full-width letters and digits to ASCII, then spaces and punctuation such as
        // "・" are dropped and letters uppercased; for example "Ｓｕｎｄａｙ Ｓｉｌｅｎｃｅ" becomes
        // "SUNDAYSILENCE".
        string normalized = value.Normalize(NormalizationForm.FormKC);
        return new string(normalized.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    /// <summary>
    /// Path is the P/M step string from the horse to Node, empty for the horse itself.
    /// </summary>
    private sealed record PedigreeSlot(string Path, PedigreeNode Node);
}

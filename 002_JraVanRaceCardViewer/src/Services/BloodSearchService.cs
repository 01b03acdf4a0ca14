/*
 * Finds race-card entries whose pedigree satisfies a set of blood conditions. For each entry it
 * gets a nine-generation pedigree tree, cached per horse for the life of the service, so repeated
 * searches skip rebuilding. An entry is a hit only when every include condition matches and no
 * exclude condition does. The matched pedigree positions are joined into each hit, and hits are
 * returned ordered by date, track, race number and horse number.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JraVanRaceCardViewer.Models;

namespace JraVanRaceCardViewer.Services;

public sealed class BloodSearchService
{
    private readonly PedigreeService _pedigree;
    private readonly IReadOnlyDictionary<string, HorseProfile> _profiles;
    private const int Generations = 9;

    /// <summary>
    /// Keyed by horse id, or by horse name when there is no id, with ordinal comparison.
    /// </summary>
    private readonly ConcurrentDictionary<string, PedigreeNode> _treeCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Built on the first read of KanaByEnglishName and reused after that.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _kanaByEn;

    public BloodSearchService(PedigreeService pedigree, IReadOnlyDictionary<string, HorseProfile> profiles)
    {
        _pedigree = pedigree;
        _profiles = profiles;
    }

    public IReadOnlyList<BloodSearchHit> Search(
        IReadOnlyCollection<RaceCard> cards,
        BloodSearchCondition condition,
        CancellationToken cancellationToken = default,
        IProgress<LoadProgress>? progress = null)
        => Search(cards, [condition], cancellationToken, progress);

    public IReadOnlyList<BloodSearchHit> Search(
        IReadOnlyCollection<RaceCard> cards,
        IReadOnlyList<BloodSearchCondition> conditions,
        CancellationToken cancellationToken = default,
        IProgress<LoadProgress>? progress = null)
    {
        var hits = new List<BloodSearchHit>();
        // Conditions with a blank Blood value are ignored, and Exclude splits the rest into
        // include and exclude groups.
        var usable = conditions.Where(x => !string.IsNullOrWhiteSpace(x.Blood)).ToList();
        var positives = usable.Where(x => !x.Exclude).ToList();
        var negatives = usable.Where(x => x.Exclude).ToList();
        // With no include condition nothing is returned, so an exclude-only search always gives an
        // empty list.
        if (positives.Count == 0)
        {
            return hits;
        }

        // Each condition is turned into a rule once, not once per entry.
        var positiveRules = positives.Select(x => (Condition: x, Rule: x.ToRule())).ToList();
        var negativeRules = negatives.Select(x => (Condition: x, Rule: x.ToRule())).ToList();
        var index = 0;

        foreach (var race in cards)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The index is reported before the race is searched, so progress runs from 0 to
            // Count-1.
            progress?.Report(LoadProgress.Of("探しています", index++, cards.Count));

            foreach (var entry in race.Entries)
            {
                var root = GetTree(entry);
                var positionNames = new List<string>(positiveRules.Count);
                var allPositivesMatched = true;

                // Stops at the first include rule that fails, and the partly filled positionNames
                // list is then thrown away.
                foreach (var item in positiveRules)
                {
                    var match = CourseAptitudeService.MatchOnly(root, item.Rule, item.Condition.OtherSpellings);
                    if (match is null)
                    {
                        allPositivesMatched = false;
                        break;
                    }

                    positionNames.Add(match.MatchedPositionName);
                }

                // Exclude rules are checked only after every include rule has matched.
                if (!allPositivesMatched || negativeRules.Any(x =>
                        CourseAptitudeService.MatchOnly(root, x.Rule, x.Condition.OtherSpellings) is not null))
                {
                    continue;
                }

                hits.Add(new BloodSearchHit
                {
                    Race = race.Summary,
                    Entry = entry,
                    MatchedPosition = string.Join(" / ", positionNames),
                    SireName = root?.Sire?.Profile.DisplayName ?? "",
                    DamSireName = root?.Dam?.Sire?.Profile.DisplayName ?? "",
                });
            }
        }

        // A horse number of zero or less sorts last within its race, so numbers 3, 0, 1 come out
        // as 1, 3, 0.
        return hits.OrderBy(x => x.RaceDate)
            .ThenBy(x => x.TrackName, StringComparer.Ordinal)
            .ThenBy(x => x.RaceNumber)
            .ThenBy(x => x.Entry.HorseNumber > 0 ? x.Entry.HorseNumber : int.MaxValue)
            .ToList();
    }

    public IReadOnlyDictionary<string, HorseProfile> Profiles => _profiles;

    public IReadOnlyDictionary<string, string> KanaByEnglishName
        => _kanaByEn ??= BloodNameIndex.BuildKanaByEnglishName(_profiles.Values);

    public PedigreeNode? GetTree(RaceCardEntry entry)
    {
        // Two entries with no id and the same name share one cached tree.
        var key = string.IsNullOrWhiteSpace(entry.HorseId) ? entry.HorseName : entry.HorseId;
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        return _treeCache.GetOrAdd(key, _ => _pedigree.BuildPedigree(entry, _profiles, Generations));
    }
}
